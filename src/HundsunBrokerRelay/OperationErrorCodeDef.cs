/*
 * Defines the protobuf-generated enum of operation error codes, where zero means success and the
 * three nonzero values report a missing account, a failed account init or an account that is not
 * logged in.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace HundsunBrokerRelay {

  #region Enums
  public enum OperationErrorCodeDef {
    [pbr::OriginalName("OperationSucceed")] OperationSucceed = 0,
    [pbr::OriginalName("AccountNotExist")] AccountNotExist = 1,
    [pbr::OriginalName("AccountInitFailed")] AccountInitFailed = 2,
    [pbr::OriginalName("AccountNotLogin")] AccountNotLogin = 3,
  }

  #endregion
}

#endregion Designer generated code

/*
 * These are the results an adapter fills for an insert or a cancel. Each one starts from the
 * identifying value of its request field. An error can be set only through SetErrorInfo, because
 * ErrorInfo has a private setter.
 */
namespace Jupiter.TradeApiProtocol {
    /// <summary>
    /// A result with no error info, or with Success, is OK.
    /// </summary>
    public class InsertOrderResult {
        public int LocalId { get; set; }
        public string MarketId { get; set; }
        public string Time { get; set; }
        public TransactionErrorInfo ErrorInfo { get; private set; }

        /// <summary>
        /// A later SetErrorInfo replaces the earlier error. For example, RejectedByBroker makes
        /// IsOK false, and Success after it makes IsOK true again.
        /// </summary>
        public bool IsOK {
            get { return ErrorInfo == null || ErrorInfo.ErrorCode == TransactionErrorCode.Success; }
        }

        public void SetErrorInfo(TransactionErrorCode code, string msg = "") {
            ErrorInfo = new TransactionErrorInfo { ErrorCode = code, ErrorMsg = msg };
        }

        /// <summary>
        /// Only LocalId is copied; MarketId and Time stay null until the adapter sets them.
        /// </summary>
        public static InsertOrderResult FromInsertOrderField(InsertOrderField field) {
            return new InsertOrderResult { LocalId = field.LocalId };
        }
    }

    /// <summary>
    /// This type has no IsOK, so a caller checks ErrorInfo for null or Success directly.
    /// </summary>
    public class CancelOrderResult {
        public string TargetMarketId { get; set; }
        public TransactionErrorInfo ErrorInfo { get; private set; }

        public void InitFromField(CancelOrderField field) {
            TargetMarketId = field.TargetMarketId;
        }

        public void SetErrorInfo(TransactionErrorCode code, string msg = "") {
            ErrorInfo = new TransactionErrorInfo { ErrorCode = code, ErrorMsg = msg };
        }
    }
}

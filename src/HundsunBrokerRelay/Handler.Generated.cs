#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace HundsunBrokerRelay {
  public static class RelayHandler
  {
    static readonly string __ServiceName = "hundsun_broker_relay.RelayHandler";

    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_NET50_OPTIMIZATIONS
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_NET50_OPTIMIZATIONS
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    static readonly grpc::Marshaller<global::HundsunBrokerRelay.LoginAccountField> __Marshaller_hundsun_broker_relay_LoginAccountField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.LoginAccountField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.LoginResultField> __Marshaller_hundsun_broker_relay_LoginResultField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.LoginResultField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.ReqAccountField> __Marshaller_hundsun_broker_relay_ReqAccountField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.ReqAccountField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.TradingAccountField> __Marshaller_hundsun_broker_relay_TradingAccountField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.TradingAccountField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.PositionField> __Marshaller_hundsun_broker_relay_PositionField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.PositionField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.ReqOrderField> __Marshaller_hundsun_broker_relay_ReqOrderField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.ReqOrderField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.OrderField> __Marshaller_hundsun_broker_relay_OrderField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.OrderField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.InputOrderField> __Marshaller_hundsun_broker_relay_InputOrderField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.InputOrderField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.InputOrderResultField> __Marshaller_hundsun_broker_relay_InputOrderResultField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.InputOrderResultField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.CancelOrderField> __Marshaller_hundsun_broker_relay_CancelOrderField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.CancelOrderField.Parser));
    static readonly grpc::Marshaller<global::HundsunBrokerRelay.CancelOrderResultField> __Marshaller_hundsun_broker_relay_CancelOrderResultField = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::HundsunBrokerRelay.CancelOrderResultField.Parser));

    static readonly grpc::Method<global::HundsunBrokerRelay.LoginAccountField, global::HundsunBrokerRelay.LoginResultField> __Method_LoginAccount = new grpc::Method<global::HundsunBrokerRelay.LoginAccountField, global::HundsunBrokerRelay.LoginResultField>(
        grpc::MethodType.Unary,
        __ServiceName,
        "LoginAccount",
        __Marshaller_hundsun_broker_relay_LoginAccountField,
        __Marshaller_hundsun_broker_relay_LoginResultField);

    static readonly grpc::Method<global::HundsunBrokerRelay.ReqAccountField, global::HundsunBrokerRelay.TradingAccountField> __Method_ReqAccountInfo = new grpc::Method<global::HundsunBrokerRelay.ReqAccountField, global::HundsunBrokerRelay.TradingAccountField>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReqAccountInfo",
        __Marshaller_hundsun_broker_relay_ReqAccountField,
        __Marshaller_hundsun_broker_relay_TradingAccountField);

    static readonly grpc::Method<global::HundsunBrokerRelay.ReqAccountField, global::HundsunBrokerRelay.PositionField> __Method_ReqPositions = new grpc::Method<global::HundsunBrokerRelay.ReqAccountField, global::HundsunBrokerRelay.PositionField>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "ReqPositions",
        __Marshaller_hundsun_broker_relay_ReqAccountField,
        __Marshaller_hundsun_broker_relay_PositionField);

    static readonly grpc::Method<global::HundsunBrokerRelay.ReqOrderField, global::HundsunBrokerRelay.OrderField> __Method_ReqTodayOrders = new grpc::Method<global::HundsunBrokerRelay.ReqOrderField, global::HundsunBrokerRelay.OrderField>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "ReqTodayOrders",
        __Marshaller_hundsun_broker_relay_ReqOrderField,
        __Marshaller_hundsun_broker_relay_OrderField);

    static readonly grpc::Method<global::HundsunBrokerRelay.InputOrderField, global::HundsunBrokerRelay.InputOrderResultField> __Method_InsertOrder = new grpc::Method<global::HundsunBrokerRelay.InputOrderField, global::HundsunBrokerRelay.InputOrderResultField>(
        grpc::MethodType.Unary,
        __ServiceName,
        "InsertOrder",
        __Marshaller_hundsun_broker_relay_InputOrderField,
        __Marshaller_hundsun_broker_relay_InputOrderResultField);

    static readonly grpc::Method<global::HundsunBrokerRelay.CancelOrderField, global::HundsunBrokerRelay.CancelOrderResultField> __Method_CancelOrder = new grpc::Method<global::HundsunBrokerRelay.CancelOrderField, global::HundsunBrokerRelay.CancelOrderResultField>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CancelOrder",
        __Marshaller_hundsun_broker_relay_CancelOrderField,
        __Marshaller_hundsun_broker_relay_CancelOrderResultField);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::HundsunBrokerRelay.HundsunBrokerRelayReflection.Descriptor.Services[0]; }
    }

    /// <summary>Client for RelayHandler</summary>
    public class RelayHandlerClient : grpc::ClientBase<RelayHandlerClient>
    {
      /// <summary>Creates a new client for RelayHandler</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public RelayHandlerClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for RelayHandler that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public RelayHandlerClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected RelayHandlerClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected RelayHandlerClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      public virtual global::HundsunBrokerRelay.LoginResultField LoginAccount(global::HundsunBrokerRelay.LoginAccountField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return LoginAccount(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::HundsunBrokerRelay.LoginResultField LoginAccount(global::HundsunBrokerRelay.LoginAccountField request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_LoginAccount, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.LoginResultField> LoginAccountAsync(global::HundsunBrokerRelay.LoginAccountField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return LoginAccountAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.LoginResultField> LoginAccountAsync(global::HundsunBrokerRelay.LoginAccountField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_LoginAccount, null, options, request);
      }
      public virtual global::HundsunBrokerRelay.TradingAccountField ReqAccountInfo(global::HundsunBrokerRelay.ReqAccountField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return ReqAccountInfo(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::HundsunBrokerRelay.TradingAccountField ReqAccountInfo(global::HundsunBrokerRelay.ReqAccountField request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ReqAccountInfo, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.TradingAccountField> ReqAccountInfoAsync(global::HundsunBrokerRelay.ReqAccountField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return ReqAccountInfoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.TradingAccountField> ReqAccountInfoAsync(global::HundsunBrokerRelay.ReqAccountField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ReqAccountInfo, null, options, request);
      }
      public virtual grpc::AsyncServerStreamingCall<global::HundsunBrokerRelay.PositionField> ReqPositions(global::HundsunBrokerRelay.ReqAccountField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return ReqPositions(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncServerStreamingCall<global::HundsunBrokerRelay.PositionField> ReqPositions(global::HundsunBrokerRelay.ReqAccountField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncServerStreamingCall(__Method_ReqPositions, null, options, request);
      }
      public virtual grpc::AsyncServerStreamingCall<global::HundsunBrokerRelay.OrderField> ReqTodayOrders(global::HundsunBrokerRelay.ReqOrderField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return ReqTodayOrders(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncServerStreamingCall<global::HundsunBrokerRelay.OrderField> ReqTodayOrders(global::HundsunBrokerRelay.ReqOrderField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncServerStreamingCall(__Method_ReqTodayOrders, null, options, request);
      }
      public virtual global::HundsunBrokerRelay.InputOrderResultField InsertOrder(global::HundsunBrokerRelay.InputOrderField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return InsertOrder(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::HundsunBrokerRelay.InputOrderResultField InsertOrder(global::HundsunBrokerRelay.InputOrderField request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_InsertOrder, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.InputOrderResultField> InsertOrderAsync(global::HundsunBrokerRelay.InputOrderField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return InsertOrderAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.InputOrderResultField> InsertOrderAsync(global::HundsunBrokerRelay.InputOrderField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_InsertOrder, null, options, request);
      }
      public virtual global::HundsunBrokerRelay.CancelOrderResultField CancelOrder(global::HundsunBrokerRelay.CancelOrderField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return CancelOrder(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::HundsunBrokerRelay.CancelOrderResultField CancelOrder(global::HundsunBrokerRelay.CancelOrderField request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_CancelOrder, null, options, request);
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.CancelOrderResultField> CancelOrderAsync(global::HundsunBrokerRelay.CancelOrderField request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
      {
        return CancelOrderAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::HundsunBrokerRelay.CancelOrderResultField> CancelOrderAsync(global::HundsunBrokerRelay.CancelOrderField request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_CancelOrder, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override RelayHandlerClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new RelayHandlerClient(configuration);
      }
    }

  }
}
#endregion

// Stand-in for the relay server that serves hundsun_broker_relay.RelayHandler, a separate program in
// front of the broker: a small ASP.NET Core gRPC server whose accounts live in memory, loaded from
// the JSON file given by --accounts. Orders freeze cash or positions and can be canceled; nothing is
// filled and nothing is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Grpc.Core;
using HundsunBrokerRelay;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Google.Protobuf;

namespace HundsunRelayServer {
    public static class RelayServer {
        /// <summary>Usage: --urls http://127.0.0.1:PORT --accounts FILE</summary>
        public static void Main(string[] args) {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args) {
            var builder = WebApplication.CreateBuilder(args);
            var accounts = JsonSerializer.Deserialize<List<RelayAccount>>(File.ReadAllText(builder.Configuration["accounts"]),
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            // gRPC without TLS needs HTTP/2 alone on the endpoint.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc();
            builder.Services.AddSingleton(new RelayService(accounts));
            var app = builder.Build();
            app.MapGrpcService<RelayService>();
            return app;
        }
    }

    public class RelayAccount {
        public string AccountId { get; set; }
        public string Password { get; set; }
        public double EnableBalance { get; set; }
        public List<PositionField> Positions { get; set; } = new List<PositionField>();
        internal double FrozenBalance;
        internal bool LoggedIn;
        internal readonly List<OrderField> Orders = new List<OrderField>();
    }

    /// <summary>
    /// The six RPCs under the names that Handler.Generated.cs calls. That file holds only the
    /// client, so the methods are bound here. ASP.NET Core binds with no instance and finds each
    /// handler as a virtual method of this class by the RPC's name, so no delegate is passed.
    /// </summary>
    [BindServiceMethod(typeof(RelayService), nameof(BindService))]
    public class RelayService {
        private const string ServiceName = "hundsun_broker_relay.RelayHandler";
        private const string Live = "2";
        private const string Canceled = "6";
        private const string Rejected = "9";

        private readonly object lock_ = new object();
        private readonly Dictionary<string, RelayAccount> accounts_;
        private int lastEntrustNo_;

        public RelayService(IEnumerable<RelayAccount> accounts) {
            accounts_ = accounts.ToDictionary(a => a.AccountId);
        }

        static Method<TRequest, TResponse> Rpc<TRequest, TResponse>(MethodType type, string name, MessageParser<TRequest> requestParser, MessageParser<TResponse> responseParser)
            where TRequest : class, IMessage<TRequest> where TResponse : class, IMessage<TResponse> {
            return new Method<TRequest, TResponse>(type, ServiceName, name,
                Marshallers.Create(r => r.ToByteArray(), requestParser.ParseFrom), Marshallers.Create(r => r.ToByteArray(), responseParser.ParseFrom));
        }

        public static void BindService(ServiceBinderBase binder, RelayService service) {
            binder.AddMethod(Rpc(MethodType.Unary, nameof(LoginAccount), LoginAccountField.Parser, LoginResultField.Parser), (UnaryServerMethod<LoginAccountField, LoginResultField>)null);
            binder.AddMethod(Rpc(MethodType.Unary, nameof(ReqAccountInfo), ReqAccountField.Parser, TradingAccountField.Parser), (UnaryServerMethod<ReqAccountField, TradingAccountField>)null);
            binder.AddMethod(Rpc(MethodType.ServerStreaming, nameof(ReqPositions), ReqAccountField.Parser, PositionField.Parser), (ServerStreamingServerMethod<ReqAccountField, PositionField>)null);
            binder.AddMethod(Rpc(MethodType.ServerStreaming, nameof(ReqTodayOrders), ReqOrderField.Parser, OrderField.Parser), (ServerStreamingServerMethod<ReqOrderField, OrderField>)null);
            binder.AddMethod(Rpc(MethodType.Unary, nameof(InsertOrder), InputOrderField.Parser, InputOrderResultField.Parser), (UnaryServerMethod<InputOrderField, InputOrderResultField>)null);
            binder.AddMethod(Rpc(MethodType.Unary, nameof(CancelOrder), CancelOrderField.Parser, CancelOrderResultField.Parser), (UnaryServerMethod<CancelOrderField, CancelOrderResultField>)null);
        }

        /// <summary>The account of a logged-in session, else the code that says why there is none.</summary>
        private OperationErrorCodeDef Find(string accountId, out RelayAccount account) {
            if (!accounts_.TryGetValue(accountId, out account)) {
                return OperationErrorCodeDef.AccountNotExist;
            }
            return account.LoggedIn ? OperationErrorCodeDef.OperationSucceed : OperationErrorCodeDef.AccountNotLogin;
        }

        public virtual Task<LoginResultField> LoginAccount(LoginAccountField request, ServerCallContext context) {
            lock (lock_) {
                var result = new LoginResultField();
                if (!accounts_.TryGetValue(request.AccountId, out var account)) {
                    result.ErrorCode = OperationErrorCodeDef.AccountNotExist;
                    result.ErrorMsg = "no account " + request.AccountId;
                } else if (account.Password != request.Password) {
                    result.ErrorCode = OperationErrorCodeDef.AccountInitFailed;
                    result.ErrorMsg = "wrong password";
                } else {
                    account.LoggedIn = true;
                }
                return Task.FromResult(result);
            }
        }

        public virtual Task<TradingAccountField> ReqAccountInfo(ReqAccountField request, ServerCallContext context) {
            lock (lock_) {
                var result = new TradingAccountField { ErrorCode = Find(request.AccountId, out var account) };
                if (result.ErrorCode == OperationErrorCodeDef.OperationSucceed) {
                    result.EnableBalance = account.EnableBalance;
                    result.FrozenBalance = account.FrozenBalance;
                }
                return Task.FromResult(result);
            }
        }

        public virtual Task ReqPositions(ReqAccountField request, IServerStreamWriter<PositionField> responseStream, ServerCallContext context) {
            return WriteAll(request.AccountId, account => account.Positions, responseStream);
        }

        public virtual Task ReqTodayOrders(ReqOrderField request, IServerStreamWriter<OrderField> responseStream, ServerCallContext context) {
            return WriteAll(request.AccountId, account => account.Orders, responseStream);
        }

        /// <summary>Streams copies of the logged-in account's items; nothing otherwise.</summary>
        private async Task WriteAll<T>(string accountId, Func<RelayAccount, List<T>> items, IServerStreamWriter<T> responseStream) where T : IDeepCloneable<T> {
            List<T> copies;
            lock (lock_) {
                copies = Find(accountId, out var account) == OperationErrorCodeDef.OperationSucceed
                    ? items(account).Select(i => i.Clone()).ToList() : new List<T>();
            }
            foreach (var item in copies) {
                await responseStream.WriteAsync(item);
            }
        }

        /// <summary>
        /// A buy ("1") moves price x amount from the enable balance to the frozen balance; a sell
        /// ("2") takes the amount from the position's enable amount. An order that cannot be
        /// covered is kept as rejected.
        /// </summary>
        public virtual Task<InputOrderResultField> InsertOrder(InputOrderField request, ServerCallContext context) {
            lock (lock_) {
                var result = new InputOrderResultField { ErrorCode = Find(request.AccountId, out var account) };
                if (result.ErrorCode != OperationErrorCodeDef.OperationSucceed) {
                    return Task.FromResult(result);
                }
                int.TryParse(request.BatchNo, out var batchNo);
                var order = new OrderField {
                    BatchNo = batchNo,
                    EntrustNo = (++lastEntrustNo_).ToString(),
                    ExchangeType = request.ExchangeType,
                    StockCode = request.StockCode,
                    EntrustBs = request.EntrustBs,
                    EntrustPrice = request.EntrustPrice,
                    EntrustAmount = request.EntrustAmount,
                    EntrustStatus = Live,
                    EntrustTime = int.Parse(DateTime.Now.ToString("HHmmss")),
                    EntrustProp = request.EntrustProp,
                };
                var position = Position(account, order);
                var cost = request.EntrustPrice * request.EntrustAmount;
                if (request.EntrustBs == "1" && cost <= account.EnableBalance) {
                    account.EnableBalance -= cost;
                    account.FrozenBalance += cost;
                } else if (request.EntrustBs == "2" && position != null && request.EntrustAmount <= position.EnableAmount) {
                    position.EnableAmount -= request.EntrustAmount;
                } else {
                    order.EntrustStatus = Rejected;
                    order.CancelInfo = request.EntrustBs == "1" ? "enable balance is not enough"
                        : request.EntrustBs == "2" ? "enable amount is not enough" : "unknown entrust_bs " + request.EntrustBs;
                    result.ErrorMsg = order.CancelInfo;
                }
                account.Orders.Add(order);
                result.EntrustNo = order.EntrustNo;
                return Task.FromResult(result);
            }
        }

        /// <summary>A live order is canceled and gives back what it froze.</summary>
        public virtual Task<CancelOrderResultField> CancelOrder(CancelOrderField request, ServerCallContext context) {
            lock (lock_) {
                var result = new CancelOrderResultField { ErrorCode = Find(request.AccountId, out var account), EntrustNo = request.EntrustNo };
                if (result.ErrorCode != OperationErrorCodeDef.OperationSucceed) {
                    return Task.FromResult(result);
                }
                var order = account.Orders.FirstOrDefault(o => o.EntrustNo == request.EntrustNo);
                if (order == null || order.EntrustStatus != Live) {
                    result.ErrorMsg = order == null ? "no order " + request.EntrustNo : "order " + request.EntrustNo + " is not live";
                    return Task.FromResult(result);
                }
                order.EntrustStatus = Canceled;
                if (order.EntrustBs == "1") {
                    account.EnableBalance += order.EntrustPrice * order.EntrustAmount;
                    account.FrozenBalance -= order.EntrustPrice * order.EntrustAmount;
                } else {
                    Position(account, order).EnableAmount += order.EntrustAmount;
                }
                return Task.FromResult(result);
            }
        }

        private static PositionField Position(RelayAccount account, OrderField order) {
            return account.Positions.FirstOrDefault(p => p.ExchangeType == order.ExchangeType && p.StockCode == order.StockCode);
        }
    }
}

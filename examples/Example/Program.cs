// Uses both libraries as a caller would: a broker adapter from an account file, and the relay client.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using HundsunBrokerRelay;
using Jupiter.BrokerApiAdapter;
using Jupiter.TradeApiProtocol;
using Newtonsoft.Json.Linq;

namespace Example {
    /// <summary>
    /// Runs one of two demos, chosen by the first argument: the adapter demo drives a broker
    /// adapter built from an account file, and the relay demo calls the gRPC relay at the given
    /// address with a fixed account id.
    /// </summary>
    public static class Program {
        const string Usage = "usage: Example adapter ACCOUNT_FILE | Example relay http://127.0.0.1:PORT";

        /// <summary>
        /// Returns 0 after either demo runs and 2 after printing the usage line; for example,
        /// "adapter x.json" with no x.json on disk, or a relay address that is not absolute, both
        /// end with 2.
        /// </summary>
        public static int Main(string[] args) {
            if (args.Length == 2 && args[0] == "adapter" && File.Exists(args[1])) {
                RunAdapter(args[1]);
            } else if (args.Length == 2 && args[0] == "relay" && Uri.TryCreate(args[1], UriKind.Absolute, out _)) {
                RunRelay(args[1]);
            } else {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }

        static void RunAdapter(string accountFile) {
            // The file must have the keys api_type, broker, account_no, account_detail, api_detail
            // and front_detail. Each detail value is turned back into JSON text with ToString(),
            // because each DetailInfo holds JSON text. A missing detail key gives a null token,
            // and ToString on it throws.
            var file = JObject.Parse(File.ReadAllText(accountFile));
            var config = new AccountConfig {
                AccountInformation = new AccountInformation {
                    ApiType = (string)file["api_type"], BrokerName = (string)file["broker"], AccountNo = (string)file["account_no"],
                    DetailInfo = file["account_detail"].ToString(),
                },
                ApiCommonConfig = new ApiCommonConfig { DetailInfo = file["api_detail"].ToString() },
                FrontConfig = new FrontConfig { DetailInfo = file["front_detail"].ToString() },
            };
            var adapter = BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(config);
            var account = adapter.RequestTradingAccountData();
            Console.WriteLine($"cash: available {account.AvailableCash}, frozen {account.FrozenCash}");
            // A null positions list is replaced by an empty one, so the loop simply prints
            // nothing.
            foreach (var position in adapter.RequestPositions() ?? new()) {
                Console.WriteLine($"position: {position.InstrumentId} total {position.TotalVolume} available {position.AvailableVolume} pre-day {position.InitVolume}");
            }

            var order = new InsertOrderField { ExchangeId = ExchangeType.Sh, InstrumentId = "600000.SH", OrderSide = OrderSideType.Buy, LocalId = 1, Volume = 100, Price = 10.5, ValidPrecision = 2 };
            // Only the returned value is printed, as "sent"; the out result is discarded.
            Console.WriteLine($"insert buy 100 600000.SH at 10.5: sent {adapter.InsertOrder(order, out _)}");
            var orders = adapter.RequestOrders();
            PrintOrders(orders);
            // Single() throws unless RequestOrders returns exactly one order, so this demo expects
            // an account whose only order today is the one just inserted. The type is fully
            // qualified because the relay namespace also defines a CancelOrderField.
            var cancel = new Jupiter.TradeApiProtocol.CancelOrderField { ExchangeId = ExchangeType.Sh, InstrumentId = "600000.SH", TargetMarketId = orders.Single().MarketId };
            Console.WriteLine($"cancel {cancel.TargetMarketId}: sent {adapter.CancelOrder(cancel, out _)}");
            // The second listing shows the same order after the cancel request.
            PrintOrders(adapter.RequestOrders());
            // Release comes after every other adapter call.
            adapter.Release();
        }

        static void PrintOrders(System.Collections.Generic.List<OrderData> orders) {
            foreach (var order in orders) {
                Console.WriteLine($"order {order.MarketId}: {order.Side} {order.OrderVolume} {order.InstrumentId} at {order.OrderPrice}, {order.OrderStatus}");
            }
        }

        /// <summary>Logs in the account that the relay stand-in's shipped accounts.json holds.</summary>
        static void RunRelay(string address) {
            // With "using var", the channel is disposed when RunRelay returns, after all the calls
            // below.
            using var channel = GrpcChannel.ForAddress(address);
            var client = new RelayHandler.RelayHandlerClient(channel);
            // Login has to come first. RelayService.Find in this document answers AccountNotLogin
            // to every account call for an id that has not logged in. A failed login is only
            // printed, and the run goes on.
            var login = client.LoginAccount(new LoginAccountField { AccountId = "10001", Password = "111111" });
            Console.WriteLine($"login: {login.ErrorCode} {login.ErrorMsg}");
            var account = client.ReqAccountInfo(new ReqAccountField { AccountId = "10001" });
            Console.WriteLine($"account: {account.ErrorCode}, enable {account.EnableBalance}, frozen {account.FrozenBalance}");
            // ReadAllAsync yields an async stream, and ToBlockingEnumerable lets a plain foreach
            // wait for each streamed message in turn. An account that is not logged in gets an
            // empty stream, not an error.
            var positions = client.ReqPositions(new ReqAccountField { AccountId = "10001" }).ResponseStream.ReadAllAsync().ToBlockingEnumerable();
            foreach (var position in positions) {
                Console.WriteLine($"position: {position.ExchangeType}/{position.StockCode} current {position.CurrentAmount} enable {position.EnableAmount}");
            }
            var insert = client.InsertOrder(new InputOrderField {
                AccountId = "10001", ExchangeType = "1", StockCode = "600000", EntrustAmount = 100, EntrustPrice = 10.5, EntrustBs = "1",
            });
            // An entrust number comes back even for a rejected order; ErrorMsg then holds the
            // reason.
            Console.WriteLine($"insert buy 100 600000 at 10.5: entrust_no {insert.EntrustNo} {insert.ErrorMsg}");
            PrintRelayOrders(client);
            // Cancelling the live buy in RelayService returns the 1050 from the frozen balance to
            // the enable balance. Cancelling a rejected order only sets ErrorMsg.
            var cancel = client.CancelOrder(new HundsunBrokerRelay.CancelOrderField { AccountId = "10001", EntrustNo = insert.EntrustNo });
            Console.WriteLine($"cancel {cancel.EntrustNo}: {cancel.ErrorCode} {cancel.ErrorMsg}");
            PrintRelayOrders(client);
        }

        static void PrintRelayOrders(RelayHandler.RelayHandlerClient client) {
            // This uses the same blocking read of a server stream as the positions listing.
            var orders = client.ReqTodayOrders(new ReqOrderField { AccountId = "10001" }).ResponseStream.ReadAllAsync().ToBlockingEnumerable();
            foreach (var order in orders) {
                Console.WriteLine($"order {order.EntrustNo}: bs {order.EntrustBs} {order.EntrustAmount} {order.StockCode} at {order.EntrustPrice}, status {order.EntrustStatus} {order.CancelInfo}");
            }
        }
    }
}

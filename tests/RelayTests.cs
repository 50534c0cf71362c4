/*
 * Drives the relay server over gRPC. A class fixture starts it in-process with three seeded
 * accounts, and each test calls the login, account, position and order RPCs against it. All tests
 * in the class share the fixture, and login state persists on the server. Each test therefore
 * works on its own account (A1 for orders, A2 for login, A3 for queries), so the results do not
 * depend on test order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using HundsunBrokerRelay;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests {
    /// <summary>The relay stand-in hosted in-process on a free loopback port, with three accounts.</summary>
    public sealed class RelayHost : IAsyncLifetime {
        /// <summary>
        /// Both are created in InitializeAsync and released in DisposeAsync, and the client sends
        /// its calls over the channel.
        /// </summary>
        WebApplication app_;
        GrpcChannel channel_;
        public RelayHandler.RelayHandlerClient Client { get; private set; }

        public async Task InitializeAsync() {
            // A1 has 10000 cash, with 800 of its 1000 shares sellable. A2 has 500 cash and no
            // positions. A3 has 500 cash, with 100 of its 200 shares sellable.
            var accounts = Path.Combine(BrokerBook.NewDataRoot(), "accounts.json");
            File.WriteAllText(accounts, @"[
                {""account_id"": ""A1"", ""password"": ""pw"", ""enable_balance"": 10000,
                 ""positions"": [{""exchange_type"": ""1"", ""stock_code"": ""600000"", ""current_amount"": 1000, ""enable_amount"": 800}]},
                {""account_id"": ""A2"", ""password"": ""pw"", ""enable_balance"": 500},
                {""account_id"": ""A3"", ""password"": ""pw"", ""enable_balance"": 500,
                 ""positions"": [{""exchange_type"": ""2"", ""stock_code"": ""000001"", ""current_amount"": 200, ""enable_amount"": 100}]}]");
            // Port 0 lets the OS pick a free port. The real address is known only after
            // StartAsync, which is why the channel is built from app_.Urls afterwards.
            app_ = HundsunRelayServer.RelayServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--accounts", accounts });
            await app_.StartAsync();
            channel_ = GrpcChannel.ForAddress(app_.Urls.First());
            Client = new RelayHandler.RelayHandlerClient(channel_);
        }

        public async Task DisposeAsync() {
            channel_.Dispose();
            await app_.StopAsync();
        }
    }

    public class RelayTests : IClassFixture<RelayHost> {
        readonly RelayHandler.RelayHandlerClient client_;

        public RelayTests(RelayHost host) {
            client_ = host.Client;
        }

        /// <summary>
        /// Drains a server stream into a list. A stream that ends without items gives an empty
        /// list, which is how the position and order streams report that they have nothing to send.
        /// </summary>
        static async Task<List<T>> All<T>(AsyncServerStreamingCall<T> call) {
            var items = new List<T>();
            await foreach (var item in call.ResponseStream.ReadAllAsync()) {
                items.Add(item);
            }
            return items;
        }

        [Fact]
        public void LoginChecksAccountAndPassword() {
            Assert.Equal(OperationErrorCodeDef.AccountNotExist, client_.LoginAccount(new LoginAccountField { AccountId = "X9", Password = "pw" }).ErrorCode);
            var wrong = client_.LoginAccount(new LoginAccountField { AccountId = "A2", Password = "bad" });
            // A known account with a bad password gives AccountInitFailed together with a message,
            // which is distinct from the AccountNotExist returned for an unknown id.
            Assert.Equal(OperationErrorCodeDef.AccountInitFailed, wrong.ErrorCode);
            Assert.NotEmpty(wrong.ErrorMsg);
            Assert.Equal(OperationErrorCodeDef.OperationSucceed, client_.LoginAccount(new LoginAccountField { AccountId = "A2", Password = "pw" }).ErrorCode);
        }

        [Fact]
        public async Task QueriesAnswerOnlyAfterLogin() {
            var request = new ReqAccountField { AccountId = "A3" };
            Assert.Equal(OperationErrorCodeDef.AccountNotExist, client_.ReqAccountInfo(new ReqAccountField { AccountId = "X9" }).ErrorCode);
            Assert.Equal(OperationErrorCodeDef.AccountNotLogin, client_.ReqAccountInfo(request).ErrorCode);
            // The position stream carries no error code, so before login it simply yields no
            // items.
            Assert.Empty(await All(client_.ReqPositions(request)));
            Assert.Equal(OperationErrorCodeDef.AccountNotLogin, client_.InsertOrder(new InputOrderField { AccountId = "A3", EntrustBs = "1" }).ErrorCode);

            client_.LoginAccount(new LoginAccountField { AccountId = "A3", Password = "pw" });
            var account = client_.ReqAccountInfo(request);
            Assert.Equal((OperationErrorCodeDef.OperationSucceed, 500.0, 0.0), (account.ErrorCode, account.EnableBalance, account.FrozenBalance));
            var position = (await All(client_.ReqPositions(request))).Single();
            Assert.Equal(("2", "000001", 200, 100), (position.ExchangeType, position.StockCode, position.CurrentAmount, position.EnableAmount));
            Assert.Empty(await All(client_.ReqTodayOrders(new ReqOrderField { AccountId = "A3" })));
        }

        [Fact]
        public async Task OrdersFreezeCashAndPositionsUntilCanceled() {
            client_.LoginAccount(new LoginAccountField { AccountId = "A1", Password = "pw" });

            // Buying 100 at 30 freezes 3000 of the 10000 balance.
            var buy = client_.InsertOrder(new InputOrderField { AccountId = "A1", ExchangeType = "1", StockCode = "600036", EntrustAmount = 100, EntrustPrice = 30, EntrustBs = "1" });
            // Selling 300 of 600000 takes them from the 800 sellable shares, which leaves 500.
            var sell = client_.InsertOrder(new InputOrderField { AccountId = "A1", ExchangeType = "1", StockCode = "600000", EntrustAmount = 300, EntrustPrice = 10, EntrustBs = "2" });
            // 1000 × 30 = 30000 exceeds the 7000 left, so this order fails with a message. It
            // still gets an entrust number and appears in the order list.
            var tooBig = client_.InsertOrder(new InputOrderField { AccountId = "A1", ExchangeType = "1", StockCode = "600036", EntrustAmount = 1000, EntrustPrice = 30, EntrustBs = "1" });
            Assert.Equal((OperationErrorCodeDef.OperationSucceed, ""), (buy.ErrorCode, buy.ErrorMsg));
            Assert.NotEqual(buy.EntrustNo, sell.EntrustNo);
            Assert.NotEmpty(tooBig.ErrorMsg);

            var account = client_.ReqAccountInfo(new ReqAccountField { AccountId = "A1" });
            Assert.Equal((7000.0, 3000.0), (account.EnableBalance, account.FrozenBalance));
            var position = (await All(client_.ReqPositions(new ReqAccountField { AccountId = "A1" }))).Single();
            Assert.Equal((1000, 500), (position.CurrentAmount, position.EnableAmount));
            var orders = await All(client_.ReqTodayOrders(new ReqOrderField { AccountId = "A1" }));
            // Orders stream back in insertion order. The two accepted orders show status "2" and
            // the failed one "9", and the failed one carries its error message in CancelInfo.
            Assert.Equal(new[] { (buy.EntrustNo, "2"), (sell.EntrustNo, "2"), (tooBig.EntrustNo, "9") }, orders.Select(o => (o.EntrustNo, o.EntrustStatus)));
            Assert.Equal(tooBig.ErrorMsg, orders[2].CancelInfo);

            Assert.Equal("", client_.CancelOrder(new CancelOrderField { AccountId = "A1", EntrustNo = buy.EntrustNo }).ErrorMsg);
            Assert.Equal("", client_.CancelOrder(new CancelOrderField { AccountId = "A1", EntrustNo = sell.EntrustNo }).ErrorMsg);
            // Canceling the same order a second time returns a message, and so does canceling the
            // unknown entrust number "999".
            Assert.NotEmpty(client_.CancelOrder(new CancelOrderField { AccountId = "A1", EntrustNo = buy.EntrustNo }).ErrorMsg);
            Assert.NotEmpty(client_.CancelOrder(new CancelOrderField { AccountId = "A1", EntrustNo = "999" }).ErrorMsg);
            account = client_.ReqAccountInfo(new ReqAccountField { AccountId = "A1" });
            // The cancels return the 3000, giving 10000 enable and 0 frozen, and they restore the
            // 300 shares to 800 sellable. Canceled orders turn to "6", while the failed order
            // keeps "9".
            Assert.Equal((10000.0, 0.0), (account.EnableBalance, account.FrozenBalance));
            Assert.Equal(800, (await All(client_.ReqPositions(new ReqAccountField { AccountId = "A1" }))).Single().EnableAmount);
            orders = await All(client_.ReqTodayOrders(new ReqOrderField { AccountId = "A1" }));
            Assert.Equal(new[] { "6", "6", "9" }, orders.Select(o => o.EntrustStatus));
        }
    }
}

/*
 * Exercises the iwin adapter end to end. Each test builds an account config over a seeded broker
 * book, gets a logged-in adapter from the factory, places orders and checks how the queries report
 * cash, positions and order states. Every test uses its own account number, so state from one test
 * cannot leak into another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jupiter.BaseLib;
using Jupiter.BrokerApiAdapter;
using Jupiter.TradeApiProtocol;
using Xunit;

namespace Tests {
    public class IwinApiAdapterTests {
        /// <summary>
        /// Seeds the book with 10000 cash and two positions whose ids carry ".SSE" and ".SZSE"
        /// suffixes, yet the tests expect them reported as ".SH" and ".SZ". Only the detail's auth
        /// code varies, so any value other than the book's "ac" should make login fail.
        /// </summary>
        static AccountConfig Config(string accountNo, string authCode = "ac") {
            var book = new Dictionary<string, object> {
                [accountNo] = new {
                    password = "pw", auth_code = "ac", available = 10000.0,
                    positions = new[] {
                        new { exchange = "SSE", instrument_id = "600000.SSE", current = 1000, available = 800, pre = 900 },
                        new { exchange = "SZSE", instrument_id = "000001.SZSE", current = 500, available = 500, pre = 400 },
                    },
                },
            };
            var detail = new { broker_id = "9999", password = "pw", auth_code = authCode, user_product_info = "", app_id = "" };
            return BrokerBook.Config("iwin", accountNo, detail, book);
        }

        static SyncBrokerApiAdapter LoggedIn(string accountNo) {
            return BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(Config(accountNo));
        }

        /// <summary>
        /// Any id not ending in ".SH" is sent to Sz.
        /// </summary>
        static InsertOrderField Buy(string instrumentId, int localId, int volume, double price) {
            return new InsertOrderField {
                ExchangeId = instrumentId.EndsWith(".SH") ? ExchangeType.Sh : ExchangeType.Sz, InstrumentId = instrumentId,
                OrderSide = OrderSideType.Buy, LocalId = localId, Volume = volume, Price = price, ValidPrecision = 2,
            };
        }

        [Fact]
        public void FactoryAuthenticatesAndLogsIn() {
            var adapter = LoggedIn("2001");
            Assert.IsType<IwinApiAdapter>(adapter);
            Assert.Equal(BrokerApiType.IWIN, adapter.ApiType);
            Assert.NotNull(adapter.RequestTradingAccountData());
            var preference = ConfigCenter.Instance.PreferenceConfigSection;
            // Login is expected to create exactly one run folder for this account under the
            // trading path, and its name starts with the trader id.
            var runFolder = Assert.Single(Directory.GetDirectories(Path.Combine(preference.TradingFilePath, "iwin", "B1", "2001")));
            Assert.StartsWith(preference.TraderId, Path.GetFileName(runFolder));

            // xUnit's Assert.Throws needs the exact type, so the factory must raise a plain
            // Exception, not a subclass, when the auth code is wrong.
            Assert.Throws<Exception>(() => BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(Config("2002", "wrong")));
        }

        [Fact]
        public void QueriesReflectBookAndLiveOrders() {
            var adapter = LoggedIn("2011");
            Assert.True(adapter.InsertOrder(Buy("600000.SH", 7, 200, 10), out _));

            var account = adapter.RequestTradingAccountData();
            // Buying 200 at 10 freezes 2000, which leaves 10000 − 2000 = 8000 available.
            Assert.Equal((2000.0, 8000.0), (account.FrozenCash, account.AvailableCash));
            var positions = adapter.RequestPositions().ToDictionary(p => p.InstrumentId);
            // InitVolume comes from each position's pre amount in the book (900 and 400), not from
            // current.
            Assert.Equal((900, 400), (positions["600000.SH"].InitVolume, positions["000001.SZ"].InitVolume));
            Assert.Equal(ExchangeType.Sz, positions["000001.SZ"].ExchangeId);

            var order = adapter.RequestOrders().Single();
            Assert.Equal(("600000.SH", OrderSideType.Buy, 7, 200, OrderStatusType.Pending), (order.InstrumentId, order.Side, order.LocalId, order.OrderVolume, order.OrderStatus));
            // The market id ends with the order's local id 7.
            Assert.Matches(@"^1\.\d+\.7$", order.MarketId);
        }

        [Fact]
        public void OrdersAreRejectedOrCanceledByTheBroker() {
            var adapter = LoggedIn("2021");
            Assert.True(adapter.InsertOrder(Buy("000001.SZ", 1, 100, 20), out var accepted));
            Assert.True(accepted.IsOK);
            // This order needs 1000 × 50 = 50000 against 10000 cash. InsertOrder still returns
            // true, and the broker's rejection shows up only in the later queries.
            Assert.True(adapter.InsertOrder(Buy("600000.SH", 2, 1000, 50), out _));

            var rejected = adapter.RequestInsertOrderResults().Single();
            Assert.Equal((2, TransactionErrorCode.RejectedByBroker), (rejected.LocalId, rejected.ErrorInfo.ErrorCode));
            var orders = adapter.RequestOrders().ToDictionary(o => o.LocalId);
            Assert.Equal(OrderStatusType.Rejected, orders[2].OrderStatus);
            Assert.Equal(TransactionErrorCode.RejectedByBroker, orders[2].ErrorInfo.ErrorCode);

            var cancel = new CancelOrderField { ExchangeId = ExchangeType.Sz, InstrumentId = "000001.SZ", TargetMarketId = orders[1].MarketId };
            Assert.True(adapter.CancelOrder(cancel, out _));
            // Order 2 was already reported by the earlier RequestOrders call, so only the order
            // changed by the cancel comes back.
            var canceled = adapter.RequestOrders().Single();
            Assert.Equal((1, OrderStatusType.OsCanceled), (canceled.LocalId, canceled.OrderStatus));
            Assert.Equal(0, adapter.RequestTradingAccountData().FrozenCash);
        }
    }
}

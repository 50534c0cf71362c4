/*
 * Exercises the tora adapter through the factory. Each test seeds a book account, logs in and
 * checks that inserts, cancels and queries report cash, positions and order states as the book and
 * the broker's answers imply. The factory hands back one adapter per account, and RequestOrders
 * yields only orders changed since the previous call. The tests therefore use distinct account
 * numbers and read each order update only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jupiter.BrokerApiAdapter;
using Jupiter.TradeApiProtocol;
using Xunit;

namespace Tests {
    public class ToraApiAdapterTests {
        /// <summary>
        /// Only the password varies. The book account's password is "pw", so any other value should
        /// make login fail.
        /// </summary>
        static object Detail(string password) {
            return new {
                department_id = "0001", inner_ip = "", mac = "", mobile = "", outer_ip = "", password,
                terminal_info = "", user_product_info = "",
            };
        }

        static AccountConfig Config(string accountNo, string password = "pw") {
            var book = new Dictionary<string, object> {
                [accountNo] = new {
                    password = "pw", sh_shareholder_id = "A000000001", sz_shareholder_id = "0000000002", available = 10000.0,
                    positions = new[] {
                        new { exchange = "1", security_id = "600000", current = 1000, available = 800, pre = 1000 },
                        new { exchange = "2", security_id = "000001", current = 500, available = 500, pre = 400 },
                    },
                },
            };
            return BrokerBook.Config("tora", accountNo, Detail(password), book);
        }

        static SyncBrokerApiAdapter LoggedIn(string accountNo) {
            return BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(Config(accountNo));
        }

        static InsertOrderField Order(OrderSideType side, string instrumentId, int localId, int volume, double price) {
            var exchange = instrumentId.EndsWith(".SH") ? ExchangeType.Sh : ExchangeType.Sz;
            return new InsertOrderField {
                ExchangeId = exchange, InstrumentId = instrumentId, OrderSide = side, LocalId = localId, Volume = volume, Price = price, ValidPrecision = 2,
            };
        }

        [Fact]
        public void FactoryLogsInOnceAndFailedLoginsTimeOut() {
            var adapter = LoggedIn("1001");
            Assert.IsType<ToraApiAdapter>(adapter);
            Assert.Equal(BrokerApiType.TORA, adapter.ApiType);
            // A second request for the same account returns the same instance instead of logging
            // in again.
            Assert.Same(adapter, LoggedIn("1001"));
            Assert.NotNull(adapter.RequestTradingAccountData());

            // Assert.Throws needs exactly Exception. The factory must throw both for a wrong
            // password and for a book file path that does not exist.
            Assert.Throws<Exception>(() => BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(Config("1002", "wrong")));
            var noFront = BrokerBook.Config("tora", "1003", Detail("pw"), Path.Combine(BrokerBook.NewDataRoot(), "missing.json"));
            Assert.Throws<Exception>(() => BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(noFront));
        }

        [Fact]
        public void QueriesReflectBookAndLiveOrders() {
            var adapter = LoggedIn("1011");
            // The price 10.004 is reduced to ValidPrecision 2, so the buy freezes 100 × 10.00 =
            // 1000 rather than 1000.4 and reports an OrderPrice of 10.0.
            Assert.True(adapter.InsertOrder(Order(OrderSideType.Buy, "600000.SH", 1, 100, 10.004), out _));
            // The sell takes 300 of the 800 sellable shares, which leaves 500 available while the
            // total stays 1000.
            Assert.True(adapter.InsertOrder(Order(OrderSideType.Sell, "600000.SH", 2, 300, 11), out _));

            var account = adapter.RequestTradingAccountData();
            Assert.Equal(1000, account.FrozenCash, 6);
            Assert.Equal(9000, account.AvailableCash, 6);

            var positions = adapter.RequestPositions().ToDictionary(p => p.InstrumentId);
            Assert.Equal(2, positions.Count);
            Assert.Equal((1000, 500, 1000), (positions["600000.SH"].TotalVolume, positions["600000.SH"].AvailableVolume, positions["600000.SH"].InitVolume));
            Assert.Equal(ExchangeType.Sz, positions["000001.SZ"].ExchangeId);
            // Passing a set of instrument ids limits the result to those instruments.
            Assert.Single(adapter.RequestPositions(new HashSet<string> { "000001.SZ" }));

            var orders = adapter.RequestOrders();
            Assert.Equal(2, orders.Count);
            var buy = orders.Single(o => o.LocalId == 1);
            Assert.Equal((OrderSideType.Buy, 100, 10.0, OrderStatusType.Submitted), (buy.Side, buy.OrderVolume, buy.OrderPrice, buy.OrderStatus));
            Assert.Equal(6, buy.Time.Length);
            // Both orders were already reported by the call above, so there is nothing left to
            // return.
            Assert.Empty(adapter.RequestOrders());
        }

        [Fact]
        public void OrdersAreRejectedOrCanceledByTheBroker() {
            var adapter = LoggedIn("1021");
            // Order 2 needs 1000 × 50 = 50000 against 10000 cash, and order 3 sells 600 of 000001
            // with only 500 available. All three are still accepted at insert time, and the
            // broker's rejections arrive afterwards.
            Assert.True(adapter.BatchInsertOrders(new List<InsertOrderField> {
                Order(OrderSideType.Buy, "000001.SZ", 1, 100, 20),
                Order(OrderSideType.Buy, "600000.SH", 2, 1000, 50),
                Order(OrderSideType.Sell, "000001.SZ", 3, 600, 20),
            }, out var insertResults));
            Assert.Equal(3, insertResults.Count);
            Assert.All(insertResults, r => Assert.True(r.IsOK));

            var rejected = adapter.RequestInsertOrderResults();
            Assert.Equal(new[] { 2, 3 }, rejected.Select(r => r.LocalId));
            // Both rejections come back as TecBrokerRespDisorder with OsError status. Only order
            // 1's 100 × 20 = 2000 stays frozen.
            Assert.All(rejected, r => Assert.Equal(TransactionErrorCode.TecBrokerRespDisorder, r.ErrorInfo.ErrorCode));
            var orders = adapter.RequestOrders().ToDictionary(o => o.LocalId);
            Assert.Equal(OrderStatusType.OsError, orders[2].OrderStatus);
            Assert.Equal(TransactionErrorCode.TecBrokerRespDisorder, orders[2].ErrorInfo.ErrorCode);
            Assert.Equal(2000, adapter.RequestTradingAccountData().FrozenCash, 6);

            var cancel = new CancelOrderField { ExchangeId = ExchangeType.Sz, InstrumentId = "000001.SZ", TargetMarketId = orders[1].MarketId };
            Assert.True(adapter.CancelOrder(cancel, out var cancelResult));
            // The cancel result echoes the target market id. Once the order is canceled, its 2000
            // is released, and cash reads 0 frozen and 10000 available.
            Assert.Equal(orders[1].MarketId, cancelResult.TargetMarketId);
            Assert.Equal(OrderStatusType.OsCanceled, adapter.RequestOrders().Single().OrderStatus);
            var account = adapter.RequestTradingAccountData();
            Assert.Equal((0.0, 10000.0), (account.FrozenCash, account.AvailableCash));

            // Canceling the already canceled order again still returns true with one result but
            // produces no order update. An empty batch insert returns false.
            Assert.True(adapter.BatchCancelOrders(new List<CancelOrderField> { cancel }, out var cancelResults));
            Assert.Single(cancelResults);
            Assert.Empty(adapter.RequestOrders());
            Assert.False(adapter.BatchInsertOrders(new List<InsertOrderField>(), out _));
        }
    }
}

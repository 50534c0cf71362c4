/*
 * Tests the file-based parsing of SyncBrokerApiAdapter by deriving from it. The constructor
 * initializes account A1 and fills the native-code dictionaries and column index sets that the
 * readers and Parse methods consult. Each test then feeds files to DataFileReader or
 * DbfFileReader, or comma-split rows to the Parse methods, and checks which rows survive and how
 * their fields are converted. Since xUnit builds a new instance for each test, each test also gets
 * its own temporary directory from BrokerBook.NewDataRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jupiter.BaseLib;
using Jupiter.BrokerApiAdapter;
using Jupiter.TradeApiProtocol;
using Xunit;

namespace Tests {
    /// <summary>A caller's file-based adapter: a subclass of SyncBrokerApiAdapter over export files.</summary>
    public class FileAdapterTests : SyncBrokerApiAdapter {
        readonly string dir_ = BrokerBook.NewDataRoot();

        public FileAdapterTests() {
            Init(new AccountConfig {
                AccountInformation = new AccountInformation { ApiType = "file", BrokerName = "B1", AccountNo = "A1" },
                ApiCommonConfig = new ApiCommonConfig(),
                FrontConfig = new FrontConfig(),
            });
            NativeStringToExchangeTypeDict = new Dictionary<string, ExchangeType> { { "1", ExchangeType.Sh }, { "2", ExchangeType.Sz } };
            // Side code C maps to a cancel side, which is why the C row with status 1 parses as
            // OsCanceled in ParsesOrdersWithTheStatusRules.
            NativeStringToOrderSideTypeDict = new Dictionary<string, OrderSideType> {
                { "B", OrderSideType.Buy }, { "S", OrderSideType.Sell }, { "C", OrderSideType.OdCancel },
            };
            NativeStringToOrderStatusTypeDict = new Dictionary<string, OrderStatusType> {
                { "0", OrderStatusType.Submitted }, { "1", OrderStatusType.OsOngoing }, { "2", OrderStatusType.OsCompleted }, { "9", OrderStatusType.OsError },
            };
            shareholderIndexSet = new ShareholderIndexSet { account_no = 0, shareholder_id = 1, name = 2, exchange_id = 3, account_type = 4 };
            accountIndexSet = new AccountIndexSet { account_no = 0, currency = 1, available_cash = 2, frozen_cash = 3 };
            positionIndexSet = new PositionIndexSet { account_no = 0, exchange_id = 1, trading_id = 2, total_volume = 3, available_volume = 4, init_volume = 5 };
            // With trade_price_as_trade_amount set, the traded_price column holds a turnover, and
            // the price comes out as turnover over traded volume: 420 / 40 = 10.5 and 2050 / 100 =
            // 20.5 in the order tests.
            orderIndexSet_ = new OrderIndexSet {
                account_no = 0, exchange_id = 1, trading_id = 2, market_id = 3, local_id = 4, category1 = 5, category2 = -1, status = 6,
                order_volume = 7, order_price = 8, traded_volume = 9, traded_price = 10, time = 11, error_msg = 12, trade_price_as_trade_amount = true,
            };
            // With min_elements_length 5, a shorter row such as A1,4 gives no insert result.
            insertOrderResultIndexSet_ = new InsertOrderResultIndexSet { account_no = 0, local_id = 1, market_id = 2, error_msg = 3, time = 4, min_elements_length = 5 };
        }

        /// <summary>
        /// Splits on bare commas with no quoting, so a line ending in a comma yields an empty last
        /// field, which serves as the empty error_msg column.
        /// </summary>
        static List<string[]> Rows(params string[] lines) {
            return lines.Select(l => l.Split(',')).ToList();
        }

        [Fact]
        public void DataFileReaderReadsGbkLinesIncrementally() {
            var gbk = Encoding.GetEncoding("gbk");
            var path = Path.Combine(dir_, "holders.csv");
            File.WriteAllText(path, "账号,代码,名称\nA1,600000,浦发银行\n", gbk);
            var reader = new DataFileReader { SourcePath = path, AccountId = accountId_, IncrementalRead = true, MinElementsSize = 3 };

            // The header line is not returned; the first read yields only the single data row.
            Assert.Equal(new[] { "A1", "600000", "浦发银行" }, reader.ReadMore(out var succeeded).Single());
            Assert.True(succeeded);
            // When nothing new has been written since the last read, ReadMore gives null rather
            // than an empty list.
            Assert.Null(reader.ReadMore(out _));

            File.AppendAllText(path, "A1,000001,平安银行\nA1,600036", gbk);
            // The trailing A1,600036 has no newline and only two of the three required fields, and
            // this read does not return it.
            Assert.Equal("000001", reader.ReadMore(out _).Single()[1]);
            File.AppendAllText(path, ",招商银行\n", gbk);
            // Once that line is completed, the next read returns the 000001 row again along with
            // the 600036 row, so a row can repeat across incremental reads.
            Assert.Equal(new[] { "平安银行", "招商银行" }, reader.ReadMore(out _).Select(r => r[2]));
            Assert.Null(reader.ReadMore(out _));
        }

        /// <summary>
        /// Writes a minimal dBASE III file. It has a 32-byte header (version byte 3, three zero
        /// date bytes, record count, header length, record length and 20 padding bytes), one
        /// 32-byte descriptor per column of type C and width 6, and the 0x0D terminator. Each
        /// record follows as a space deletion flag and its fields space-padded to 6 bytes, and the
        /// file ends with the 0x1A marker.
        /// </summary>
        static void WriteDbf(string path, params string[] rows) {
            var gbk = Encoding.GetEncoding("gbk");
            // Every value must fit in width bytes once GBK-encoded (two bytes per Chinese
            // character), or CopyTo throws. Each row also needs exactly `columns` fields to match
            // the record length written.
            const int width = 6, columns = 4;
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write((byte)3);
            writer.Write(new byte[3]);
            writer.Write((uint)rows.Length);
            // Header length is the 32-byte header, 32 bytes per descriptor and 1 terminator byte:
            // 32 + 128 + 1 = 161.
            writer.Write((ushort)(32 + 32 * columns + 1));
            // Record length is 1 deletion-flag byte plus 4 fields of 6 bytes: 25.
            writer.Write((ushort)(1 + width * columns));
            writer.Write(new byte[20]);
            for (var i = 0; i < columns; i++) {
                var descriptor = new byte[32];
                Encoding.ASCII.GetBytes("F" + i).CopyTo(descriptor, 0);
                descriptor[11] = (byte)'C';
                descriptor[16] = width;
                writer.Write(descriptor);
            }
            writer.Write((byte)0x0D);
            foreach (var row in rows) {
                writer.Write((byte)' ');
                foreach (var value in row.Split(',')) {
                    var field = Enumerable.Repeat((byte)' ', width).ToArray();
                    gbk.GetBytes(value).CopyTo(field, 0);
                    writer.Write(field);
                }
            }
            writer.Write((byte)0x1A);
        }

        [Fact]
        public void DbfFileReaderSkipsOtherAccountsAndSettledOrders() {
            var path = Path.Combine(dir_, "orders.dbf");
            string[] rows = { "A2,M0,1,x", "A1,M1,2,浦发", "A1,M2,3,平安", "A1,M3,4,招商" };
            WriteDbf(path, rows);
            var settled = new HashSet<string> { "M3" };
            var full = new DbfFileReader { SourcePath = path, AccountId = accountId_, AccountNo = "A1", AccountNoIndex = 0, MarketIdIndex = 1, LocalIdIndex = 2, SettledMarketIdSet = settled };
            var incremental = new DbfFileReader { SourcePath = path, AccountId = accountId_, AccountNo = "A1", AccountNoIndex = 0, IncrementalRead = true };

            var first = full.ReadMore(out var succeeded);
            Assert.True(succeeded);
            // The full reader keeps only A1 rows that are not settled: M0 belongs to A2, and M3 is
            // in SettledMarketIdSet.
            Assert.Equal(new[] { "M1", "M2" }, first.Select(r => r[1]));
            // The GBK field comes back decoded and without its space padding.
            Assert.Equal("浦发", first[0][3]);
            // After M1 is marked skipped, later full reads leave it out, and each full read
            // returns M2 again because it rereads the whole file.
            full.SetRecordSkippedByMarketId("M1");
            Assert.Equal("M2", full.ReadMore(out _).Single()[1]);
            Assert.Equal("M2", full.ReadMore(out _).Single()[1]);

            // The incremental reader sets neither market id columns nor a settled set, so only the
            // account filter applies, and all three A1 rows come back, settled M3 included.
            Assert.Equal(3, incremental.ReadMore(out _).Count);
            // After the file is rewritten with one more record, the incremental read returns only
            // that new record.
            WriteDbf(path, rows.Append("A1,M4,5,新").ToArray());
            Assert.Equal("M4", incremental.ReadMore(out _).Single()[1]);
        }

        [Fact]
        public void ParsesOnlyThisAccountsRowsAndTheLastRowWins() {
            var holders = ParseShareholder(Rows("A1,SH01,张三,1,x", "A2,SH02,李四,1,x", "A1,SZ01,张三,2,x"));
            // Only A1 rows are kept, and exchange codes 1 and 2 map to Sh and Sz through
            // NativeStringToExchangeTypeDict.
            Assert.Equal(new[] { (ExchangeType.Sh, "SH01"), (ExchangeType.Sz, "SZ01") }, holders.Select(h => (h.ExchangeId, h.ShareholderId)));
            // With no rows at all, the result is null rather than an empty list.
            Assert.Null(ParseShareholder(new List<string[]>()));

            var account = ParseTradingAccount(Rows("A1,CNY,100,1", "A1,CNY,200,2", "A1,USD,300,3", "A2,CNY,400,4"));
            // Among the A1 rows, the last CNY row wins: 200 and 2. The later USD row does not
            // count.
            Assert.Equal((200.0, 2.0), (account.AvailableCash, account.FrozenCash));
            // With no CNY row for A1, the result is null.
            Assert.Null(ParseTradingAccount(Rows("A2,CNY,1,1", "A1,USD,1,1")));

            var positions = ParsePositions(Rows("A1,1,600000,100,50,100", "A1,1,600000,300,200,100.0", "A2,2,000001,9,9,9", "A1,2,000001,10,10,0"), null);
            // The later 600000 row replaces the earlier one, and instrument ids join the code to
            // the exchange suffix. Here 000001.SZ comes out ahead of 600000.SH.
            Assert.Equal(new[] { ("000001.SZ", 10), ("600000.SH", 300) }, positions.Select(p => (p.InstrumentId, p.TotalVolume)));
            // The init volume written as 100.0 is read as 100.
            Assert.Equal((200, 100), (positions[1].AvailableVolume, positions[1].InitVolume));
            Assert.Single(ParsePositions(Rows("A1,1,600000,1,1,1", "A1,2,000001,1,1,1"), new HashSet<string> { "000001.SZ" }));
        }

        [Fact]
        public void ParsesOrdersWithTheStatusRules() {
            var orders = ParseOrders(Rows(
                "A1,1,600000,M1,1,B,0,100,10,0,0,09:30:01.123,",
                "A1,1,600000,M1,1,B,2,100,10,40,420,09:30:02,",
                "A1,2,000001,M2,2,S,2,100,20,100,2050,93003,",
                "A1,2,000001,M3,3,C,1,100,20,0,0,93004,",
                "A2,2,000001,M4,4,B,0,100,20,0,0,93005,",
                "A1,1,600036,,5,B,9,100,30,0,0,93006,资金不足"), null, null).ToDictionary(o => o.LocalId);

            // Four orders remain: the two M1 rows collapse into one, and the A2 row is dropped.
            Assert.Equal(4, orders.Count);
            // The later M1 row carries status code 2 (OsCompleted in the dictionary), but with
            // only 40 of 100 traded it reads as OsOngoing. The time 09:30:02.123 is not involved
            // here; 09:30:02 loses its colons to give 093002.
            Assert.Equal((OrderStatusType.OsOngoing, 40, 10.5, "093002"), (orders[1].OrderStatus, orders[1].TradedVolume, orders[1].TradedPrice, orders[1].Time));
            // Fully traded at 100 of 100, this order keeps OsCompleted, with price 2050 / 100 =
            // 20.5.
            Assert.Equal((OrderStatusType.OsCompleted, 20.5, OrderSideType.Sell), (orders[2].OrderStatus, orders[2].TradedPrice, orders[2].Side));
            Assert.Equal(OrderStatusType.OsCanceled, orders[3].OrderStatus);
            // Status 9 gives an error order whose message comes from the last column, and an empty
            // market id column gives a null MarketId.
            Assert.Equal((OrderStatusType.OsError, TransactionErrorCode.ExceptionNative, "资金不足"), (orders[5].OrderStatus, orders[5].ErrorInfo.ErrorCode, orders[5].ErrorInfo.ErrorMsg));
            Assert.Null(orders[5].MarketId);
            // When M1 is passed in the third argument, no order is left, and that gives null.
            Assert.Null(ParseOrders(Rows("A1,1,600000,M1,1,B,0,100,10,0,0,93001,"), null, new HashSet<string> { "M1" }));
        }

        [Fact]
        public void ParsesInsertResultsNewestFirst() {
            var results = ParseInsertOrderResult(Rows("A1,1,M1,,93001", "A2,2,M2,,93002", "A1,3,M3,资金不足,93003", "A1,4", "A1,5,M5,,93005"), null);
            // Newest rows come first. The A2 row and the too-short A1,4 row are dropped.
            Assert.Equal(new[] { 5, 3, 1 }, results.Select(r => r.LocalId));
            // The row carrying an error message gets a null MarketId even though its market id
            // column reads M3.
            Assert.Equal(new[] { "M5", null, "M1" }, results.Select(r => r.MarketId));
            Assert.Equal((false, TransactionErrorCode.ExceptionNative), (results[1].IsOK, results[1].ErrorInfo.ErrorCode));
            // A five-digit time such as 93005 is padded to six digits: 093005.
            Assert.Equal("093005", results[0].Time);
            // With the set {3} passed, only the row with local id 3 is returned.
            Assert.Equal(new[] { 3 }, ParseInsertOrderResult(Rows("A1,1,M1,,93001", "A1,3,M3,,93003"), new HashSet<int> { 3 }).Select(r => r.LocalId));
        }
    }
}

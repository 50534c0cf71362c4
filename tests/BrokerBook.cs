/*
 * Sets up per-test trading data: a fresh temporary directory made the shared trading file path, an
 * optional book serialized to JSON there, and an AccountConfig whose td front entry under dianxin
 * is that book's path.
 */
using System;
using System.IO;
using Jupiter.BaseLib;
using Jupiter.TradeApiProtocol;
using Newtonsoft.Json;

namespace Tests {
    /// <summary>Writes a broker book file and an account config that points its front at it.</summary>
    static class BrokerBook {
        public static string NewDataRoot() {
            var root = Path.Combine(Path.GetTempPath(), "jupiter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Each call repoints the shared ConfigCenter trading path at a new directory, so the
            // path a test relies on is the one its own last call set; this is one reason the
            // assembly runs its tests one at a time.
            ConfigCenter.Instance.PreferenceConfigSection.TradingFilePath = root;
            return root;
        }

        public static AccountConfig Config(string apiType, string accountNo, object accountDetail, object book) {
            var bookPath = Path.Combine(NewDataRoot(), "book.json");
            // Newtonsoft writes the book object's property names exactly as spelled, and the stub
            // reads them with a snake_case naming policy, so callers must spell the keys in
            // snake_case (password, available, positions and so on).
            File.WriteAllText(bookPath, JsonConvert.SerializeObject(book));
            return Config(apiType, accountNo, accountDetail, bookPath);
        }

        public static AccountConfig Config(string apiType, string accountNo, object accountDetail, string bookPath) {
            return new AccountConfig {
                AccountInformation = new AccountInformation {
                    ApiType = apiType, BrokerName = "B1", AccountNo = accountNo, DetailInfo = JsonConvert.SerializeObject(accountDetail),
                },
                ApiCommonConfig = new ApiCommonConfig {
                    DetailInfo = JsonConvert.SerializeObject(new {
                        req_time_out = 500, req_qry_interval = 0, init_order_rtn_time_out = 0, data_path = apiType + "/{broker}/{account_no}",
                    }),
                },
                FrontConfig = new FrontConfig { DetailInfo = JsonConvert.SerializeObject(new { td = new { dianxin = new[] { bookPath } } }) },
            };
        }
    }
}

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jupiter.BaseLib {
    public static class Utils {
        /// <summary>
        /// GBK and the other code pages are not built into .NET; they are registered once, when
        /// the library is loaded, before any reader asks for "gbk".
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static string MakeAccountId(string broker, string accountNo) {
            return broker + "." + accountNo;
        }

        /// <summary>
        /// Fills "{broker}" and "{account_no}" in a data path, so one config serves many accounts.
        /// </summary>
        public static string ParseRegexPath(string path, string broker, string accountNo) {
            return path.Replace("{broker}", broker).Replace("{account_no}", accountNo);
        }

        public static bool CheckEmpty<T>(ICollection<T> collection) {
            return collection == null || collection.Count == 0;
        }
    }

    public static class OrderIdDefinition {
        /// <summary>A local id that did not parse is -1.</summary>
        public static bool IsValidLocalId(int localId) {
            return localId >= 0;
        }

        public static bool IsValidMarketId(string marketId) {
            return !string.IsNullOrEmpty(marketId);
        }
    }
}

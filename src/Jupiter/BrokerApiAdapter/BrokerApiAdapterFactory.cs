/*
 * Keeps one synchronous broker API adapter per API type, broker name and account number, reached
 * through one shared factory instance. GetSyncBrokerApiAdapter turns the config's API type string
 * into an enum with GetBrokerApiType, builds the matching adapter, calls Init with the account
 * config and caches it in a concurrent dictionary. GetApiTypeString is the reverse mapping, and
 * GetAllBrokerApiIdentifiers walks every enum value through it to list the recognised identifiers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Jupiter.TradeApiProtocol;
using Jupiter.BaseLib;

namespace Jupiter.BrokerApiAdapter {
    public class BrokerApiAdapterFactory {
        static BrokerApiAdapterFactory() {
            Instance = new BrokerApiAdapterFactory();
        }

        public static BrokerApiAdapterFactory Instance { get; }
        /// <summary>
        /// Keyed by the MakeBrokerApiKey string, so one account under one broker and API type
        /// shares a single adapter across all callers.
        /// </summary>
        private readonly ConcurrentDictionary<string, SyncBrokerApiAdapter> syncApiAdapterDict_ = new ConcurrentDictionary<string, SyncBrokerApiAdapter>();

        /// <summary>
        /// Private, so Instance is the only factory.
        /// </summary>
        BrokerApiAdapterFactory() { }

        /// <summary>
        /// Returns null for a null or unrecognised API type; such a result is never cached, so
        /// every such call repeats the lookup.
        /// </summary>
        public SyncBrokerApiAdapter GetSyncBrokerApiAdapter(AccountConfig accountConfig) {
            string ApiType = accountConfig.AccountInformation.ApiType;
            var key = MakeBrokerApiKey(ApiType, accountConfig.AccountInformation.BrokerName, accountConfig.AccountInformation.AccountNo);
            SyncBrokerApiAdapter apiAdapter;
            // Only a hit returns early; a miss builds, initializes and stores a new adapter, so
            // two callers missing at once can each build and initialize one. Only the first is
            // kept by TryAdd; the other caller releases its own and returns the kept one.
            if (syncApiAdapterDict_.TryGetValue(key, out apiAdapter)) {
                return apiAdapter;
            } else {
                switch (GetBrokerApiType(ApiType)) {
                    case BrokerApiType.TORA:
                        apiAdapter = new ToraApiAdapter();
                        break;
                    case BrokerApiType.IWIN:
                        apiAdapter = new IwinApiAdapter();
                        break;
                    // A null adapter skips Init and TryAdd below and is returned as is.
                    default:
                        apiAdapter = null;
                        break;
                }
                if (apiAdapter != null) {
                    apiAdapter.Init(accountConfig);
                    key = MakeBrokerApiKey(ApiType, accountConfig.AccountInformation.BrokerName, accountConfig.AccountInformation.AccountNo);
                    if (!syncApiAdapterDict_.TryAdd(key, apiAdapter)) {
                        apiAdapter.Release();
                        // Reads the adapter the other caller stored, which is already initialised.
                        apiAdapter = syncApiAdapterDict_[key];
                    }
                }
                return apiAdapter;
            }
        }

        public static string GetApiTypeString(BrokerApiType type) {
            switch (type) {
                case BrokerApiType.TORA:
                    return "tora";
                case BrokerApiType.IWIN:
                    return "iwin";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "tora" gives TORA, while "TORA" or null gives
        /// INVALID.
        /// </summary>
        public static BrokerApiType GetBrokerApiType(string s) {
            if (s != null) {
                switch (s) {
                    case "tora":
                        return BrokerApiType.TORA;
                    case "iwin":
                        return BrokerApiType.IWIN;
                    default:
                        return BrokerApiType.INVALID;
                }
            } else {
                return BrokerApiType.INVALID;
            }
        }

        public static List<string> GetAllBrokerApiIdentifiers() {
            var ret = new List<string>();
            foreach (var tr in Enum.GetValues(typeof(BrokerApiType))) {
                var str = GetApiTypeString((BrokerApiType)tr);
                if (!string.IsNullOrEmpty(str)) {     // empty for invalid value
                    ret.Add(str);
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins the parts with dots, e.g. "iwin", "b1", "42" becomes "iwin.b1.42".
        /// </summary>
        string MakeBrokerApiKey(string brokerApiIdentifier, string broker, string accountNo) {
            return brokerApiIdentifier + "." + broker + "." + accountNo;
        }
    }
}

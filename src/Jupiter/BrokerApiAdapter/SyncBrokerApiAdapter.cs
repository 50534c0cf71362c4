/*
 * Turns files that a broker writes (delimited text or DBF tables) into account, shareholder,
 * position, order and insert-result records for one account. A DataFileReader or DbfFileReader
 * reads a file into rows of string fields, either whole or only what was added since the last
 * call, and can roll its read state back when a read fails or stops early. The Parse methods then
 * pick columns by the positions held in the index-set objects, filter by account, map native codes
 * through the NativeStringTo dictionaries, and hand each record to an optional custom hook. Init
 * must run before any parsing, since it sets the logger, account number and root path. The virtual
 * Request and order methods here only return null or false.
 */
using Jupiter.BaseLib;
using Jupiter.TradeApiProtocol;
using Newtonsoft.Json.Linq;
using NLog;
using SocialExplorer.IO.FastDBF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Jupiter.BrokerApiAdapter {
    /// <summary>
    /// Base adapter whose parse logic is driven entirely by the column positions in its index sets
    /// and the four code-conversion dictionaries, all of which start at defaults until they are
    /// assigned.
    /// </summary>
    public class SyncBrokerApiAdapter {
        /// <summary>
        /// Returns apiType_, which this class never assigns, so it keeps the enum's default value
        /// unless a derived type sets it.
        /// </summary>
        public BrokerApiType ApiType {
            get { return apiType_; }
        }

        /// <summary>
        /// Must be called before any Parse method, because those use logger_, accountNo_ and
        /// accountId_ set here. Each of the three DetailInfo strings is parsed as JSON only when it
        /// is non-null, so the matching JObject field stays null otherwise; malformed JSON makes
        /// JObject.Parse throw out of Init.
        /// </summary>
        public virtual void Init(AccountConfig accountConfig) {
            this.logger_ = LoggerManager.Instance.GetLogger("main");

            this.brokerName_ = accountConfig.AccountInformation.BrokerName;
            this.accountNo_ = accountConfig.AccountInformation.AccountNo;
            // accountId_ is the prefix that every log line in this class carries.
            this.accountId_ = Utils.MakeAccountId(brokerName_, accountNo_);
            this.config_ = accountConfig;

            var preferenceConfig = ConfigCenter.Instance.PreferenceConfigSection;
            // rootPath_ is the base directory that ParseDataPath joins relative file paths onto.
            this.rootPath_ = preferenceConfig.TradingFilePath;

            if (accountConfig.AccountInformation.DetailInfo != null) {
                this.accountDetailInfo_ = JObject.Parse(accountConfig.AccountInformation.DetailInfo);
            }
            if (accountConfig.ApiCommonConfig.DetailInfo != null) {
                this.apiConfigDetailInfo_ = JObject.Parse(accountConfig.ApiCommonConfig.DetailInfo);
            }
            if (accountConfig.FrontConfig.DetailInfo != null) {
                this.frontConfigDetailInfo_ = JObject.Parse(accountConfig.FrontConfig.DetailInfo);
            }
        }

        /// <summary>
        /// Keeps the caller's own HashSet instances rather than copies, so later additions made by
        /// the caller are visible through these fields.
        /// </summary>
        public virtual void RegisterSettledOrderInfoSource(HashSet<int> settledLocalIdSet, HashSet<string> settledMarketIdSet) {
            this.settledMarketIdSet_ = settledMarketIdSet;
            this.settledLocalIdSet_ = settledLocalIdSet;
        }

        /// <summary>
        /// Reads the string at tokenKey with SelectToken and joins it onto rootPath_; for example a
        /// root of D:\trade and a token value of data\orders.csv give D:\trade\data\orders.csv. If
        /// the token value is itself a rooted path, Path.Combine returns it unchanged. A missing
        /// token yields null, and Path.Combine then throws ArgumentNullException. The joined path
        /// is finally passed with the broker name and account number to Utils.ParseRegexPath.
        /// </summary>
        protected virtual string ParseDataPath(JObject detailInfo, string tokenKey) {
            string tempDataPath = (string)detailInfo.SelectToken(tokenKey);
            tempDataPath = Path.Combine(rootPath_, tempDataPath);
            return Utils.ParseRegexPath(tempDataPath, brokerName_, accountNo_);
        }

        /// <summary>
        /// Default release step does nothing.
        /// </summary>
        public virtual void Release() {
        }

        /// <summary>
        /// The Request methods below return null in this class, which a caller receives as no data
        /// at all.
        /// </summary>
        public virtual List<ClientShareholderData> RequestShareholderData() {
            return null;
        }

        public virtual TradingAccountData RequestTradingAccountData() {
            return null;
        }

        public virtual List<PositionData> RequestPositions(HashSet<string> targetInstrumentIds = null) {
            return null;
        }

        public virtual List<InsertOrderResult> RequestInsertOrderResults(HashSet<int> targetLocalOrderIdSet = null) {
            return null;
        }

        public virtual List<OrderData> RequestOrders(HashSet<string> targetInstrumentIds = null, HashSet<string> excludedMarketIdSet = null) {
            return null;
        }

        /// <summary>
        /// Default does nothing; it has no read state to restore.
        /// </summary>
        public virtual void RecoverRequestDataStatus() {
        }

        /// <summary>
        /// Default reports failure with a null result; the batch and cancel variants below do the
        /// same.
        /// </summary>
        public virtual bool InsertOrder(InsertOrderField field, out InsertOrderResult insertResult) {
            insertResult = null;
            return false;
        }

        public virtual bool BatchInsertOrders(List<InsertOrderField> fieldList, out List<InsertOrderResult> insertResults) {
            insertResults = null;
            return false;
        }

        public virtual bool CancelOrder(CancelOrderField field, out CancelOrderResult cancelResult) {
            cancelResult = null;
            return false;
        }

        public virtual bool BatchCancelOrders(List<CancelOrderField> fieldList, out List<CancelOrderResult> cancelResults) {
            cancelResults = null;
            return false;
        }

        /// <summary>
        /// Returns null when Utils.CheckEmpty reports the input empty. Rows whose account column
        /// differs from accountNo_ are dropped. Unlike the other index sets, account_no here has no
        /// -1 default, so this filter always runs and reads column 0 until it is configured. The
        /// custom hook runs after the standard fields are filled, so an override can replace any of
        /// them.
        /// </summary>
        protected virtual List<ClientShareholderData> ParseShareholder(List<string[]> elementsGroup) {
            if (Utils.CheckEmpty(elementsGroup)) {
                return null;
            }
            var shareholderList = new List<ClientShareholderData>();
            for (var i = 0; i < elementsGroup.Count; i++) {
                var elements = elementsGroup[i];
                var data = new ClientShareholderData();
                if (elements[shareholderIndexSet.account_no] != accountNo_) {
                    continue;
                }
                data.ShareholderId = elements[shareholderIndexSet.shareholder_id];
                data.Name = elements[shareholderIndexSet.name];
                // Exchange codes missing from the dictionary fall back to Sz, not to an unknown
                // value.
                data.ExchangeId = ConvertNativeStringToExchangeType(elements[shareholderIndexSet.exchange_id]);
                data.AccountNo = accountNo_;
                data.AccountType = ConvertNativeStringToAccountType(elements[shareholderIndexSet.account_type]);
                if (shareholderIndexSet.need_custom_process) {
                    CustomProcessShareholder(data, elements);
                }
                shareholderList.Add(data);
            }
            return shareholderList;
        }

        protected virtual void CustomProcessShareholder(ClientShareholderData data, string[] elements) {
        }

        /// <summary>
        /// A single row is taken as-is, without the account or currency checks. With several rows
        /// the scan runs from last to first and takes the first match, which is the latest row in
        /// the file. For example, with rows [A/CNY, B/CNY, A/USD] and accountNo_ A, row 2 fails the
        /// currency test, row 1 fails the account test, and row 0 is chosen. An empty list leaves
        /// elements null, so the method returns null.
        /// </summary>
        protected virtual TradingAccountData ParseTradingAccount(List<string[]> elementsGroup) {
            string[] elements = null;
            if (elementsGroup.Count == 1) {
                elements = elementsGroup[0];
            } else {
                for (var i = elementsGroup.Count - 1; i >= 0; i--) {
                    var tempLine = elementsGroup[i];
                    if (accountIndexSet.account_no != -1 && tempLine[accountIndexSet.account_no] != accountNo_) {
                        continue;
                    }
                    // Only currency codes "0" and "CNY" pass; when currency is -1 every currency
                    // is accepted.
                    if (accountIndexSet.currency != -1 && tempLine[accountIndexSet.currency] != "0" && tempLine[accountIndexSet.currency] != "CNY") {
                        continue;
                    }
                    elements = tempLine;
                    break;
                }
            }

            TradingAccountData data = null;
            if (elements != null) {
                data = new TradingAccountData();
                data.AccountNo = accountNo_;
                // available_cash and frozen_cash default to 0 rather than -1, so until they are
                // configured they read column 0. double.Parse uses the current culture and throws
                // on non-numeric text.
                if (accountIndexSet.available_cash != -1) {
                    data.AvailableCash = double.Parse(elements[accountIndexSet.available_cash]);
                }
                if (accountIndexSet.frozen_cash != -1) {
                    data.FrozenCash = double.Parse(elements[accountIndexSet.frozen_cash]);
                }
                if (accountIndexSet.need_custom_process) {
                    CustomProcessTradingAccount(data, elements);
                }
            }

            return data;
        }

        protected virtual void CustomProcessTradingAccount(TradingAccountData data, string[] elements) {
        }

        /// <summary>
        /// A null dictionary or an unknown key both give OsUnknown. Dictionary.TryGetValue throws
        /// ArgumentNullException if s is null.
        /// </summary>
        public virtual OrderStatusType ConvertNativeStringToOrderStatusType(string s) {
            if (NativeStringToOrderStatusTypeDict == null) {
                return OrderStatusType.OsUnknown;
            }

            if (NativeStringToOrderStatusTypeDict.TryGetValue(s, out var orderStatus)) {
                return orderStatus;
            }

            return OrderStatusType.OsUnknown;
        }
        /// <summary>
        /// Side keys are looked up exactly as passed; ParseOrders passes category1 joined with
        /// category2.
        /// </summary>
        public virtual OrderSideType ConvertNativeStringToOrderSideType(string s) {
            if (NativeStringToOrderSideTypeDict == null) {
                return OrderSideType.OdSideUnknown;
            }

            if (NativeStringToOrderSideTypeDict.TryGetValue(s, out var orderSide)) {
                return orderSide;
            }

            return OrderSideType.OdSideUnknown;
        }
        /// <summary>
        /// Falls back to Sz both when no dictionary is set and when the code is unknown.
        /// ConvertTradingIdToInstrumentId then gives such instruments a ".SZ" suffix.
        /// </summary>
        public virtual ExchangeType ConvertNativeStringToExchangeType(string s) {
            if (NativeStringToExchangeTypeDict == null) {
                return ExchangeType.Sz;
            }

            if (NativeStringToExchangeTypeDict.TryGetValue(s, out var exchangeType)) {
                return exchangeType;
            }

            return ExchangeType.Sz;
        }
        /// <summary>
        /// A null dictionary or an unknown key both give CatUnknown.
        /// </summary>
        public virtual ClientAccountType ConvertNativeStringToAccountType(string s) {
            if (NativeStringToAccountTypeDict == null) {
                return ClientAccountType.CatUnknown;
            }

            if (NativeStringToAccountTypeDict.TryGetValue(s, out var accountType)) {
                return accountType;
            }

            return ClientAccountType.CatUnknown;
        }

        /// <summary>
        /// Default never excludes, so the excluded_order columns in ParseOrders have no effect
        /// unless this is overridden.
        /// </summary>
        protected virtual bool CheckIsExcludedOrder(string s) {
            return false;
        }

        /// <summary>
        /// Null or empty text means Success; any other text maps to ExceptionNative, whatever it
        /// says.
        /// </summary>
        protected virtual TransactionErrorCode ConvertErrorMsgToErrorCode(string s) {
            if (string.IsNullOrEmpty(s)) {
                return TransactionErrorCode.Success;
            }
            return TransactionErrorCode.ExceptionNative;
        }

        /// <summary>
        /// Appends the exchange suffix, so "600000" with Sh gives "600000.SH". Exchanges other than
        /// Sh and Sz return the trading id unchanged.
        /// </summary>
        protected virtual string ConvertTradingIdToInstrumentId(string nativeTradingId, ExchangeType exchangeId) {
            if (exchangeId == ExchangeType.Sh) {
                return nativeTradingId + ".SH";
            }
            if (exchangeId == ExchangeType.Sz) {
                return nativeTradingId + ".SZ";
            }
            return nativeTradingId;
        }

        /// <summary>
        /// Keeps the first six characters, so "600000.SH" gives "600000". Substring throws
        /// ArgumentOutOfRangeException when the id is shorter than six characters.
        /// </summary>
        protected virtual string ConvertInstrumentIdToTradingId(string instrumentId) {
            return instrumentId.Substring(0, 6);
        }

        /// <summary>
        /// After trimming, text of 8 or more characters is cut to 8 and its colons are removed, so
        /// "09:30:15.123" becomes "09:30:15" and then "093015". Text of 1 to 5 characters is
        /// left-padded with zeros to 6, so "93015" becomes "093015". Lengths 6 and 7 are returned
        /// as they are, colons included, and an empty string stays empty.
        /// </summary>
        protected virtual string NormalizeTimeString(string timeString) {
            var tempString = timeString.Trim();
            if (tempString.Length >= 8) {
                if (tempString.Length > 8) {
                    tempString = tempString.Substring(0, 8);
                }
                tempString = tempString.Replace(":", "");
            } else if (tempString.Length < 6 && tempString.Length > 0) {
                tempString = new string('0', 6 - tempString.Length) + tempString;
            }
            return tempString;
        }

        /// <summary>
        /// The trading date comes from configuration, not from the clock, and is formatted like
        /// 20240102.
        /// </summary>
        protected static string GetTradingDateString() {
            return ConfigCenter.Instance.PreferenceConfigSection.TradingDate.ToString("yyyyMMdd");
        }
        /// <summary>
        /// Uses the local clock to millisecond precision, giving 17 digits.
        /// </summary>
        protected static string GetTradingDateTimeString() {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        /// <summary>
        /// Walks rows from last to first, so the result list is newest-first compared with file
        /// order. Duplicate local ids are not collapsed: each matching row gives its own result.
        /// Returns null for empty input, but an empty list when every row is filtered out. A
        /// non-numeric local id makes int.Parse throw out of this method.
        /// </summary>
        protected virtual List<InsertOrderResult> ParseInsertOrderResult(List<string[]> elementsGroup, HashSet<int> targetLocalIdSet) {
            if (Utils.CheckEmpty(elementsGroup)) {
                return null;
            }

            this.logger_.Debug($"{funcTracePrefix_}|{nameof(ParseInsertOrderResult)}|{accountId_}: parsing insert results, input elements size => {elementsGroup.Count}");
            var resultList = new List<InsertOrderResult>();
            for (var i = elementsGroup.Count - 1; i >= 0; i--) {
                var elements = elementsGroup[i];
                // min_elements_length defaults to 0, so no row is rejected here until it is
                // configured.
                if (elements.Length < insertOrderResultIndexSet_.min_elements_length) {
                    this.logger_.Warn($"{funcTracePrefix_}|{nameof(ParseInsertOrderResult)}|{accountId_}|{i}: skip by incorrect elements size => {elements.Length}, expected min size => {insertOrderResultIndexSet_.min_elements_size}");
                    continue;
                }
                if (insertOrderResultIndexSet_.account_no != -1) {
                    var account_no = elements[insertOrderResultIndexSet_.account_no];
                    if (account_no != accountNo_) {
                        this.logger_.Trace($"{accountId_}|{i}: skip by accountNo not match => {account_no}, expected => {accountNo_}");
                        continue;
                    }
                }

                var localId = int.Parse(elements[insertOrderResultIndexSet_.local_id]);
                // A null target set means every local id is wanted.
                if (targetLocalIdSet != null && !targetLocalIdSet.Contains(localId)) {
                    this.logger_.Trace($"{accountId_}|{i}: skip by local id not wanted => {localId}");
                    continue;
                }
                var result = new InsertOrderResult();
                result.LocalId = localId;

                string errorMsg;
                // The error text is either the row's last field or the configured column; any
                // non-empty text marks the result as failed through ConvertErrorMsgToErrorCode.
                if (insertOrderResultIndexSet_.use_last_field_as_result) {
                    errorMsg = elements[elements.Length - 1];
                } else {
                    errorMsg = elements[insertOrderResultIndexSet_.error_msg];
                }
                if (!string.IsNullOrEmpty(errorMsg)) {
                    result.SetErrorInfo(ConvertErrorMsgToErrorCode(errorMsg), errorMsg);
                }

                // The market id is copied only when result.IsOK still holds after any error has
                // been recorded above.
                if (result.IsOK && insertOrderResultIndexSet_.market_id != -1) {
                    result.MarketId = elements[insertOrderResultIndexSet_.market_id];
                }
                if (insertOrderResultIndexSet_.time != -1) {
                    result.Time = NormalizeTimeString(elements[insertOrderResultIndexSet_.time]);
                }
                resultList.Add(result);
            }
            this.logger_.Debug($"{funcTracePrefix_}|{nameof(ParseInsertOrderResult)}|{accountId_}: parsed record count => {resultList.Count}");
            return resultList;
        }

        /// <summary>
        /// Runs in two passes. The first walks rows from last to first, applies the account,
        /// instrument and excluded-market filters, and keeps one row per order key. The second
        /// converts each kept row into an OrderData. Because the walk runs backwards, the row first
        /// stored for a key is the latest one in the file. An earlier row replaces it only when
        /// CompareOrderDataLine returns false, and the default returns true.
        /// </summary>
        protected virtual List<OrderData> ParseOrders(List<string[]> elementsGroup, HashSet<string> targetInstrumentIds, HashSet<string> excludedMarketIdSet) {
            logger_.Debug($"{funcTracePrefix_}|{nameof(ParseOrders)}|{accountId_}: parsing orders, input elements size => {elementsGroup.Count}");

            var uniqueElementsMap = new Dictionary<string, string[]>();
            for (var i = elementsGroup.Count - 1; i >= 0; i--) {
                var elements = elementsGroup[i];
                // The instrument id is built from the exchange and trading-id columns, so rows are
                // filtered by ids such as "600000.SH".
                var exchangeType = ConvertNativeStringToExchangeType(elements[orderIndexSet_.exchange_id]);
                var instrumentId = ConvertTradingIdToInstrumentId(elements[orderIndexSet_.trading_id], exchangeType);

                if (orderIndexSet_.account_no != -1) {
                    var account_no = elements[orderIndexSet_.account_no];
                    if (account_no != accountNo_) {
                        logger_.Trace($"{accountId_}|{i}: skip by accountNo not match => {account_no}, expected => {accountNo_}");
                        continue;
                    }
                }
                if (targetInstrumentIds != null && !targetInstrumentIds.Contains(instrumentId)) {
                    logger_.Trace($"{accountId_}|{i}: skip by instrumentId not wanted => {instrumentId}");
                    continue;
                }
                var marketId = elements[orderIndexSet_.market_id];
                if (excludedMarketIdSet != null && excludedMarketIdSet.Contains(marketId)) {
                    logger_.Trace($"{accountId_}|{i}: skip by marketId not wanted => {marketId}");
                    continue;
                }
                // The key is the market id. When that is empty it becomes "-1." plus the local id,
                // so a row with no market id and local id 123 is keyed "-1.123". Rows with neither
                // id are dropped.
                var key = marketId;
                if (string.IsNullOrEmpty(key)) {
                    if (orderIndexSet_.local_id != -1 && !string.IsNullOrEmpty(elements[orderIndexSet_.local_id])) {
                        key = "-1." + elements[orderIndexSet_.local_id];
                    } else {
                        logger_.Warn($"{funcTracePrefix_}|{nameof(ParseOrders)}|{accountId_}: skip by no local id and market id");
                        continue;
                    }
                }
                if (!uniqueElementsMap.ContainsKey(key) || !CompareOrderDataLine(uniqueElementsMap[key], elements)) {
                    // The excluded_order columns are checked only for rows about to be stored.
                    // excluded_order is null by default, so this check is skipped until it is
                    // configured.
                    if (!Utils.CheckEmpty(orderIndexSet_.excluded_order)) {
                        bool skip = false;
                        foreach (var index in orderIndexSet_.excluded_order) {
                            if (CheckIsExcludedOrder(elements[index])) {
                                logger_.Trace($"{accountId_}|{i}: skip by excluded_order info => {elements[index]}");
                                skip = true;
                                break;
                            }
                        }
                        if (skip) {
                            continue;
                        }
                    }
                    uniqueElementsMap[key] = elements;
                }
            }

            // Returns null rather than an empty list when no row survived the first pass.
            if (Utils.CheckEmpty(uniqueElementsMap)) {
                logger_.Debug($"{funcTracePrefix_}|{nameof(ParseOrders)}|{accountId_}: parsed record count => {0}");
                return null;
            }
            var orderList = new List<OrderData>();
            var parsedRecordCount = 0;
            foreach (var line in uniqueElementsMap.Values) {
                var data = new OrderData();
                if (orderIndexSet_.time != -1) {
                    var time = line[orderIndexSet_.time];
                    if (!string.IsNullOrEmpty(time)) {
                        data.Time = NormalizeTimeString(time);
                    }
                }
                data.ExchangeId = ConvertNativeStringToExchangeType(line[orderIndexSet_.exchange_id]);
                data.InstrumentId = ConvertTradingIdToInstrumentId(line[orderIndexSet_.trading_id], data.ExchangeId);
                if (orderIndexSet_.instrument_name != -1) {
                    data.InstrumentName = line[orderIndexSet_.instrument_name];
                }
                if (orderIndexSet_.local_id != -1 && !string.IsNullOrEmpty(line[orderIndexSet_.local_id])) {
                    data.LocalId = int.Parse(line[orderIndexSet_.local_id]);
                }
                if (orderIndexSet_.market_id != -1) {
                    var marketId = line[orderIndexSet_.market_id];
                    if (!string.IsNullOrEmpty(marketId)) {
                        data.MarketId = marketId;
                    }
                }

                // The side key is category1 followed by category2. category2 defaults to column 0,
                // not -1, so column 0's text is appended until it is configured; the side
                // dictionary's keys must match the joined text.
                var category1 = line[orderIndexSet_.category1];
                var category2 = "";
                if (orderIndexSet_.category2 != -1) {
                    category2 = line[orderIndexSet_.category2];
                }
                data.Side = ConvertNativeStringToOrderSideType(category1 + category2);
                data.OrderStatus = ConvertNativeStringToOrderStatusType(line[orderIndexSet_.status]);

                // Error details are attached only to rows whose status maps to OsError and that
                // have a non-empty error column.
                if (data.OrderStatus == OrderStatusType.OsError && orderIndexSet_.error_msg != -1) {
                    var errorMsg = line[orderIndexSet_.error_msg];
                    if (!string.IsNullOrEmpty(errorMsg)) {
                        data.ErrorInfo = new TransactionErrorInfo {
                            ErrorCode = ConvertErrorMsgToErrorCode(errorMsg),
                            ErrorMsg = errorMsg
                        };
                    }
                }
                if (orderIndexSet_.order_volume != -1) {
                    var volume = line[orderIndexSet_.order_volume];
                    if (!string.IsNullOrEmpty(volume)) {
                        // Volumes are parsed as double and then truncated, so "100.0" gives 100
                        // and "99.9" gives 99.
                        data.OrderVolume = (int)double.Parse(volume);
                    }
                }
                if (orderIndexSet_.order_price != -1) {
                    var price = line[orderIndexSet_.order_price];
                    if (!string.IsNullOrEmpty(price)) {
                        data.OrderPrice = double.Parse(price);
                    }
                }
                if (orderIndexSet_.traded_volume != -1) {
                    var volume = line[orderIndexSet_.traded_volume];
                    if (!string.IsNullOrEmpty(volume)) {
                        data.TradedVolume = (int)double.Parse(volume);
                    }
                }
                if (orderIndexSet_.traded_price != -1) {
                    var price = line[orderIndexSet_.traded_price];
                    if (!string.IsNullOrEmpty(price)) {
                        data.TradedPrice = double.Parse(price);
                    }
                }
                // When the traded-price column holds a traded amount, it is divided by the traded
                // volume; 10500 over 1000 gives 10.5. With a volume of zero the amount is left as
                // it is.
                if (orderIndexSet_.trade_price_as_trade_amount && data.TradedVolume != 0) {
                    data.TradedPrice /= data.TradedVolume;
                }

                // A completed status with a partial fill is treated as still ongoing; for example
                // 600 traded of 1000 becomes OsOngoing. This happens before the custom hook, so
                // the hook sees the adjusted status.
                if (data.OrderStatus == OrderStatusType.OsCompleted && data.TradedVolume != data.OrderVolume) {
                    this.logger_.Debug($"{funcTracePrefix_}|{nameof(ParseOrders)}|{accountId_}: adjust order status to ongoing, order market id => {data.MarketId}, order.TradedVolume  => {data.TradedVolume}, order.OrderVolume => {data.OrderVolume}");
                    data.OrderStatus = OrderStatusType.OsOngoing;
                }

                if (orderIndexSet_.need_custom_process) {
                    CustomProcessOrder(data, line);
                }

                // Runs after the custom hook, so a cancel-side row whose status compares at or
                // above OsOngoing in the enum's order always ends as OsCanceled.
                if (data.Side == OrderSideType.OdCancel && data.OrderStatus >= OrderStatusType.OsOngoing) {
                    data.OrderStatus = OrderStatusType.OsCanceled;
                }
                orderList.Add(data);
                parsedRecordCount++;
            }
            logger_.Debug($"{funcTracePrefix_}|{nameof(ParseOrders)}|{accountId_}: parsed record count => {orderList.Count}");

            return orderList;
        }

        protected virtual void CustomProcessOrder(OrderData data, string[] elements) {
        }

        /// <summary>
        /// Returning true means the two rows count as the same, so ParseOrders keeps the row it
        /// stored first, which is the latest in the file.
        /// </summary>
        protected virtual bool CompareOrderDataLine(string[] formerReadLineParts, string[] latterReadLineParts) {
            return true;
        }

        /// <summary>
        /// Walks rows from last to first and keeps only the first row seen for each instrument id,
        /// which is the latest in the file. Returns an empty list, not null, when nothing matches.
        /// </summary>
        protected virtual List<PositionData> ParsePositions(List<string[]> elementsGroup, HashSet<string> targetInstrumentIds) {
            var dataList = new List<PositionData>();
            var instrumentIdSet = new HashSet<string>();
            for (var i = elementsGroup.Count - 1; i >= 0; i--) {
                var elements = elementsGroup[i];
                if (positionIndexSet.account_no != -1 && elements[positionIndexSet.account_no] != accountNo_) {
                    continue;
                }
                var exchangeType = ConvertNativeStringToExchangeType(elements[positionIndexSet.exchange_id]);
                var instrumentId = ConvertTradingIdToInstrumentId(elements[positionIndexSet.trading_id], exchangeType);
                if (targetInstrumentIds != null && !targetInstrumentIds.Contains(instrumentId)) {
                    continue;
                }
                if (instrumentIdSet.Contains(instrumentId)) {
                    continue;
                }

                var data = new PositionData();
                data.ExchangeId = exchangeType;
                data.InstrumentId = instrumentId;
                if (positionIndexSet.instrument_name != -1) {
                    data.InstrumentName = elements[positionIndexSet.instrument_name];
                }
                // InitVolumeCalculated records whether the init_volume column was configured,
                // since InitVolume stays at its default otherwise.
                if (positionIndexSet.init_volume != -1) {
                    data.InitVolume = (int)double.Parse(elements[positionIndexSet.init_volume]);
                    data.InitVolumeCalculated = true;
                } else {
                    data.InitVolumeCalculated = false;
                }
                // The total and available volume columns are always read, with no -1 check. Their
                // values are parsed as double and truncated, and any parse failure throws out of
                // the method.
                data.TotalVolume = (int)double.Parse(elements[positionIndexSet.total_volume]);
                data.AvailableVolume = (int)double.Parse(elements[positionIndexSet.available_volume]);

                if (positionIndexSet.need_custom_process) {
                    CustomProcessPosition(data, elements);
                }

                dataList.Add(data);
                instrumentIdSet.Add(data.InstrumentId);
            }
            return dataList;
        }

        protected virtual void CustomProcessPosition(PositionData data, string[] elements) {
        }

        /// <summary>
        /// Each field in these index sets is a column position in a split row. The parsers skip a
        /// column only where they compare its field with -1, so fields that default to 0 read
        /// column 0 until they are configured. need_custom_process turns on the matching Custom
        /// hook.
        /// </summary>
        protected class ShareholderIndexSet {
            public int account_no;
            public int account_type;
            public int exchange_id;
            public int min_elements_size = -1;
            public int name;
            public bool need_custom_process;
            public int shareholder_id;
        }

        /// <summary>
        /// account_no and currency default to -1, so ParseTradingAccount filters by neither until
        /// they are set.
        /// </summary>
        protected class AccountIndexSet {
            public int account_no = -1;
            public int available_cash;
            public int balance;
            public int currency = -1;
            public int frozen_cash;
            public int min_elements_size = -1;
            public bool need_custom_process;
            public int total_asset;
        }

        /// <summary>
        /// Reads a delimited text file into rows of fields on each ReadMore call. In incremental
        /// mode it reads only when the file size has changed, and then only the bytes after the
        /// saved cursor. The file size, the record count and the byte cursor each keep a one-step
        /// backup, so a failed or stopped read can be undone. The public fields are configuration
        /// and must be set before the first ReadMore.
        /// </summary>
        protected class DataFileReader {
            public DataFileReader() {
                logger_ = LoggerManager.Instance.GetLogger("main");
            }

            /// <summary>
            /// Restores only the file size. The cursor stays where it was, and the next
            /// CheckNewFileInfo sees a size difference and reads again.
            /// </summary>
            public void RecoverFileInfo() {
                this.logger_.Warn($"{DataFileReader.funcTracePrefix_}|{nameof(RecoverFileInfo)}|{AccountId}: recover fileSize_ => {fileSize_}, backupFileSize_ => {backupFileSize_}");
                this.fileSize_ = backupFileSize_;
            }

            /// <summary>
            /// Undoes the last size, record-count and cursor updates together. Only one step is
            /// kept, so a second update before recovery loses the older values.
            /// </summary>
            public void RecoverFileInfoAndReadStatus() {
                this.logger_.Warn($"{funcTracePrefix_}|{nameof(RecoverFileInfoAndReadStatus)}|{AccountId}: recover fileSize_ => {fileSize_}, backupFileSize_ => {backupFileSize_}");
                this.fileSize_ = backupFileSize_;
                this.logger_.Warn($"{funcTracePrefix_}|{nameof(RecoverFileInfoAndReadStatus)}|{AccountId}: recover totalReadRecordCount_ => {totalReadRecordCount_}, backupTotalReadRecordCount_ => {backupTotalReadRecordCount_}");
                this.totalReadRecordCount_ = backupTotalReadRecordCount_;
                this.logger_.Warn($"{funcTracePrefix_}|{nameof(RecoverFileInfoAndReadStatus)}|{AccountId}: recover readCursor_ => {readCursor_}, backupFileWriteTime_ => {backupReadCursor_}");
                this.readCursor_ = backupReadCursor_;
            }

            /// <summary>
            /// The previous size is saved first so that RecoverFileInfo can return to it.
            /// </summary>
            public void UpdateFileInfo(long fileSize) {
                this.logger_.Trace($"{AccountId}: update fileSize_ => {fileSize_}, next fileSize => {fileSize}");
                this.backupFileSize_ = fileSize_;
                this.fileSize_ = fileSize;
            }

            /// <summary>
            /// Both previous values are saved before being replaced, which gives
            /// RecoverFileInfoAndReadStatus one step to undo.
            /// </summary>
            public void UpdateReadStatus(int readRecordCount, long readCursor) {
                this.logger_.Trace($"{AccountId}: update totalReadRecordCount_ => {totalReadRecordCount_}, next readRecordCount => {readRecordCount}");
                this.backupTotalReadRecordCount_ = totalReadRecordCount_;
                this.totalReadRecordCount_ = readRecordCount;
                this.logger_.Trace($"{AccountId}: update readCursor_ => {readCursor_}, next readCursor => {readCursor}");
                this.backupReadCursor_ = readCursor_;
                this.readCursor_ = readCursor;
            }

            /// <summary>
            /// No-op for text files; DbfFileReader overrides both of these to mark records to skip.
            /// </summary>
            public virtual void SetRecordSkippedByMarketId(string marketId) {
            }

            public virtual void SetRecordSkippedByLocalId(int localId) {
            }

            /// <summary>
            /// Refresh is needed because FileInfo caches Length. Any change of size, growth or
            /// shrink, counts as new data and is recorded together with its backup.
            /// </summary>
            protected bool CheckNewFileInfo() {
                if (fileInfo_ == null) {
                    return false;
                }
                fileInfo_.Refresh();
                if (fileSize_ == fileInfo_.Length) {
                    return false;
                }
                UpdateFileInfo(fileInfo_.Length);
                return true;
            }

            /// <summary>
            /// The copy path is the source path plus the account id and a code from 1000 to 9998,
            /// for example orders.csv.ACC1.4821. CopyTo overwrites any existing file with that
            /// name.
            /// </summary>
            protected string CopyTempFile() {
                string tempFileCode = new Random().Next(1000, 9999).ToString();
                var tempPath = SourcePath + "." + AccountId + "." + tempFileCode;
                fileInfo_.CopyTo(tempPath, true);
                return tempPath;
            }

            /// <summary>
            /// A full read first resets the count and cursor to 0, saving the old values as
            /// backups. An incremental read seeks to the saved byte cursor. The header line is
            /// skipped only when reading starts at byte 0. Text is decoded as GBK.
            /// </summary>
            protected virtual List<string[]> DoRead(FileStream file, out bool readSucceeded) {
                readSucceeded = true;
                var abortReading = false;

                if (!IncrementalRead) {
                    UpdateReadStatus(0, 0);
                }
                var currentReadCursor = this.readCursor_;
                var currentReadRecordCount = this.totalReadRecordCount_;

                this.logger_.Debug($"{AccountId}: {SourcePath} start reading, IncrementalRead => {IncrementalRead}, SkipHeader => {SkipHeader}");
                this.logger_.Debug($"{AccountId}: currentReadRecordCount => {currentReadRecordCount}, currentReadCursor => {currentReadCursor}");

                if (IncrementalRead && currentReadCursor > 0) {
                    file.Seek(currentReadCursor, SeekOrigin.Begin);
                }

                string[] lines = null;
                using (var streamReader = new StreamReader(file, Encoding.GetEncoding("gbk"))) {
                    if (SkipHeader) {
                        if (!IncrementalRead || currentReadCursor == 0) {
                            streamReader.ReadLine(); // skip the head line
                        }
                    }
                    // Splits on Environment.NewLine and drops empty entries, so blank lines never
                    // become rows.
                    lines = streamReader.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // ReadToEnd has consumed the stream, so its position is the end of the file,
                    // and that becomes the next cursor.
                    currentReadCursor = file.Seek(0, SeekOrigin.Current);
                    currentReadRecordCount += lines.Length;
                }
                this.logger_.Info($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: {SourcePath} finish reading");
                this.logger_.Info($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: read line count => {lines.Length}");

                List<string[]> elementsGroup = null;
                // Every line except the last is split without checks. Only the last line is tested
                // against MinElementsSize, because a writer may still be appending to it.
                if (lines.Length > 0) {
                    elementsGroup = new List<string[]>();
                    for (var i = 0; i < lines.Length - 1; i++) {
                        var line = lines[i];
                        elementsGroup.Add(line.Split(Delimiter));
                    }
                    var lastLine = lines.Last();
                    var lastLineParts = lastLine.Split(Delimiter);
                    // For example, with MinElementsSize 10, a last line of "a,b,c" splits into 3
                    // fields, so it is held back and abortReading is set. MinElementsSize of 0 or
                    // less turns this test off.
                    if (MinElementsSize > 0 && lastLineParts.Length < MinElementsSize) {
                        this.logger_.Warn($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: {SourcePath} last line check error => {lastLine}, MinElementsSize: {MinElementsSize}, elements length:{lastLineParts.Length}");
                        abortReading = true;
                    } else {
                        elementsGroup.Add(lastLineParts);
                    }
                }
                if (!Utils.CheckEmpty(elementsGroup)) {
                    this.logger_.Debug($"{AccountId}: elementsGroup size => {elementsGroup.Count}");
                } else {
                    this.logger_.Debug($"{AccountId}: elementsGroup size => {0}");
                }

                if (readSucceeded) {
                    if (!abortReading) {
                        UpdateReadStatus(currentReadRecordCount, currentReadCursor);
                    } else {
                        // On abort the earlier lines are still returned, but the cursor is not
                        // moved forward and the size is rolled back. The next incremental read
                        // therefore starts from the old cursor and returns those lines again.
                        RecoverFileInfo();
                    }
                } else {
                    RecoverFileInfo();
                    elementsGroup = null;
                }

                return elementsGroup;
            }

            /// <summary>
            /// A missing file or, in incremental mode, an unchanged size both return null with
            /// readSucceeded left false. A full read always reads the whole file and never updates
            /// fileSize_.
            /// </summary>
            public virtual List<string[]> ReadMore(out bool readSucceeded) {
                readSucceeded = false;
                if (!File.Exists(SourcePath))
                    return null;

                List<string[]> elementsGroup = null;
                try {
                    // fileInfo_ is created once, from the SourcePath in effect on the first call.
                    if (fileInfo_ == null) {
                        fileInfo_ = new FileInfo(SourcePath);
                    }
                    if (IncrementalRead && !CheckNewFileInfo()) {
                        return null;
                    }
                    var begin_time = DateTime.Now;
                    // CopyRead reads a private copy so the broker's writer is not held up; the
                    // copy name carries the account id and a random four-digit code so several
                    // accounts reading the same file do not share a temp file.
                    // The stream is closed and the copy deleted even when DoRead throws.
                    if (CopyRead) {
                        var file = CopyTempFile();
                        if (File.Exists(file)) {
                            try {
                                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                                    elementsGroup = DoRead(stream, out readSucceeded);
                                }
                            } finally {
                                File.Delete(file);
                            }
                        }
                    } else {
                        // FileShare.ReadWrite lets the broker keep writing to the file while it is
                        // open here.
                        using (var stream = fileInfo_.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                            elementsGroup = DoRead(stream, out readSucceeded);
                        }
                    }
                    var end_time = DateTime.Now;
                    this.logger_.Info($"{funcTracePrefix_}|{nameof(ReadMore)}|{AccountId}: {SourcePath} read file finished cost time => {(end_time - begin_time).TotalMilliseconds}ms");
                } catch (Exception e) {
                    logger_.Error(e, "DbfFileReader|ReadMore|" + AccountId + ": " + SourcePath + " read file error");
                    RecoverFileInfoAndReadStatus();
                    readSucceeded = false;
                    elementsGroup = null;
                }
                return elementsGroup;
            }

            protected const string funcTracePrefix_ = nameof(DataFileReader);

            /// <summary>
            /// MinElementsSize of -1 turns off the last-line check. The -1 defaults on the four
            /// index fields turn off the matching record filters, which only DbfFileReader applies.
            /// </summary>
            public bool SkipHeader = true;
            public int MinElementsSize = -1;
            public char Delimiter = ',';
            public int AccountNoIndex = -1;
            public int ProductNoIndex = -1;
            public int MarketIdIndex = -1;
            public int LocalIdIndex = -1;
            public string SourcePath;
            public string AccountId;
            public string AccountNo;
            public string ProductNo;
            public bool CopyRead;
            public bool IncrementalRead;

            /// <summary>
            /// Records whose market id or local id appear in these sets are skipped by
            /// DbfFileReader.
            /// </summary>
            public HashSet<string> SettledMarketIdSet;
            public HashSet<int> SettledLocalIdSet;

            protected NLog.Logger logger_;
            protected FileInfo fileInfo_;
            /// <summary>
            /// fileSize_ is the last size seen and readCursor_ is a byte offset for text files. The
            /// backup fields hold the values from just before the most recent update.
            /// </summary>
            protected long fileSize_ = 0;
            protected DateTime backupFileWriteTime_ = DateTime.MinValue;
            protected int totalReadRecordCount_ = 0;
            protected long readCursor_ = 0;
            protected long backupFileSize_ = 0;
            protected int backupTotalReadRecordCount_ = 0;
            protected long backupReadCursor_ = 0;
        }

        /// <summary>
        /// Reads DBF records by index rather than by byte offset, so its read position is the
        /// record count. It remembers which record indexes belong to each market id and local id.
        /// Records that were filtered out or marked through SetRecordSkippedBy are skipped on later
        /// full reads, and the unbroken run of skipped records from index 0 lets a full read start
        /// after that run.
        /// </summary>
        protected class DbfFileReader : DataFileReader {
            /// <summary>
            /// Ignores invalid market ids and "0". Only records that an earlier DoRead returned are
            /// in the map, so this affects records already seen. The skip set is consulted only on
            /// full reads.
            /// </summary>
            public override void SetRecordSkippedByMarketId(string marketId) {
                if (!OrderIdDefinition.IsValidMarketId(marketId) || marketId == "0") {
                    return;
                }
                this.logger_.Trace($"{AccountId}: update settled order's skip index, marketId => {marketId}");
                if (marketIdRecordIndexMap_.TryGetValue(marketId, out var indexList)) {
                    indexList.ForEach(i => {
                        skipRecordIndexSet_.Add(i);
                    });
                }
            }

            /// <summary>
            /// Same as the market-id version, keyed by local id. Only local ids that passed
            /// IsValidLocalId during a read were mapped.
            /// </summary>
            public override void SetRecordSkippedByLocalId(int localId) {
                if (!OrderIdDefinition.IsValidLocalId(localId)) {
                    return;
                }
                this.logger_.Trace($"{AccountId}: update settled order's skip index, localId => {localId}");
                if (localIdRecordIndexMap_.TryGetValue(localId, out var indexList)) {
                    indexList.ForEach(i => {
                        skipRecordIndexSet_.Add(i);
                    });
                }
            }

            /// <summary>
            /// An incremental read starts at the record count already read. A full read starts just
            /// after the unbroken leading run of skipped records. For example, with skip set
            /// {0,1,2,5} and the run index at -1, records 0, 1 and 2 extend the run to 2, record 3
            /// is read, and record 5 is skipped without extending it. After a successful read the
            /// next full read begins at 3. Skipped records still add to the record count.
            /// </summary>
            protected override List<string[]> DoRead(FileStream file, out bool readSucceeded) {
                readSucceeded = true;
                var abortReading = false;

                if (!IncrementalRead) {
                    UpdateReadStatus(0, 0);
                }
                var currentReadRecordCount = this.totalReadRecordCount_;
                var currentMinContinuousSkipRecordIndex = this.minContinuousSkipRecordIndex_;
                var curRoundSkipRecordIndexSet = new HashSet<int>();

                this.logger_.Debug($"{AccountId}: {SourcePath} start reading, IncrementalRead => {IncrementalRead}, DbfFile => true");
                this.logger_.Debug($"{AccountId}: currentReadRecordCount => {currentReadRecordCount}");

                // The same DbfFile is opened on each call's stream and closed at the end.
                dbfFile_.Open(file);

                // The record count is fixed when the file is opened, so records appended later are
                // picked up on the next call.
                int dbfRecordCount = (int)dbfFile_.Header.RecordCount;
                int dbfColCount = dbfFile_.Header.ColumnCount;
                var dbfRecord = new DbfRecord(dbfFile_.Header);
                this.logger_.Debug($"{AccountId}: dbfRecordCount => {dbfRecordCount}");

                var beginRecordIndex = 0;
                if (IncrementalRead) {
                    beginRecordIndex = currentReadRecordCount;
                    logger_.Debug($"{AccountId}: beginRecordIndex => {beginRecordIndex}, using currentReadRecordCount => {currentReadRecordCount}");
                } else {
                    if (minContinuousSkipRecordIndex_ >= 0) {
                        beginRecordIndex = currentMinContinuousSkipRecordIndex + 1;
                        logger_.Debug($"{AccountId}: beginRecordIndex => {beginRecordIndex}, using currentMinContinuousSkipRecordIndex => {currentMinContinuousSkipRecordIndex}");
                    } else {
                        logger_.Debug($"{AccountId}: beginRecordIndex => {beginRecordIndex}");
                    }
                }

                var elementsGroup = new List<string[]>();
                for (var recordIndex = beginRecordIndex; recordIndex < dbfRecordCount; recordIndex++) {
                    this.logger_.Trace($"{AccountId}|{recordIndex}: parse record");
                    // The skip set is consulted only on full reads; incremental reads already
                    // start past the records counted so far.
                    if (!IncrementalRead && skipRecordIndexSet_.Contains(recordIndex)) {
                        if (recordIndex == currentMinContinuousSkipRecordIndex + 1) {
                            currentMinContinuousSkipRecordIndex = recordIndex;
                            logger_.Trace($"{AccountId}|{recordIndex}: update currentMinContinuousSkipRecordIndex => {currentMinContinuousSkipRecordIndex}");
                        }
                        logger_.Trace($"{AccountId}|{recordIndex}: skip record by skipRecordIndexSet_ contains");
                        currentReadRecordCount++;
                        continue;
                    }

                    try {
                        // A false return stops the loop but keeps the rows gathered so far. As in
                        // the text reader, the count is not advanced, so the next incremental read
                        // returns them again; the skip state is still committed.
                        if (!dbfFile_.Read(recordIndex, dbfRecord)) {
                            logger_.Error($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}|{recordIndex}: read dbf abort, path => {SourcePath}");
                            abortReading = true;
                            break;
                        }
                    } catch (Exception e) {
                        logger_.Error(e, $"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}|{recordIndex}: read dbf throw error, path => {SourcePath}");
                        readSucceeded = false;
                        break;
                    }

                    var skip = false;
                    // The account and product filters compare the trimmed field text exactly.
                    if (AccountNoIndex != -1 && dbfRecord[AccountNoIndex].Trim() != AccountNo) {
                        skip = true;
                    }
                    if (!skip && ProductNoIndex != -1 && dbfRecord[ProductNoIndex].Trim() != ProductNo) {
                        skip = true;
                    }
                    if (!skip && MarketIdIndex != -1 && !Utils.CheckEmpty(SettledMarketIdSet)) {
                        var marketId = dbfRecord[MarketIdIndex].Trim();
                        if (SettledMarketIdSet.Contains(marketId)) {
                            this.logger_.Trace($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}|{recordIndex}: skip by marketId => {marketId}");
                            skip = true;
                        }
                    }
                    // A local id that fails to parse is logged and the record is kept.
                    if (!skip && LocalIdIndex != -1 && !Utils.CheckEmpty(SettledLocalIdSet)) {
                        try {
                            var localId = int.Parse(dbfRecord[LocalIdIndex].Trim());
                            if (SettledLocalIdSet.Contains(localId)) {
                                this.logger_.Trace($"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}|{recordIndex}: skip by localId => {localId}");
                                skip = true;
                            }
                        } catch (Exception e) {
                            this.logger_.Error(e, $"{funcTracePrefix_}|{nameof(DoRead)}|{AccountId}|{recordIndex}: invalid local id => {dbfRecord[LocalIdIndex]}");
                        }
                    }

                    // On full reads, filtered records are collected for this round and merged into
                    // the skip set only if the read succeeds. They are counted either way, so the
                    // incremental position moves past them.
                    if (skip) {
                        if (!IncrementalRead) {
                            curRoundSkipRecordIndexSet.Add(recordIndex);
                        }
                        currentReadRecordCount++;
                        continue;
                    }

                    // Every field is trimmed, so the padding in fixed-width DBF fields does not
                    // reach the parsers; each row has exactly the table's column count.
                    var elements = new List<string>(dbfColCount);
                    for (var i = 0; i < dbfColCount; i++) {
                        var element = dbfRecord[i].Trim();
                        elements.Add(element);
                    }

                    // These maps gain an entry for each returned record, and a later full read can
                    // append the same index again. Adding a duplicate index to the skip set has no
                    // effect.
                    if (MarketIdIndex != -1) {
                        var recordMarketId = elements[MarketIdIndex];
                        this.logger_.Trace($"{AccountId}|{recordIndex}: add record key index key => {recordMarketId}");
                        if (marketIdRecordIndexMap_.ContainsKey(recordMarketId)) {
                            marketIdRecordIndexMap_[recordMarketId].Add(recordIndex);
                        } else {
                            marketIdRecordIndexMap_[recordMarketId] = new List<int> { recordIndex };
                        }
                    }

                    if (LocalIdIndex != -1) {
                        // A local id that fails to parse stays -1, and IsValidLocalId decides
                        // whether that is indexed.
                        var recordLocalId = -1;
                        try {
                            recordLocalId = int.Parse(elements[LocalIdIndex]);
                        } catch (Exception) {
                        }
                        if (OrderIdDefinition.IsValidLocalId(recordLocalId)) {
                            this.logger_.Trace($"{AccountId}|{recordIndex}: add record key index key => {recordLocalId}");
                            if (localIdRecordIndexMap_.ContainsKey(recordLocalId)) {
                                localIdRecordIndexMap_[recordLocalId].Add(recordIndex);
                            } else {
                                localIdRecordIndexMap_[recordLocalId] = new List<int>() { recordIndex };
                            }
                        }
                    }

                    currentReadRecordCount++;
                    elementsGroup.Add(elements.ToArray());
                }
                if (!Utils.CheckEmpty(elementsGroup)) {
                    this.logger_.Debug($"{AccountId}: elementsGroup size => {elementsGroup.Count}");
                } else {
                    this.logger_.Debug($"{AccountId}: elementsGroup size => {0}");
                }

                this.logger_.Info($"{DataFileReader.funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: {SourcePath} finish reading, readSucceeded => {readSucceeded}, abort reading => {abortReading}");
                this.logger_.Info($"{DataFileReader.funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: read line count => {elementsGroup.Count}");

                // The run index and the skip set are committed only after a successful read. The
                // cursor is stored as 0 because DBF position is tracked by record count alone.
                if (readSucceeded) {
                    logger_.Trace($"{DataFileReader.funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: update minContinuousSkipRecordIndex_ => {minContinuousSkipRecordIndex_}, currentMinContinuousSkipRecordIndex => {currentMinContinuousSkipRecordIndex}");
                    minContinuousSkipRecordIndex_ = currentMinContinuousSkipRecordIndex;

                    skipRecordIndexSet_.UnionWith(curRoundSkipRecordIndexSet);
                    logger_.Trace($"{AccountId}: update skipRecordIndexSet_ result => {skipRecordIndexSet_.Count}");

                    if (!abortReading) {
                        UpdateReadStatus(currentReadRecordCount, 0);
                    } else {
                        RecoverFileInfo();
                    }
                } else {
                    logger_.Warn($"{DataFileReader.funcTracePrefix_}|{nameof(DoRead)}|{AccountId}: read failed, recover file info");
                    RecoverFileInfo();
                    elementsGroup = null;
                }

                dbfFile_.Close();

                return elementsGroup;
            }

            /// <summary>
            /// This hides the base constant, so unqualified uses in this class log DbfFileReader,
            /// while DataFileReader.funcTracePrefix_ logs the base name.
            /// </summary>
            private new const string funcTracePrefix_ = nameof(DbfFileReader);

            /// <summary>
            /// One DbfFile, decoding text as GBK, is reused by every read of this reader.
            /// </summary>
            private readonly DbfFile dbfFile_ = new DbfFile(Encoding.GetEncoding("gbk"));

            /// <summary>
            /// -1 means no leading run of skipped records is known, so a full read starts at record
            /// 0.
            /// </summary>
            private int minContinuousSkipRecordIndex_ = -1;
            private HashSet<int> skipRecordIndexSet_ = new HashSet<int>();

            private Dictionary<string, List<int>> marketIdRecordIndexMap_ = new Dictionary<string, List<int>>();
            private Dictionary<int, List<int>> localIdRecordIndexMap_ = new Dictionary<int, List<int>>();
        }

        /// <summary>
        /// local_id and error_msg default to column 0; account_no, market_id and time default to -1
        /// and are off until set.
        /// </summary>
        protected class InsertOrderResultIndexSet {
            public int account_no = -1;
            public int error_msg;
            public int local_id;
            public int market_id = -1;
            public int min_elements_length;
            public int min_elements_size = -1;
            public bool need_custom_process;
            public int time = -1;
            public bool use_last_field_as_result;
        }

        /// <summary>
        /// category2 defaults to 0, so column 0 is appended to the side key unless it is set to -1.
        /// excluded_order is null until assigned.
        /// </summary>
        protected class OrderIndexSet {
            public int account_no = -1;
            public int category1;
            public int category2;
            public int error_msg = -1;
            public int exchange_id;
            public List<int> excluded_order;
            public int instrument_name = -1;
            public int local_id = -1;
            public int market_id;
            public int min_elements_size = -1;
            public int order_price;
            public int order_volume;
            public int status;
            public int time;
            public bool trade_price_as_trade_amount;
            public int traded_price;
            public int traded_volume;
            public int trading_id;
            public bool need_custom_process;
        }

        /// <summary>
        /// init_volume and instrument_name are optional; total_volume, available_volume,
        /// exchange_id and trading_id are always read.
        /// </summary>
        protected class PositionIndexSet {
            public int account_no = -1;
            public int available_volume;
            public int exchange_id;
            public int init_volume = -1;
            public int instrument_name = -1;
            public int min_elements_size = -1;
            public bool need_custom_process;
            public int total_volume;
            public int trading_id;
        }

        protected const string funcTracePrefix_ = nameof(SyncBrokerApiAdapter);

        protected char delimiter_ = ',';
        /// <summary>
        /// The index sets are created with their defaults; their positions must be assigned before
        /// the Parse methods run.
        /// </summary>
        protected AccountIndexSet accountIndexSet = new AccountIndexSet();
        protected ShareholderIndexSet shareholderIndexSet = new ShareholderIndexSet();
        protected InsertOrderResultIndexSet insertOrderResultIndexSet_ = new InsertOrderResultIndexSet();
        protected OrderIndexSet orderIndexSet_ = new OrderIndexSet();
        protected PositionIndexSet positionIndexSet = new PositionIndexSet();

        protected string accountId_;
        protected string accountNo_;
        protected BrokerApiType apiType_;
        protected string brokerName_;
        protected AccountConfig config_;
        protected string rootPath_;

        protected JObject accountDetailInfo_;
        protected JObject apiConfigDetailInfo_;
        protected JObject frontConfigDetailInfo_;

        protected Logger logger_;

        /// <summary>
        /// All four dictionaries stay null until assigned, and the Convert methods then return
        /// their unknown values, or Sz for exchanges.
        /// </summary>
        protected Dictionary<string, ClientAccountType> NativeStringToAccountTypeDict;
        protected Dictionary<string, ExchangeType> NativeStringToExchangeTypeDict;
        protected Dictionary<string, OrderSideType> NativeStringToOrderSideTypeDict;
        protected Dictionary<string, OrderStatusType> NativeStringToOrderStatusTypeDict;

        /// <summary>
        /// These stay null until RegisterSettledOrderInfoSource is called.
        /// </summary>
        protected HashSet<int> settledLocalIdSet_;
        protected HashSet<string> settledMarketIdSet_;
    }
}

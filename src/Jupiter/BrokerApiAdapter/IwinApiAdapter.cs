/*
 * Connects the shared synchronous broker-adapter interface to the native IwinCLR.IwinTdAdapter
 * wrapper. Init reads timeouts, credentials and the front address from JSON config, subscribes the
 * private callbacks, then blocks in Login until the connect, authenticate and login callbacks set
 * isLogin_. For account and position queries, the request method clears a finished flag, calls the
 * native request and polls until the matching callback sets the flag on its last packet or on
 * error, or until req_time_out passes. Order updates and insert errors arrive asynchronously into
 * a concurrent map and queue, which RequestOrders and RequestInsertOrderResults drain. Insert and
 * cancel calls only send, so success means the request went out without an exception.
 */
namespace Jupiter.BrokerApiAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.IO;
    using Jupiter.TradeApiProtocol;
    using Newtonsoft.Json;
    using Jupiter.BaseLib;
    using System.Linq;
    using System.Collections.Concurrent;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using NLog;

    public class IwinApiAdapter : SyncBrokerApiAdapter
    {
        IwinCLR.IwinTdAdapter IwinTdAdapter_;
        IwinCLR.IwinConfigField IwinConfigField_;

        //Functional variables
        private int reqTimeout_;
        /// <summary>
        /// Shared by RequestTradingAccountData and RequestPositions, so their spacing of
        /// req_qry_interval applies across both kinds of query, not per kind.
        /// </summary>
        private DateTime lastReqQryTime_;
        /// <summary>
        /// Set by OnRtnOrder on every order push; Login uses it to wait until the initial burst of
        /// order pushes has gone quiet.
        /// </summary>
        private DateTime lastOnRtnOrderTime_;
        private int reqQryInterval_;
        private int initOrderRtnTimeout_;
        private bool isOrderRtnFinished_;
        /// <summary>
        /// Set for the length of one query; a second query that starts meanwhile returns null at
        /// once instead of sharing the finished flags and buffers.
        /// </summary>
        private bool isInRequesting_;
        private bool isLogin_;

        /// <summary>
        /// Set by OnRspTradingAccount only when a packet carried data, so a query that ended on an
        /// error or a timeout returns no account.
        /// </summary>
        private bool isValidRspTradingAccount_;
        private bool isRspTradingDataInfoFinished_;
        private bool isRspPositionInfoFinished_;

        /// <summary>
        /// Filled by OnRspTradingAccount and swapped for a fresh object when
        /// RequestTradingAccountData takes the result.
        /// </summary>
        private TradingAccountData rspTradingAccount_ = new TradingAccountData();
        private List<PositionData> rspPositionDataList_ = new List<PositionData>();
        /// <summary>
        /// Keyed by MarketId (FrontId.SessionId.OrderRef) and written from callbacks while
        /// RequestOrders removes from it, which is why a concurrent dictionary is used.
        /// </summary>
        private ConcurrentDictionary<string, OrderData> rtnOrderDataMap_ = new ConcurrentDictionary<string, OrderData>();
        /// <summary>
        /// Written by the two insert-error callbacks and drained by RequestInsertOrderResults.
        /// </summary>
        private ConcurrentQueue<InsertOrderResult> rtnInsertResultList_ = new ConcurrentQueue<InsertOrderResult>();

        public IwinApiAdapter()
        {
            apiType_ = BrokerApiType.IWIN;

        }

        #region BrokerCallerApi override functions
        public override void Init(AccountConfig accountConfig)
        {
            // Runs before the reads below, which use apiConfigDetailInfo_, frontConfigDetailInfo_,
            // accountDetailInfo_ and accountNo_ that this class does not set.
            base.Init(accountConfig);

            // Each key must be present and numeric: SelectToken returns null for a missing key, so
            // ToString throws and Init fails, as int.Parse does on a non-number.
            reqTimeout_ = int.Parse(apiConfigDetailInfo_.SelectToken("req_time_out").ToString());
            reqQryInterval_ = int.Parse(apiConfigDetailInfo_.SelectToken("req_qry_interval").ToString());
            initOrderRtnTimeout_ = int.Parse(apiConfigDetailInfo_.SelectToken("init_order_rtn_time_out").ToString());

            // MinValue makes the first interval check in RequestPositions and
            // RequestTradingAccountData pass at once, and it lets Login skip the order wait when
            // no order push arrived.
            lastOnRtnOrderTime_ = DateTime.MinValue;
            lastReqQryTime_ = DateTime.MinValue;

            isOrderRtnFinished_ = false;

            //Iwin需要的参数初始化
            IwinConfigField_ = new IwinCLR.IwinConfigField();
            IwinConfigField_.DataRootPath = ParseDataPath(apiConfigDetailInfo_, "data_path");
            //以下配置来自前置配置
            IwinConfigField_.Host = frontConfigDetailInfo_.SelectToken("td").SelectToken("dianxin").ToArray()[0].ToString();

            //以下为账户信息
            IwinConfigField_.AccountNo = accountNo_;
            IwinConfigField_.BrokerId = accountDetailInfo_.SelectToken("broker_id").ToString();
            IwinConfigField_.Password = accountDetailInfo_.SelectToken("password").ToString();
            IwinConfigField_.AuthCode = accountDetailInfo_.SelectToken("auth_code").ToString();
            IwinConfigField_.UserProductInfo = accountDetailInfo_.SelectToken("user_product_info").ToString();
            IwinConfigField_.AppId = accountDetailInfo_.SelectToken("app_id").ToString();

            // Serializes a copy for the log and removes Password and AuthCode from it, so the
            // credentials are not written to the log.
            var loggedConfig = JObject.FromObject(IwinConfigField_);
            loggedConfig.Remove("Password");
            loggedConfig.Remove("AuthCode");
            logger_.Info("IwinApiAdapter|Init|" + accountId_ + ": IwinConfigField_ => "
                + loggedConfig.ToString(Formatting.Indented));

            //以下参数不再配置中维护
            var now = DateTime.Now;
            // Adds a per-start folder named from the trader id and the time. For example, trader
            // id T1 started at 09:30:05 uses <data_path>/T1093005. The log above shows only the
            // configured root.
            IwinConfigField_.DataRootPath = Path.Combine(IwinConfigField_.DataRootPath, string.Format("{0}{1:HHmmss}", ConfigCenter.Instance.PreferenceConfigSection.TraderId, now));
            // CreateDirectory does not fail if the folder already exists, so two starts in the
            // same second share one folder.
            Directory.CreateDirectory(IwinConfigField_.DataRootPath);

            // The three lookup tables below translate the native strings that the callbacks
            // receive; each is used through the ConvertNativeStringTo... calls in OnRspPosition
            // and ConvertIwinOrderToOrderData.
            NativeStringToExchangeTypeDict = new Dictionary<string, ExchangeType>()
            {
                { "SSE", ExchangeType.Sh },
                { "SZSE", ExchangeType.Sz },
            };

            // Several native codes fold into the same status, so the original native code cannot
            // be recovered from OrderStatus.
            NativeStringToOrderStatusTypeDict = new Dictionary<string, OrderStatusType>()
            {
                {    "a"  ,    OrderStatusType.Pending     },
                {    "b"  ,    OrderStatusType.Pending     },
                {    "c"  ,    OrderStatusType.Pending     },
                {    "3"  ,    OrderStatusType.Pending     },
                {    "1"  ,    OrderStatusType.PartiallyFilled },
                {    "0"  ,    OrderStatusType.OsCompleted      },
                {    "2"  ,    OrderStatusType.OsCanceled    },
                {    "4"  ,    OrderStatusType.OsCanceled    },
                {    "5"  ,    OrderStatusType.OsCanceled    },
            };

            // The reverse of ConvertOrderSideTypeToNativeString, so a side sent as "0" or "1"
            // comes back as the same OrderSideType.
            NativeStringToOrderSideTypeDict = new Dictionary<string, OrderSideType>()
            {
                { "0", OrderSideType.Buy },
                { "1", OrderSideType.Sell },
            };

            IwinTdAdapter_ = new IwinCLR.IwinTdAdapter();

            // Every handler is subscribed before Init and ConnectFront, so no response from the
            // login chain or any early order push is missed.
            IwinTdAdapter_.OnRspFrontConnectEvent += new IwinCLR.OnRspFrontConnect(this.OnRspFrontConnect);
            IwinTdAdapter_.OnRspPositionEvent += new IwinCLR.OnRspPosition(this.OnRspPosition);
            IwinTdAdapter_.OnRspTradingAccountEvent += new IwinCLR.OnRspTradingAccount(this.OnRspTradingAccount);
            IwinTdAdapter_.OnRspUserLoginEvent += new IwinCLR.OnRspUserLogin(this.OnRspUserLogin);
            IwinTdAdapter_.OnRspAuthenticateEvent += new IwinCLR.OnRspAuthenticate(this.OnRspAuthenticate);
            IwinTdAdapter_.OnRspErrorEvent += new IwinCLR.OnRspError(this.OnRspError);
            IwinTdAdapter_.OnRspFrontDisconnectEvent += new IwinCLR.OnRspFrontDisconnect(this.OnFrontDisconnected);
            
            IwinTdAdapter_.OnRtnOrderEvent += new IwinCLR.OnRtnOrder(this.OnRtnOrder);
            IwinTdAdapter_.OnRspInsertOrderActionEvent += new IwinCLR.OnRspInsertOrderAction(this.OnRspInsertOrderAction);
            IwinTdAdapter_.OnRtnErrorInsertOrderActionEvent += new IwinCLR.OnRtnErrorInsertOrderAction(this.OnRtnErrorInsertOrderAction);
            IwinTdAdapter_.OnRspCancelOrderActionEvent += new IwinCLR.OnRspCancelOrderAction(this.OnRspCancelOrderAction);
            IwinTdAdapter_.OnRtnErrorCancelOrderActionEvent += new IwinCLR.OnRtnErrorCancelOrderAction(this.OnRtnErrorCancelOrderAction);

            // The native adapter gets its configuration here, and Login then starts the
            // connection; Init returns only after login succeeds and the initial order pushes
            // settle.
            IwinTdAdapter_.Init(IwinConfigField_);

            Login();
        }

        private void Login()
        {

            DateTime sinceTime = DateTime.Now;
            // Starts the callback chain: OnRspFrontConnect sends either ReqAuthenticate or
            // ReqLogin, OnRspAuthenticate then sends ReqLogin, and OnRspUserLogin sets isLogin_.
            IwinTdAdapter_.ConnectFront();
           
            // A failure anywhere in the chain only logs and leaves isLogin_ false, so this loop
            // ends either by success or by the exception after reqTimeout_ ms. With a debugger
            // attached it never times out.
            while (isLogin_ == false)
            {
                Thread.Sleep(100);

                if (CheckIsTimeout(sinceTime, reqTimeout_))
                {
                    string errorMsg = "IwinApiAdapter|Login|" + accountId_ + ": 登录超时";
                    logger_.Error(errorMsg);
                    throw new Exception(errorMsg);
                }
            }

            // Waits until no order push has arrived for initOrderRtnTimeout_ ms, so the existing
            // orders are in rtnOrderDataMap_ before Init returns. Example: with 2000 ms and the
            // last push at 10:00:00.5, the loop runs until about 10:00:02.5. There is no other
            // cap, so steady pushes keep it waiting.
            if (!isOrderRtnFinished_)
            {
                var now = DateTime.Now;
                while ((now - lastOnRtnOrderTime_).TotalMilliseconds < initOrderRtnTimeout_)
                {
                    Thread.Sleep(100);
                    now = DateTime.Now;
                }

                isOrderRtnFinished_ = true;
            }
        }

        public override void Release()
        {
            // The null check and the reset to null below let Release be called more than once
            // without releasing the native adapter twice.
            if (null != IwinTdAdapter_)
            {
                IwinTdAdapter_.Release();
                IwinTdAdapter_ = null;
            }

            base.Release();
        }

        public override TradingAccountData RequestTradingAccountData()
        {
            // null means no data: the session is not logged in, another query is running, or the
            // interval below has not passed.
            if (!isLogin_ || isInRequesting_ == true)
            {
                return null;
            }

            TradingAccountData result = null;

            var now = DateTime.Now;

            // Unlike RequestPositions, which waits out the interval, this returns null if it is
            // called too soon. Example: with a 1000 ms interval and the last query 800 ms ago, no
            // request is sent.
            if ((now - lastReqQryTime_).TotalMilliseconds > reqQryInterval_)
            {
                isInRequesting_ = true;
                isRspTradingDataInfoFinished_ = false;

                IwinTdAdapter_.ReqAccountInfo();

                // Sleep(0) only yields, so this polls tightly; the timeout is measured from the
                // time captured before the request.
                while (!isRspTradingDataInfoFinished_)
                {
                    Thread.Sleep(0);

                    if (CheckIsTimeout(now, reqTimeout_))
                    {
                        logger_.Error("IwinApiAdapter|RequestTradingAccountData|" + accountId_ + ": 操作超时");
                        break;
                    }
                }

                // Takes the filled object and swaps in a new one, so the caller's result is not
                // overwritten by the next query's callbacks. An error or a timeout leaves the flag
                // false and the result null.
                if (rspTradingAccount_ != null && isValidRspTradingAccount_)
                {
                    result = rspTradingAccount_;
                    rspTradingAccount_ = new TradingAccountData();
                    isValidRspTradingAccount_ = false;
                }

                isInRequesting_ = false;

                // Stamped after the response, so the next query's interval counts from when this
                // one finished.
                lastReqQryTime_ = DateTime.Now;
            }

            return result;
        }

        public override List<InsertOrderResult> RequestInsertOrderResults(HashSet<int> targetLocalOrderIdSet = null)
        {
            // Hands out each queued entry once. Entries come only from OnRspInsertOrderAction and
            // OnRtnErrorInsertOrderAction, so successful sends do not show up here.
            List<InsertOrderResult> results = new List<InsertOrderResult>();
            while (true)
            {
                InsertOrderResult result = null;
                if (!rtnInsertResultList_.TryDequeue(out result))
                {
                    break;
                }

                results.Add(result);
            }

            return results;
        }

        public override List<PositionData> RequestPositions(HashSet<string> targetInstrumentIds = null)
        {
            if (!isLogin_ || isInRequesting_ == true)
            {
                return null;
            }

            var now = DateTime.Now;
            // Waits out req_qry_interval instead of returning null. Because now is read before
            // each 100 ms sleep, the wait can run up to one sleep past the interval.
            while ((now - lastReqQryTime_).TotalMilliseconds < reqQryInterval_)
            {
                now = DateTime.Now;
                Thread.Sleep(100);
            }

            isInRequesting_ = true;
            isRspPositionInfoFinished_ = false;

            // Stays null when no position packet arrived, including when the account holds
            // nothing; after filtering it can also be an empty list.
            List<PositionData> rtnList = null;

            now = DateTime.Now;
            IwinTdAdapter_.ReqPositions();
            
            // Ends when OnRspPosition sees the last packet or an error, or after req_time_out as
            // in RequestTradingAccountData.
            while (!isRspPositionInfoFinished_)
            {
                Thread.Sleep(100);

                if (CheckIsTimeout(now, reqTimeout_))
                {
                    logger_.Error("IwinApiAdapter|RequestPositions|" + accountId_ + ": 操作超时");
                    break;
                }
            }

            //提取出持仓
            if (!Utils.CheckEmpty(rspPositionDataList_))
            {
                // Swaps in a new list so that later OnRspPosition calls never append to the list
                // handed to the caller.
                rtnList = rspPositionDataList_;
                rspPositionDataList_ = new List<PositionData>();

                // A null or empty set means no filtering; otherwise only positions whose
                // InstrumentId is in the set are kept.
                if (!Utils.CheckEmpty(targetInstrumentIds))
                {
                    rtnList = rtnList.Where((i) =>
                    {
                        return targetInstrumentIds.Contains(i.InstrumentId);
                    }).ToList();
                }
            }

            isInRequesting_ = false;
            lastReqQryTime_ = DateTime.Now;

            return rtnList;
        }

        public override List<OrderData> RequestOrders(HashSet<string> targetInstrumentIds = null, HashSet<string> excludedMarketIdSet = null)
        {
            // Takes each order out of the map, so each order update is handed out once and later
            // calls see only updates that arrived since. An update that OnRtnOrder adds meanwhile
            // stays in the map for the next call.
            var rtnOrderList = new List<OrderData>();
            foreach (var marketId in rtnOrderDataMap_.Keys)
            {
                OrderData orderData = null;
                if (rtnOrderDataMap_.TryRemove(marketId, out orderData))
                {
                    rtnOrderList.Add(orderData);
                }
            }

            // Filtering happens after the orders are removed from the map, so updates for
            // instruments outside the set are dropped, not kept for a later call.
            if (!Utils.CheckEmpty(targetInstrumentIds))
            {
                rtnOrderList = rtnOrderList.Where((i) =>
                {
                    return targetInstrumentIds.Contains(i.InstrumentId);
                }).ToList();
            }

            return rtnOrderList;
        }

        protected override string ConvertTradingIdToInstrumentId(string nativeTradingId, ExchangeType exchangeId)
        {
            string rtn = "";
            if (!string.IsNullOrEmpty(nativeTradingId))
            {
                // Keeps the first six characters, dropping the ".exchange" suffix that native ids
                // carry in the form built by ConvertInputFieldToNativeField; for example,
                // "600000.SSE" becomes "600000". An id shorter than six characters throws
                // ArgumentOutOfRangeException, and a null or empty id passes "" to the base.
                rtn = nativeTradingId.Substring(0,6);
            }

            return base.ConvertTradingIdToInstrumentId(rtn, exchangeId);
        }

        private IwinCLR.IwinInsertOrderField ConvertInputFieldToNativeField(InsertOrderField insertField)
        {
            var rtnField = new IwinCLR.IwinInsertOrderField();
            // An exchange other than Sh or Sz converts to "", which yields an instrument id ending
            // in a bare dot.
            rtnField.ExchangeId = ConvertExchangeTypeToNativeString(insertField.ExchangeId);

            string tradingId = ConvertInstrumentIdToTradingId(insertField.InstrumentId);
            rtnField.InstrumentID = tradingId + "." + rtnField.ExchangeId;

            // Sends the character code of the side string, so "0" becomes 48 and "1" becomes 49. A
            // side other than Buy or Sell gives "", and indexing it throws; InsertOrder catches
            // that and returns false.
            rtnField.Direction = Convert.ToSByte(ConvertOrderSideTypeToNativeString(insertField.OrderSide)[0]);

            // The local id becomes OrderRef, which ConvertIwinOrderToOrderData parses back into
            // LocalId and uses as the last part of MarketId.
            rtnField.OrderRef = insertField.LocalId.ToString();
            rtnField.VolumeTotalOriginal = insertField.Volume;
            rtnField.LimitPrice = insertField.Price;

            return rtnField;
        }

        public override bool InsertOrder(InsertOrderField field, out InsertOrderResult insertResult)
        {
            insertResult = null;

            if (null == field)
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            try
            {
                // The result is built before sending, so if the send throws, the out value already
                // holds it while the method returns false.
                insertResult = InsertOrderResult.FromInsertOrderField(field);

                // Rounds the caller's own field before sending, for example 10.236 with precision
                // 2 becomes 10.24, so the logged field on failure shows the rounded price.
                field.Price = Math.Round(field.Price, field.ValidPrecision);
                IwinTdAdapter_.InsertOrder(ConvertInputFieldToNativeField(field));

                // Success here means only that the request was sent. A broker rejection arrives
                // later through RequestInsertOrderResults or as an order whose status is Rejected.
                insertResult.SetErrorInfo(TransactionErrorCode.Success);

                return true;
            }
            catch (Exception ex)
            {
                logger_.Error(ex, "IwinApiAdapter|InsertOrder|" + accountId_ + ": field => "
                   + JsonConvert.SerializeObject(field, Formatting.Indented));
            }

            return false;
        }

        public override bool BatchInsertOrders(List<InsertOrderField> fieldList, out List<InsertOrderResult> insertResults)
        {
            insertResults = null;

            // Returns false only for an empty list or no login. Otherwise it returns true even if
            // some orders fail; those are simply left out of insertResults, so callers compare
            // counts.
            if (Utils.CheckEmpty(fieldList))
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            insertResults = new List<InsertOrderResult>();

            foreach (var insertField in fieldList)
            {
                InsertOrderResult result = null;
                if (InsertOrder(insertField, out result))
                {
                    insertResults.Add(result);
                }
            }

            return true;
        }

        private IwinCLR.IwinCancelOrderField ConvertCancelFieldToNativeField(CancelOrderField cancelField)
        {
            var rtnField = new IwinCLR.IwinCancelOrderField();

            string exchange = ConvertExchangeTypeToNativeString(cancelField.ExchangeId);
            string tradingId = ConvertInstrumentIdToTradingId(cancelField.InstrumentId);
            rtnField.InstrumentID = tradingId + "." + exchange;

            // Expects the FrontId.SessionId.OrderRef form that ConvertIwinOrderToOrderData builds;
            // for example, "1.12345.17" gives FrontId 1, SessionId 12345 and OrderRef "17". Fewer
            // than three parts leaves these fields at their defaults, and non-numeric leading
            // parts throw, which CancelOrder catches.
            string[] splits = cancelField.TargetMarketId.Split('.');
            if (splits.Length >= 3)
            {
                rtnField.FrontId = int.Parse(splits[0]);
                rtnField.SessionId = int.Parse(splits[1]);
                rtnField.OrderRef = splits[2];
            }
            return rtnField;
        }

        public override bool CancelOrder(CancelOrderField field, out CancelOrderResult cancelResult)
        {
            cancelResult = null;

            if (null == field)
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            try
            {
                cancelResult = new CancelOrderResult();
                cancelResult.InitFromField(field);

                IwinTdAdapter_.CancelOrder(ConvertCancelFieldToNativeField(field));
                // As with InsertOrder, Success only means the request was sent; a refused cancel
                // is logged by the two cancel callbacks and not reported back to the caller.
                cancelResult.SetErrorInfo(TransactionErrorCode.Success);

                return true;
            }
            catch (Exception ex)
            {
                logger_.Error(ex, "IwinApiAdapter|CancelOrder|" + accountId_ + ": field => "
                 + JsonConvert.SerializeObject(field, Formatting.Indented));
            }

            return false;
        }

        public override bool BatchCancelOrders(List<CancelOrderField> fieldList, out List<CancelOrderResult> cancelResults)
        {
            cancelResults = null;

            // As in BatchInsertOrders, true is returned even when some cancels fail; those are
            // left out of cancelResults.
            if (Utils.CheckEmpty(fieldList))
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            cancelResults = new List<CancelOrderResult>();
            foreach (var cancelField in fieldList)
            {
                CancelOrderResult result = null;
                if (CancelOrder(cancelField, out result))
                {
                    cancelResults.Add(result);
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Any side other than Buy or Sell maps to "", which ConvertInputFieldToNativeField cannot
        /// index.
        /// </summary>
        private static string ConvertOrderSideTypeToNativeString(OrderSideType d)
        {

            string strVarKey = "";
            if (d == OrderSideType.Buy)
            {
                strVarKey = "0";
            }
            else if (d == OrderSideType.Sell)
            {
                strVarKey = "1";
            }
            return strVarKey;
        }

        /// <summary>
        /// The reverse of NativeStringToExchangeTypeDict; any other exchange maps to "".
        /// </summary>
        private static string ConvertExchangeTypeToNativeString(ExchangeType d)
        {

            string strVarKey = "";
            if (d == ExchangeType.Sz)
            {
                strVarKey = "SZSE";
            }
            else if (d == ExchangeType.Sh)
            {
                strVarKey = "SSE";
            }
            return strVarKey;
        }

        private void OnRspFrontConnect(IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // The first step of the login chain: the native adapter's IsNeedAuthentication decides
            // whether authentication comes before login. On error, Login keeps waiting until it
            // times out.
            if (pRspInfo.ErrorId == 0)
            {
                if (IwinTdAdapter_.IsNeedAuthentication())
                {
                    IwinTdAdapter_.ReqAuthenticate();
                }
                else
                {
                    IwinTdAdapter_.ReqLogin();
                }
            }
            else
            {
                isLogin_ = false;
                logger_.Error(string.Format("{0}|{1}|{2}: connect front error => {3}:{4}", "IwinApiAdapter", "OnRspFrontConnect", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        private void OnFrontDisconnected(IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // Only logs; isLogin_ is left as it is.
            logger_.Error(string.Format("{0}|{1}|{2}: error => {3}:{4}", "IwinApiAdapter", "OnRspError", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
        }

        private void OnRspError(IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // A zero ErrorId is logged at Info level, so this callback also carries non-error
            // notices.
            if (pRspInfo.ErrorId == 0)
            {
                logger_.Info(string.Format("{0}|{1}|{2}: ok => {3}:{4}", "IwinApiAdapter", "OnRspError", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
            else
            {
                logger_.Error(string.Format("{0}|{1}|{2}: error => {3}:{4}", "IwinApiAdapter", "OnRspError", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        private void OnRspAuthenticate(IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // Successful authentication goes on to login. On failure the chain stops and Login
            // later times out.
            if (pRspInfo.ErrorId == 0)
            {
                IwinTdAdapter_.ReqLogin();
            }
            else
            {
                isLogin_ = false;
                logger_.Error(string.Format("{0}|{1}|{2}: authenticate error => {3}:{4}", "IwinApiAdapter", "OnRspAuthenticate", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        private void OnRspUserLogin(IwinCLR.IwinRspUserLoginField pField, IwinCLR.IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast)
        {
            // Only a zero error with a login field sets isLogin_; bIsLast is not checked, so the
            // first such packet completes Login.
            if (pRspInfo.ErrorId == 0)
            {
                if (pField != null)
                {
                    isLogin_ = true;
                }
            }
            else
            {
                isLogin_ = false;
                logger_.Error(string.Format("{0}|{1}|{2}: login error => {3}:{4}", "IwinApiAdapter", "OnRspUserLogin", accountId_, pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        private void OnRspTradingAccount(IwinCLR.IwinRspTradingAccountField pField, IwinCLR.IwinRspErrorInfoField pRspInfo, int nRequestID, bool isLast)
        {
            if (pRspInfo.ErrorId == 0)
            {
                // Each packet overwrites the same two fields, so if several packets carry data,
                // the last one wins.
                if (pField != null)
                {
                    
                    rspTradingAccount_.AvailableCash = pField.Available;
                    rspTradingAccount_.FrozenCash = pField.FrozenCash;
                    isValidRspTradingAccount_ = true;
                }
                // Only the last packet releases the polling loop in RequestTradingAccountData.
                isRspTradingDataInfoFinished_ = isLast;

            }
            else
            {
                logger_.Error("IwinApiAdapter|OnRspTradingAccount|" + accountId_ + ": " + string.Format("查询资金账户失败 => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
                // An error also ends the wait; unless an earlier packet set the valid flag, the
                // query then returns null.
                isRspTradingDataInfoFinished_ = true;
            }
        }

        private void OnRspPosition(IwinCLR.IwinRspPositionField pField, IwinCLR.IwinRspErrorInfoField pRspInfo, int nRequestID, bool isLast)
        {
            if (pRspInfo.ErrorId == 0)
            {
                if (pField != null)
                {
                    // Appends one entry per packet into the buffer that RequestPositions swaps
                    // out; packets that arrive after a timed-out query land in the next query's
                    // buffer.
                    var exchangeType = ConvertNativeStringToExchangeType(pField.ExchangeId);

                    var positionData = new PositionData()
                    {
                        ExchangeId = exchangeType,
                        InstrumentId = ConvertTradingIdToInstrumentId(pField.InstrumentID, exchangeType),
                        InitVolume = pField.PrePosition,
                        InitVolumeCalculated = true,
                    };

                    rspPositionDataList_.Add(positionData);
                }
                // Only the last packet ends the wait in RequestPositions; an error packet below
                // also ends it.
                isRspPositionInfoFinished_ = isLast;
            }
            else
            {
                logger_.Error("IwinApiAdapter|OnRspPosition|" + accountId_ + ": " + string.Format("查询持仓失败 => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
                isRspPositionInfoFinished_ = true;
            }
        }

        private OrderData ConvertIwinOrderToOrderData(IwinCLR.IwinRspOrderField data)
        {
            var exchangeType = ConvertNativeStringToExchangeType(data.ExchangeId);
            var orderData = new OrderData()
            {
                ExchangeId = exchangeType,
                OrderVolume = data.VolumeTotalOriginal,
                OrderPrice = data.LimitPrice,
                TradedVolume = data.VolumeTraded,
                TradedPrice = data.TradedPrice,
                Side = ConvertNativeStringToOrderSideType(new string((char)data.Direction, 1)),
                InstrumentId = ConvertTradingIdToInstrumentId(data.InstrumentID, exchangeType),
                LocalId = int.Parse(data.OrderRef),
                OrderStatus = ConvertNativeStringToOrderStatusType(new string((char)data.OrderStatus, 1)),
                Time = NormalizeTimeString(data.InsertTime),
            };
            // This key identifies the order in rtnOrderDataMap_ and is the TargetMarketId form
            // that ConvertCancelFieldToNativeField splits.
            orderData.MarketId = string.Format("{0}.{1}.{2}", data.FrontId, data.SessionId, data.OrderRef);
            // Submit status '4' (52) marks an insert rejected by the broker, so it overrides
            // whatever status the order status map gave. A refused cancel or modify ('5', '6')
            // leaves the order as it was. The broker's StatusMsg is carried as the error text.
            if (data.OrderSubmitStatus == 52)
            {
                orderData.OrderStatus = OrderStatusType.Rejected;
                orderData.ErrorInfo = new TransactionErrorInfo() { ErrorCode = TransactionErrorCode.RejectedByBroker, ErrorMsg = data.StatusMsg };
            }
            return orderData;
        }

        private void OnRtnOrder(IwinCLR.IwinRspOrderField pField)
        {
            // Stamped before the conversion, so even a push that fails to convert counts as
            // activity for Login's quiet-period wait.
            lastOnRtnOrderTime_ = DateTime.Now;

            var orderData = ConvertIwinOrderToOrderData(pField);
            // Keeps only the newest update per MarketId until RequestOrders drains the map.
            // Example: two updates for "1.12345.17" between drains return only the second.
            rtnOrderDataMap_.AddOrUpdate(orderData.MarketId, orderData, (string s, OrderData data) =>
            {
                return orderData;
            });
        }

        private InsertOrderResult ConvertIwinInsertFieldToInsertResult(IwinCLR.IwinInsertOrderField pField, IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // The "OnRspOrder." prefix gives these results a MarketId that is distinct from the
            // FrontId.SessionId.OrderRef ids of order pushes.
            var rspData = new InsertOrderResult()
            {
                LocalId = int.Parse(pField.OrderRef),
                MarketId = "OnRspOrder." + pField.OrderRef,
            };

            // A null or zero error leaves the result without error info.
            if (pRspInfo != null && pRspInfo.ErrorId != 0)
            {
                rspData.SetErrorInfo(TransactionErrorCode.RejectedByBroker, string.Format("{0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
            return rspData;
        }

        private void OnRspInsertOrderAction(IwinCLR.IwinInsertOrderField pField, IwinCLR.IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast)
        {
            // Accepted inserts are ignored here; only responses with a non-zero error are queued
            // for RequestInsertOrderResults.
            if (null == pRspInfo || pRspInfo.ErrorId == 0)
            {
                return;
            }

            if (null == pField)
            {
                return;
            }

            rtnInsertResultList_.Enqueue(ConvertIwinInsertFieldToInsertResult(pField, pRspInfo));
        }

        private void OnRtnErrorInsertOrderAction(IwinCLR.IwinInsertOrderField pField, IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            // Unlike OnRspInsertOrderAction, this queues a result whatever pRspInfo holds; with no
            // error set, the entry carries no error info.
            if (null == pField)
            {
                return;
            }

            rtnInsertResultList_.Enqueue(ConvertIwinInsertFieldToInsertResult(pField, pRspInfo));
        }

        private void OnRspCancelOrderAction(IwinCLR.IwinCancelOrderField pField, IwinCLR.IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast)
        {
            // Cancel outcomes are only logged; the effect of a cancel shows up in later order
            // pushes.
            if (null == pField)
            {
                return;
            }

            if (pRspInfo.ErrorId != 0)
            {
                logger_.Error("IwinApiAdapter|OnRspCancelOrderAction|" + accountId_ + ": "
                    + string.Format("cancel order failed => {0}:{1} ", pRspInfo.ErrorId, pRspInfo.ErrorMsg)
                    + "field => " + JsonConvert.SerializeObject(pField, Formatting.Indented));
            }
        }

        private void OnRtnErrorCancelOrderAction(IwinCLR.IwinCancelOrderField pField, IwinCLR.IwinRspErrorInfoField pRspInfo)
        {
            if (null == pField)
            {
                return;
            }

            if (pRspInfo.ErrorId != 0)
            {
                logger_.Error("IwinApiAdapter|OnRtnErrorCancelOrderAction|" + accountId_ + ": "
                    + string.Format("cancel order failed => {0}:{1} ", pRspInfo.ErrorId, pRspInfo.ErrorMsg)
                    + "field => " + JsonConvert.SerializeObject(pField, Formatting.Indented));
            }
        }

        private bool CheckIsTimeout(DateTime beginTime, int timeOut)
        {
            // With a debugger attached nothing ever times out, so pausing at a breakpoint does not
            // end Login or a query early, but those waits then have no limit.
            if (Debugger.IsAttached)
            {
                return false;
            }

            // Example: with beginTime 10:00:00 and a 3000 ms limit, this returns true only after
            // 10:00:03.
            return (DateTime.Now - beginTime).TotalMilliseconds > timeOut;
        }
    }
}

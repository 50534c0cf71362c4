/*
 * Adapts the ToraCLR trading API to the synchronous broker-adapter interface. Init reads timeouts
 * and account settings from JSON config, builds a ToraConfigField and attaches callbacks, then
 * blocks in Login until login succeeds, both shareholder ids arrive and the initial stream of
 * order returns goes quiet. Native callbacks pass results back through shared fields: the login
 * and finished flags, the account and position buffers, a map holding the latest order return per
 * market id, and a queue of insert results. Query methods send a request, poll those flags with
 * sleeps and a timeout, then hand the buffer to the caller and replace it with a fresh one. Order
 * and cancel calls return as soon as the native call returns, and their outcomes surface later
 * through RequestOrders and RequestInsertOrderResults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Jupiter.BaseLib;
using Jupiter.TradeApiProtocol;
using ToraCLR;
using System.IO;
using System.Threading;

namespace Jupiter.BrokerApiAdapter
{
    public class ToraApiAdapter : SyncBrokerApiAdapter
    {
        /// <summary>
        /// Native trading session. It is created in Init and released and set to null in Release,
        /// so every request method depends on Init having run first.
        /// </summary>
        private ToraTdAdapter toraTdAdapter_ = null;
        /// <summary>
        /// Connection and identity settings passed to the native Init; the copy written to the log
        /// has Password removed.
        /// </summary>
        private ToraConfigField toraConfigField_ = null;

        /// <summary>
        /// Timeout in milliseconds for login, the shareholder query, the account query and the
        /// position query, as checked by CheckIsTimeout.
        /// </summary>
        private int reqTimeout_;

        /// <summary>
        /// Time the last account or position query completed. Both query methods compare it with
        /// reqQryInterval_ to throttle requests.
        /// </summary>
        private DateTime lastReqQryTime_;
        /// <summary>
        /// Set on each order return. Login waits until no return has arrived for
        /// initOrderRtnTimeout_ ms.
        /// </summary>
        private DateTime lastOnRtnOrderTime_;

        /// <summary>
        /// Minimum gap in ms between the end of one query and the start of the next.
        /// </summary>
        private int reqQryInterval_;
        /// <summary>
        /// Quiet period in ms that Login waits for after the last order return.
        /// </summary>
        private int initOrderRtnTimeout_;

        /// <summary>
        /// Set only by Login after its quiet-period wait and reset in Init, so that wait runs once
        /// per Init.
        /// </summary>
        private bool isOrderRtnFinished_;

        /// <summary>
        /// Filled by OnRspShareholder. Login waits until both ids are non-empty, and outgoing
        /// orders take one of them according to exchange.
        /// </summary>
        private string shShareholderId_;
        private string szShareholderId_;

        /// <summary>
        /// While either query method is waiting for its callbacks, both query methods return null
        /// at once instead of sending a second request.
        /// </summary>
        private bool isInRequesting_;

        /// <summary>
        /// Set by OnRspUserLogin on success and cleared on connect or login errors. The query and
        /// order methods return early while it is false.
        /// </summary>
        private bool isLogin_;

        /// <summary>
        /// True only after a callback has written real values into rspTradingAccount_ since the
        /// last handover.
        /// </summary>
        private bool isValidRspTradingAccount_ = false;
        /// <summary>
        /// Cleared before each query and set by the callbacks when the last push arrives or an
        /// error is reported; the query methods poll these two flags.
        /// </summary>
        private bool isRspTradingDataInfoFinished_ = false;
        private bool isRspPositionInfoFinished_ = false;

        /// <summary>
        /// Written by OnRspTradingAccount and handed over whole by RequestTradingAccountData, which
        /// then replaces it.
        /// </summary>
        private TradingAccountData rspTradingAccount_ = new TradingAccountData();
        /// <summary>
        /// Appended to by OnRspPosition and handed over whole by RequestPositions, which then
        /// replaces it.
        /// </summary>
        private List<PositionData> rspPositionDataList_ = new List<PositionData>();
        /// <summary>
        /// Latest order return per market id; a newer return for the same id replaces the older
        /// one.
        /// </summary>
        private ConcurrentDictionary<string, OrderData> rtnOrderDataMap_ = new ConcurrentDictionary<string, OrderData>();
        /// <summary>
        /// Insert results produced by the two insert callbacks, waiting to be drained by
        /// RequestInsertOrderResults.
        /// </summary>
        private ConcurrentQueue<InsertOrderResult> rtnInsertResultList_ = new ConcurrentQueue<InsertOrderResult>();

        /// <summary>
        /// Only the API type is set here; all other state, including the native session, is
        /// prepared by Init.
        /// </summary>
        public ToraApiAdapter()
        {
            apiType_ = BrokerApiType.TORA;
        }

        /// <summary>
        /// Handlers are attached before the native Init, the mapping dictionaries are built before
        /// any callback converts data, and the final Login call blocks and throws if login or the
        /// shareholder query times out.
        /// </summary>
        public override void Init(AccountConfig accountConfig)
        {
            base.Init(accountConfig);

            // A missing key makes ToString fail on null, and a non-integer value makes int.Parse
            // throw; either way Init aborts.
            reqTimeout_ = int.Parse(apiConfigDetailInfo_.SelectToken("req_time_out").ToString());
            reqQryInterval_ = int.Parse(apiConfigDetailInfo_.SelectToken("req_qry_interval").ToString());
            initOrderRtnTimeout_ = int.Parse(apiConfigDetailInfo_.SelectToken("init_order_rtn_time_out").ToString());

            // MinValue makes the first interval check pass at once. Login's quiet-period wait also
            // ends immediately if no order return has arrived.
            lastOnRtnOrderTime_ = DateTime.MinValue;
            lastReqQryTime_ = DateTime.MinValue;
            isOrderRtnFinished_ = false;

            toraConfigField_ = new ToraConfigField();
            toraConfigField_.DataRootPath = ParseDataPath(apiConfigDetailInfo_, "data_path");
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(toraConfigField_.DataRootPath);
            toraConfigField_.Broadcast = false;

            // fens_front is optional; when it is absent, FensFront keeps its default value.
            var fensFrontField = frontConfigDetailInfo_.SelectToken("fens_front");
            if (fensFrontField != null)
            {
                toraConfigField_.FensFront = bool.Parse(fensFrontField.ToString());
            }
            // Only the first entry of the td.dianxin array is used as the host; an empty array
            // makes the [0] index throw.
            toraConfigField_.Host = frontConfigDetailInfo_.SelectToken("td").SelectToken("dianxin").ToArray()[0].ToString();
            
            toraConfigField_.UserID = accountNo_;
            toraConfigField_.DepartmentID = accountDetailInfo_.SelectToken("department_id").ToString();

            toraConfigField_.InnerIPAddress = accountDetailInfo_.SelectToken("inner_ip").ToString();
            toraConfigField_.MacAddress = accountDetailInfo_.SelectToken("mac").ToString();
            toraConfigField_.Mobile = accountDetailInfo_.SelectToken("mobile").ToString();
            toraConfigField_.OuterIPAddress = accountDetailInfo_.SelectToken("outer_ip").ToString();
            toraConfigField_.Password = accountDetailInfo_.SelectToken("password").ToString();
            toraConfigField_.TerminalInfo = accountDetailInfo_.SelectToken("terminal_info").ToString();
            toraConfigField_.UserProductInfo = accountDetailInfo_.SelectToken("user_product_info").ToString();

            // A serialised copy of the config is logged with Password removed, so the password
            // does not reach the log.
            var logConfigField = Newtonsoft.Json.Linq.JObject.FromObject(toraConfigField_);
            logConfigField.Remove("Password");
            logger_.Info("ToraApiAdapter|Init|" + accountId_ + ": " + "toraConfigField_ => " + logConfigField.ToString(Newtonsoft.Json.Formatting.Indented));

            // Both the numeric codes and the exchange name strings are accepted as keys.
            NativeStringToExchangeTypeDict = new Dictionary<string, ExchangeType>
            {
                { "1", ExchangeType.Sh },
                { "2", ExchangeType.Sz },

                { "上海", ExchangeType.Sh },
                { "深圳", ExchangeType.Sz },
            };
            // Several native codes collapse onto one type: '#', '0' and '1' all become OsUnknown,
            // and '5' and '6' both become OsCanceled.
            NativeStringToOrderStatusTypeDict = new Dictionary<string, OrderStatusType>
            {
                { "#", OrderStatusType.OsUnknown },
                { "0", OrderStatusType.OsUnknown },
                { "1", OrderStatusType.OsUnknown },
                { "2", OrderStatusType.Submitted },
                { "3", OrderStatusType.PartiallyFilled },
                { "4", OrderStatusType.OsCompleted },
                { "5", OrderStatusType.OsCanceled },
                { "6", OrderStatusType.OsCanceled },
                { "7", OrderStatusType.OsError }
            };
            // Inverse of ConvertOrderSideTypeToNativeString, so the side codes sent with orders
            // read back as the same sides in order returns.
            NativeStringToOrderSideTypeDict = new Dictionary<string, OrderSideType>
            {
                { "0", OrderSideType.Buy },
                { "1", OrderSideType.Sell },
                { "4", OrderSideType.CreateEtf },
                { "6", OrderSideType.RedeemEtf }
            };

            toraTdAdapter_ = new ToraTdAdapter();

            toraTdAdapter_.OnRspFrontConnectEvent += OnRspFrontConnect;
            toraTdAdapter_.OnRspCancelOrderActionEvent += OnRspCancelOrderAction;
            toraTdAdapter_.OnRspInsertOrderActionEvent += OnRspInsertOrderAction;
            toraTdAdapter_.OnRspPositionEvent += OnRspPosition;
            toraTdAdapter_.OnRspShareholderEvent += OnRspShareholder;
            toraTdAdapter_.OnRspTradingAccountEvent += OnRspTradingAccount;
            toraTdAdapter_.OnRspUserLoginEvent += OnRspUserLogin;
            toraTdAdapter_.OnRtnErrorCancelOrderActionEvent += OnRtnErrorCancelOrderAction;
            toraTdAdapter_.OnRtnErrorInsertOrderActionEvent += OnRtnErrorInsertOrderAction;
            toraTdAdapter_.OnRtnOrderEvent += OnRtnOrder;

            // ConnectFront is not called here; Login starts the connection.
            toraTdAdapter_.Init(toraConfigField_);

            Login();
        }

        /// <summary>
        /// The native session is released before the base class. After the first call the field is
        /// null, so a second call skips the native release.
        /// </summary>
        public override void Release()
        {
            if (toraTdAdapter_ != null)
            {
                toraTdAdapter_.Release();
                toraTdAdapter_ = null;
            }
            base.Release();
        }

        /// <summary>
        /// Runs three waits in sequence, each polling every 100 ms: connect and login, then the
        /// shareholder query, then a quiet period for order returns. The first two throw after
        /// reqTimeout_ ms. The third has no upper bound and ends only once returns stop for
        /// initOrderRtnTimeout_ ms. For example, with a 2000 ms quiet period and the last return at
        /// t = 5.0 s, it exits at about t = 7.0 s.
        /// </summary>
        private void Login()
        {
            DateTime startTime = DateTime.Now;
            // Login is chained through callbacks: OnRspFrontConnect sends ReqLogin on a successful
            // connect, and OnRspUserLogin then sets isLogin_.
            toraTdAdapter_.ConnectFront();
            while (!isLogin_)
            {
                Thread.Sleep(100);
                if (CheckIsTimeout(startTime, reqTimeout_))
                {
                    string errInfo = "ToraApiAdapter|Login|" + accountId_ + ": 登录超时";
                    logger_.Error(errInfo);
                    throw new Exception(errInfo);
                }
            }

            startTime = DateTime.Now;
            // Both ids must arrive, so an account that lacks either exchange's shareholder record
            // reaches the timeout and throws.
            toraTdAdapter_.ReqShareholder();
            while (string.IsNullOrEmpty(shShareholderId_) || string.IsNullOrEmpty(szShareholderId_))
            {
                Thread.Sleep(100);
                if (CheckIsTimeout(startTime, reqTimeout_))
                {
                    string errInfo = "ToraApiAdapter|Login|" + accountId_ + ": 查询股东账号超时";
                    logger_.Error(errInfo);
                    throw new Exception(errInfo);
                }
            }

            if (!isOrderRtnFinished_)
            {
                DateTime curTime = DateTime.Now;
                // Each new order return moves lastOnRtnOrderTime_ forward, which extends this
                // wait.
                while ((curTime - lastOnRtnOrderTime_).TotalMilliseconds < initOrderRtnTimeout_)
                {
                    Thread.Sleep(100);
                    curTime = DateTime.Now;
                }
                isOrderRtnFinished_ = true;
            }
        }

        /// <summary>
        /// Returns null without querying when not logged in, when another query is running, or when
        /// the last query ended within reqQryInterval_ ms. Unlike RequestPositions, it does not
        /// wait out the interval. For example, with a 1000 ms interval and the last query ending at
        /// t = 0.4 s, a call at t = 1.0 s returns null and a call at t = 1.5 s sends a query.
        /// </summary>
        public override TradingAccountData RequestTradingAccountData()
        {
            if (!isLogin_ || isInRequesting_)
            {
                return null;
            }
            TradingAccountData data = null;

            DateTime curTime = DateTime.Now;
            if ((curTime - lastReqQryTime_).TotalMilliseconds > reqQryInterval_)
            {
                isInRequesting_ = true;

                // Cleared before sending, so a finished flag left over from the previous query
                // cannot end this wait early.
                isRspTradingDataInfoFinished_ = false;

                toraTdAdapter_.ReqAccountInfo();

                while (!isRspTradingDataInfoFinished_)
                {
                    // Sleep(0) only yields the time slice, so this wait polls much more often than
                    // the 100 ms loops elsewhere.
                    Thread.Sleep(0);
                    // Timed from curTime, which was taken before the interval check. On timeout
                    // the loop only breaks, and any data already received is still used below.
                    if (CheckIsTimeout(curTime, reqTimeout_))
                    {
                        logger_.Error("ToraApiAdapter|RequestTradingAccountData|" + accountId_ + ": 操作超时");
                        break;
                    }
                }

                // Returns null when no callback carried a non-null field, as after a timeout or an
                // error response.
                if (rspTradingAccount_ != null && isValidRspTradingAccount_)
                {
                    data = rspTradingAccount_;
                    // The filled object goes to the caller and a fresh one takes its place, so
                    // later callbacks cannot change the returned data.
                    rspTradingAccount_ = new TradingAccountData();
                    isValidRspTradingAccount_ = false;
                }

                isInRequesting_ = false;

                // Stamped at completion, so the throttle interval counts from the end of this
                // query.
                lastReqQryTime_ = DateTime.Now;
            }
            return data;
        }

        /// <summary>
        /// Drains every queued insert result in arrival order, whatever targetLocalOrderIdSet
        /// holds, and returns an empty list when none are queued. It does not check isLogin_.
        /// </summary>
        public override List<InsertOrderResult> RequestInsertOrderResults(HashSet<int> targetLocalOrderIdSet = null)
        {
            var resultList = new List<InsertOrderResult>();
            while (true)
            {
                InsertOrderResult result;
                if (!rtnInsertResultList_.TryDequeue(out result))
                {
                    break;
                }
                resultList.Add(result);
            }
            return resultList;
        }

        /// <summary>
        /// Returns null when not logged in or when a query is already running. Otherwise it blocks
        /// with 100 ms sleeps until reqQryInterval_ ms have passed since the last query, rather
        /// than returning null as the account query does.
        /// </summary>
        public override List<PositionData> RequestPositions(HashSet<string> targetInstrumentIds = null)
        {
            if (!isLogin_ || isInRequesting_)
            {
                return null;
            }

            DateTime curTime = DateTime.Now;
            while ((curTime - lastReqQryTime_).TotalMilliseconds < reqQryInterval_)
            {
                Thread.Sleep(100);
                curTime = DateTime.Now;
            }

            isInRequesting_ = true;

            // Cleared before sending for the same reason as in the account query.
            isRspPositionInfoFinished_ = false;

            List<PositionData> data = null;

            curTime = DateTime.Now;

            toraTdAdapter_.ReqPositions();

            // If the final callback never comes, the wait ends after reqTimeout_ like the account
            // query's, and whatever has arrived is still returned.
            while (!isRspPositionInfoFinished_)
            {
                Thread.Sleep(100);
                if (CheckIsTimeout(curTime, reqTimeout_))
                {
                    logger_.Error("ToraApiAdapter|RequestPositions|" + accountId_ + ": 操作超时");
                    break;
                }
            }

            // Returns null when no position arrived. Otherwise it takes the buffer, replaces it,
            // and filters by instrument id when a non-empty target set is given. The filter runs
            // after the swap, so filtered-out positions are dropped rather than kept for the next
            // call.
            if (!Utils.CheckEmpty(rspPositionDataList_))
            {
                data = rspPositionDataList_;
                rspPositionDataList_ = new List<PositionData>();
                if (!Utils.CheckEmpty(targetInstrumentIds))
                {
                    data = data.Where(i => targetInstrumentIds.Contains(i.InstrumentId)).ToList();
                }
            }

            isInRequesting_ = false;

            lastReqQryTime_ = DateTime.Now;

            return data;
        }

        public override List<OrderData> RequestOrders(HashSet<string> targetInstrumentIds = null, HashSet<string> excludedMarketIdSet = null)
        {
            // Each order is removed from the map as it is taken, so each call returns only orders
            // updated since the previous call, and an update that arrives meanwhile stays in the
            // map for the next call. The excluded market id set is not applied.
            var rtnOrderList = new List<OrderData>();
            // ConcurrentDictionary.Keys returns a snapshot, so returns added during this loop stay
            // in the map for a later call. TryRemove fails only if the key was removed in the
            // meantime.
            foreach (var marketId in rtnOrderDataMap_.Keys)
            {
                OrderData orderData;
                if (rtnOrderDataMap_.TryRemove(marketId, out orderData))
                {
                    rtnOrderList.Add(orderData);
                }
            }
            // The filter runs after removal, so orders for other instruments are discarded rather
            // than kept for a later call.
            if (!Utils.CheckEmpty(targetInstrumentIds))
            {
                rtnOrderList = rtnOrderList.Where(i => targetInstrumentIds.Contains(i.InstrumentId)).ToList();
            }
            return rtnOrderList;

        }

        /// <summary>
        /// Exchange and side go to the native order as the first character of their code strings.
        /// The shareholder id is chosen by exchange: Sh takes shShareholderId_, and any other
        /// exchange takes szShareholderId_.
        /// </summary>
        private ToraInsertOrderField ConvertInputFieldToNativeField(InsertOrderField insertField)
        {
            var field = new ToraInsertOrderField();

            // An exchange or side with no mapping gives an empty string, so the [0] index throws;
            // InsertOrder catches and logs that exception.
            field.ExchangeID = Convert.ToSByte(ConvertExchangeTypeToNativeString(insertField.ExchangeId)[0]);
            field.SecurityID = ConvertInstrumentIdToTradingId(insertField.InstrumentId);

            var orderSideStr = ConvertOrderSideTypeToNativeString(insertField.OrderSide);
            field.Direction = Convert.ToSByte(orderSideStr[0]);

            field.OrderRef = insertField.LocalId;
            field.VolumeTotalOriginal = insertField.Volume;
            field.LimitPrice = insertField.Price;
            field.ShareholderID = (insertField.ExchangeId == ExchangeType.Sh) ? shShareholderId_ : szShareholderId_;
            
            return field;
        }

        /// <summary>
        /// Returns true once the native call returns without throwing; a rejection arrives later
        /// through the insert-result queue or an order return. insertResult is built before the
        /// native call, so after an exception it is non-null even though the method returns false.
        /// </summary>
        public override bool InsertOrder(InsertOrderField field, out InsertOrderResult insertResult)
        {
            insertResult = null;

            if (field == null)
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            try
            {
                insertResult = InsertOrderResult.FromInsertOrderField(field);

                // Rounds the caller's field in place to ValidPrecision decimals before conversion,
                // so 10.1234 with precision 2 is sent as 10.12.
                field.Price = Math.Round(field.Price, field.ValidPrecision);
                toraTdAdapter_.InsertOrder(ConvertInputFieldToNativeField(field));

                insertResult.SetErrorInfo(TransactionErrorCode.Success, "");

                return true;
            }
            catch (Exception e)
            {
                logger_.Error(e, "ToraApiAdapter|InsertOrder|" + accountId_ + ": " + "field => " + Newtonsoft.Json.JsonConvert.SerializeObject(field, Newtonsoft.Json.Formatting.Indented));
            }

            return false;
        }

        /// <summary>
        /// Failed items are left out of insertResults, so its count can be lower than fieldList's
        /// while the method still returns true. It returns false with null results only for an
        /// empty list or when not logged in.
        /// </summary>
        public override bool BatchInsertOrders(List<InsertOrderField> fieldList, out List<InsertOrderResult> insertResults)
        {
            insertResults = null;

            if (Utils.CheckEmpty(fieldList))
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            insertResults = new List<InsertOrderResult>();

            foreach (var field in fieldList)
            {
                InsertOrderResult insertResult;
                if (InsertOrder(field, out insertResult))
                {
                    insertResults.Add(insertResult);
                }
            }
            return true;
        }

        /// <summary>
        /// Identifies the order only by exchange code and market id; the local id is not sent.
        /// </summary>
        private ToraCancelOrderField ConvertCancelFieldToNativeField(CancelOrderField cancelField)
        {
            var field = new ToraCancelOrderField();

            field.ExchangeID = Convert.ToSByte(ConvertExchangeTypeToNativeString(cancelField.ExchangeId)[0]);
            field.OrderSysID = cancelField.TargetMarketId;
            return field;
        }

        /// <summary>
        /// Follows the same pattern as InsertOrder: true means the request was sent. Cancel
        /// failures are only logged by the cancel callbacks, and nothing is queued for the caller.
        /// </summary>
        public override bool CancelOrder(CancelOrderField field, out CancelOrderResult cancelResult)
        {
            cancelResult = null;

            if (field == null)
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

                toraTdAdapter_.CancelOrder(ConvertCancelFieldToNativeField(field));

                cancelResult.SetErrorInfo(TransactionErrorCode.Success, "");

                return true;
            }
            catch (Exception e)
            {
                logger_.Error(e, "ToraApiAdapter|CancelOrder|" + accountId_ + ": " + "field => " + Newtonsoft.Json.JsonConvert.SerializeObject(field, Newtonsoft.Json.Formatting.Indented));
            }

            return false;
        }

        /// <summary>
        /// Works like BatchInsertOrders: failed cancels are left out of cancelResults, and the
        /// method still returns true.
        /// </summary>
        public override bool BatchCancelOrders(List<CancelOrderField> fieldList, out List<CancelOrderResult> cancelResults)
        {
            cancelResults = null;

            if (Utils.CheckEmpty(fieldList))
            {
                return false;
            }

            if (!isLogin_)
            {
                return false;
            }

            cancelResults = new List<CancelOrderResult>();
            foreach (var field in fieldList)
            {
                CancelOrderResult cancelResult;
                if (CancelOrder(field, out cancelResult))
                {
                    cancelResults.Add(cancelResult);
                }
            }
            return true;
        }

        #region Utils
        /// <summary>
        /// Inverse of NativeStringToOrderSideTypeDict. Unmapped sides yield an empty string.
        /// </summary>
        private static string ConvertOrderSideTypeToNativeString(OrderSideType d)
        {
            switch (d)
            {
                case OrderSideType.Buy:
                    return "0";
                case OrderSideType.Sell:
                    return "1";
                case OrderSideType.CreateEtf:
                    return "4";
                case OrderSideType.RedeemEtf:
                    return "6";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unmapped exchanges yield an empty string, which makes the [0] index in both native
        /// converters throw.
        /// </summary>
        private static string ConvertExchangeTypeToNativeString(ExchangeType d)
        {
            switch (d)
            {
                case ExchangeType.Sz:
                    return "2";
                case ExchangeType.Sh:
                    return "1";
                default:
                    return "";
            }
        }
        #endregion

        #region 回调函数部分
        /// <summary>
        /// 当客户端与交易托管系统建立起通信连接，客户端需要进行登录。<br />
        /// 同请求登录invoke。
        /// </summary>
        /// <param name="pRspInfo">响应信息</param>
        /// <remarks>包含错误信息。</remarks>
        private void OnRspFrontConnect(ToraRspErrorInfoField pRspInfo)
        {
            // A successful connect sends the login request at once. A failed connect leaves
            // isLogin_ false, so Login's first wait times out.
            if (pRspInfo.ErrorId == 0)
            {
                toraTdAdapter_.ReqLogin();
            }
            else
            {
                isLogin_ = false;
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRspFrontConnect) + "|" + accountId_ + ": " + string.Format("connect front error => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        /// <summary>
        /// 登录请求响应
        /// </summary>
        /// <param name="pField">返回的响应消息</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <remarks>包含登录成功信息，信息会与 UserLoginRequest 里面的RequestID一起返回。<br />
        /// 同步请求
        /// </remarks>
        private void OnRspUserLogin(ToraRspUserLoginField pField, ToraRspErrorInfoField pRspInfo, int nRequestID)
        {
            // Login counts as successful only with a zero error id and a non-null field; a zero
            // error id with a null field leaves isLogin_ unchanged.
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
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRspUserLogin) + "|" + accountId_ + ": " + string.Format("login error => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
            }
        }

        /// <summary>
        /// 股东账户查询请求回应
        /// </summary>
        /// <param name="pField">TORA股东账户响应消息</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <param name="isLast">是否为请求的最后一个响应</param>
        /// <remarks>返回响应的股东账户的持仓数量信息，一次请求可能会对应多个回报。<br />
        /// 同ReqShareholder请求一致<br />
        /// 异步回报
        /// </remarks>
        private void OnRspShareholder(ToraRspShareholderField pField, ToraRspErrorInfoField pRspInfo, int nRequestID, bool isLast)
        {
            // Keeps only records for this account's investor id with client id type 'a'. Exchange
            // '1' fills the Sh id and any other exchange fills the Sz id, so a later record
            // overwrites an earlier one for the same side. Errors and isLast are ignored, and
            // Login's wait depends only on both ids being set.
            if (pRspInfo.ErrorId == 0)
            {
                if (pField != null && pField.InvestorID == accountNo_ && pField.ClientIDTypeType == ((int)'a'))
                {
                    if (pField.ExchangeId == ((int)'1'))
                    {
                        shShareholderId_ = pField.ShareholderID;
                    }
                    else
                    {
                        szShareholderId_ = pField.ShareholderID;
                    }
                }
            }
        }

        /// <summary>
        /// 收到资金账户查询的响应
        /// </summary>
        /// <param name="pField">资金账户信息</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <param name="isLast">是否为请求的最后一个响应，本响应可能分为多次推送</param>
        /// <remarks>与ReqAccountInfo请求相同<br />
        /// 异步回报
        /// </remarks>
        private void OnRspTradingAccount(ToraRspTradingAccountField pField, ToraRspErrorInfoField pRspInfo, int nRequestID, bool isLast)
        {
            // Each push overwrites the same two amounts, so the last non-null field wins. isLast
            // marks the end of the response, and an error also ends the wait so
            // RequestTradingAccountData does not have to time out.
            if (pRspInfo.ErrorId == 0)
            {
                if (pField != null)
                {
                    rspTradingAccount_.AvailableCash = pField.Available;
                    rspTradingAccount_.FrozenCash = pField.FrozenCash;

                    isValidRspTradingAccount_ = true;
                }
                isRspTradingDataInfoFinished_ = isLast;
            }
            else
            {
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRspTradingAccount) + "|" + accountId_ + ": " + string.Format("查询资金账户失败 => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
                isRspTradingDataInfoFinished_ = true;
            }
        }

        /// <summary>
        /// 查询 Position 的响应
        /// </summary>
        /// <param name="pField">查询得到的响应Position的详细信息</param>
        /// <param name="pRspInfo">响应返回信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <param name="isLast">是否为请求的最后一个响应</param>
        /// <remarks>本响应可能根据持仓情况对应多个回报<br />
        /// 异步回报
        /// </remarks>
        private void OnRspPosition(ToraRspPositionField pField, ToraRspErrorInfoField pRspInfo, int nRequestID, bool isLast)
        {
            // Appends one PositionData per pushed record, turning the exchange byte into its
            // character for the lookup. TotalVolume, AvailableVolume and InitVolume take the
            // current, available and previous positions. An error ends the wait early, and any
            // positions already appended are still returned.
            if (pRspInfo.ErrorId == 0)
            {
                if (pField != null)
                {
                    var exchangeType = ConvertNativeStringToExchangeType(Convert.ToChar(pField.ExchangeID).ToString());
                    PositionData posData = new PositionData
                    {
                        ExchangeId = exchangeType,
                        InstrumentId = ConvertTradingIdToInstrumentId(pField.SecurityID, exchangeType),
                        TotalVolume = pField.CurrentPosition,
                        AvailableVolume = pField.AvailablePosition,
                        InitVolume = pField.PrePosition,
                        InitVolumeCalculated = true
                    };
                    rspPositionDataList_.Add(posData);
                }
                isRspPositionInfoFinished_ = isLast;
            }
            else
            {
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRspPosition) + "|" + accountId_ + ": " + string.Format("查询持仓失败 => {0}:{1}", pRspInfo.ErrorId, pRspInfo.ErrorMsg));
                isRspPositionInfoFinished_ = true;
            }
        }

        /// <summary>
        /// TradedPrice is turnover divided by traded volume, and zero traded volume gives 0.0
        /// rather than a division by zero; for example, turnover 2000 over 200 shares gives 10.
        /// </summary>
        private OrderData ConvertToraOrderToOrderData(ToraRspOrderField data)
        {
            var exchangeType = ConvertNativeStringToExchangeType(Convert.ToChar(data.ExchangeID).ToString());
            OrderData order = new OrderData
            {
                ExchangeId = exchangeType,
                OrderVolume = data.VolumeTotalOriginal,
                OrderPrice = data.LimitPrice,
                TradedVolume = data.VolumeTraded,
                TradedPrice = data.VolumeTraded == 0 ? 0.0 : (data.Turnover / data.VolumeTraded),
                Side = ConvertNativeStringToOrderSideType(Convert.ToChar(data.Direction).ToString()),
                InstrumentId = ConvertTradingIdToInstrumentId(data.SecurityID, exchangeType),
                LocalId = data.OrderRef,
                MarketId = data.OrderSysID,
                OrderStatus = ConvertNativeStringToOrderStatusType(Convert.ToChar(data.OrderStatus).ToString()),
                Time = NormalizeTimeString(data.InsertTime)
            };

            // A submit status of '4' overrides the mapped status with OsError and attaches
            // StatusMsg as the error message.
            if (data.OrderSubmitStatus == ((int)'4'))
            {
                order.OrderStatus = OrderStatusType.OsError;
                order.ErrorInfo = new TransactionErrorInfo
                {
                    ErrorCode = TransactionErrorCode.TecBrokerRespDisorder,
                    ErrorMsg = data.StatusMsg,
                };
            }

            return order;
        }

        /// <summary>
        /// 报单通知
        /// </summary>
        /// <param name="pField">报单通知响应消息</param>
        /// <remarks>委托报告<br />
        /// 异步回报</remarks>
        private void OnRtnOrder(ToraRspOrderField pField)
        {
            // Stamped before conversion, for Login's quiet-period wait.
            lastOnRtnOrderTime_ = DateTime.Now;

            var orderData = ConvertToraOrderToOrderData(pField);
            // Keyed by market id, so repeated returns for one order keep only the newest until
            // RequestOrders removes it.
            rtnOrderDataMap_.AddOrUpdate(orderData.MarketId, orderData, (s, data) => orderData);
        }

        private InsertOrderResult ConvertToraInsertFieldToInsertResult(ToraInsertOrderField pField, ToraRspErrorInfoField pRspInfo)
        {
            var result = new InsertOrderResult
            {
                LocalId = pField.OrderRef,
                MarketId = pField.OrderSysID
            };
            // Error info is set only for a non-null response with a non-zero error id; otherwise
            // the result keeps its initial error state.
            if (pRspInfo != null && pRspInfo.ErrorId != 0)
            {
                result.SetErrorInfo(TransactionErrorCode.TecBrokerRespDisorder
                    , $"{pRspInfo.ErrorId}:{pRspInfo.ErrorMsg}");
            }
            return result;
        }

        /// <summary>
        /// 报单录入错误回报
        /// </summary>
        /// <param name="pField">报单录入请求</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <remarks>响应报单录入出现 ErrorInfo 不为 0 则会调用。<br />
        /// 异步回报
        /// </remarks>
        private void OnRspInsertOrderAction(ToraInsertOrderField pField, ToraRspErrorInfoField pRspInfo, int nRequestID)
        {
            if (pField == null)
            {
                return;
            }

            // Queued whether or not the error id is zero; RequestInsertOrderResults drains the
            // queue.
            rtnInsertResultList_.Enqueue(ConvertToraInsertFieldToInsertResult(pField, pRspInfo));
        }

        /// <summary>
        /// 报单录入错误回报
        /// </summary>
        /// <param name="pField">报单录入请求</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <remarks>错误应答<br />
        /// 异步回报
        /// </remarks>
        private void OnRtnErrorInsertOrderAction(ToraInsertOrderField pField, ToraRspErrorInfoField pRspInfo)
        {
            if (pField == null)
            {
                return;
            }

            // Feeds the same queue in the same form as OnRspInsertOrderAction.
            rtnInsertResultList_.Enqueue(ConvertToraInsertFieldToInsertResult(pField, pRspInfo));
        }

        /// <summary>
        /// 报单操作请求响应
        /// </summary>
        /// <param name="pField">报单操作请求</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <param name="nRequestID">返回用户操作请求的ID</param>
        /// <remarks>撤单请求响应<br />
        /// 异步回报
        /// </remarks>
        private void OnRspCancelOrderAction(ToraCancelOrderField pField, ToraRspErrorInfoField pRspInfo, int nRequestID)
        {
            if (pField == null)
            {
                return;
            }

            // Only logs the failure. Callers learn that a cancel succeeded through the order's
            // status in RequestOrders.
            if (pRspInfo.ErrorId != 0)
            {
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRspCancelOrderAction) + "|" + accountId_ + ": " + string.Format("cancel order failed => {0}:{1} ", pRspInfo.ErrorId, pRspInfo.ErrorMsg)
                    + "field => " + Newtonsoft.Json.JsonConvert.SerializeObject(pField, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// 报单操作错误回报
        /// </summary>
        /// <param name="pField">报单操作请求</param>
        /// <param name="pRspInfo">响应信息</param>
        /// <remarks>报单操作请求响应出现 ErrorInfo 不为 0 则会调用<br />
        /// 同OnRspCancelOrderActionEvent<br />
        /// 异步回报
        /// </remarks>
        private void OnRtnErrorCancelOrderAction(ToraCancelOrderField pField, ToraRspErrorInfoField pRspInfo)
        {
            if (pField == null)
            {
                return;
            }

            // Handled the same way as OnRspCancelOrderAction: logged only.
            if (pRspInfo.ErrorId != 0)
            {
                logger_.Error(nameof(ToraApiAdapter) + "|" + nameof(OnRtnErrorCancelOrderAction) + "|" + accountId_ + ": " + string.Format("cancel order failed => {0}:{1} ", pRspInfo.ErrorId, pRspInfo.ErrorMsg)
                    + "field => " + Newtonsoft.Json.JsonConvert.SerializeObject(pField, Newtonsoft.Json.Formatting.Indented));
            }
        }
        #endregion

        /// <summary>
        /// Returns true once more than timeOut ms have passed since beginTime; with beginTime at 0
        /// and timeOut 3000, it first returns true at 3001 ms. With a debugger attached it always
        /// returns false, so every wait that relies on it can block indefinitely while debugging.
        /// </summary>
        private bool CheckIsTimeout(DateTime beginTime, int timeOut)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return false;
            }
            return (DateTime.Now - beginTime).TotalMilliseconds > timeOut;
        }
    }
}

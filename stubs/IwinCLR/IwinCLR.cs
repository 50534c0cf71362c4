// Stand-in for IwinCLR, the .NET wrapper of the Iwin trading API, and for the broker's trading
// front behind it: a plain in-process front with only the members that IwinApiAdapter.cs calls.
// The front named by Host is a JSON book file (see README); answers come inline, on the caller's
// thread, computed from the book and the orders sent since. Nothing is ever filled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IwinCLR {
    public delegate void OnRspFrontConnect(IwinRspErrorInfoField pRspInfo);
    public delegate void OnRspFrontDisconnect(IwinRspErrorInfoField pRspInfo);
    public delegate void OnRspError(IwinRspErrorInfoField pRspInfo);
    public delegate void OnRspAuthenticate(IwinRspErrorInfoField pRspInfo);
    public delegate void OnRspUserLogin(IwinRspUserLoginField pField, IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast);
    public delegate void OnRspTradingAccount(IwinRspTradingAccountField pField, IwinRspErrorInfoField pRspInfo, int nRequestID, bool isLast);
    public delegate void OnRspPosition(IwinRspPositionField pField, IwinRspErrorInfoField pRspInfo, int nRequestID, bool isLast);
    public delegate void OnRtnOrder(IwinRspOrderField pField);
    public delegate void OnRspInsertOrderAction(IwinInsertOrderField pField, IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast);
    public delegate void OnRtnErrorInsertOrderAction(IwinInsertOrderField pField, IwinRspErrorInfoField pRspInfo);
    public delegate void OnRspCancelOrderAction(IwinCancelOrderField pField, IwinRspErrorInfoField pRspInfo, int nRequestID, bool bIsLast);
    public delegate void OnRtnErrorCancelOrderAction(IwinCancelOrderField pField, IwinRspErrorInfoField pRspInfo);

    public class IwinConfigField {
        public string DataRootPath { get; set; }
        public string Host { get; set; }
        public string AccountNo { get; set; }
        public string BrokerId { get; set; }
        public string Password { get; set; }
        public string AuthCode { get; set; }
        public string UserProductInfo { get; set; }
        public string AppId { get; set; }
    }

    public class IwinRspErrorInfoField {
        public int ErrorId { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class IwinRspUserLoginField {
    }

    public class IwinRspTradingAccountField {
        public double Available { get; set; }
        public double FrozenCash { get; set; }
    }

    public class IwinRspPositionField {
        public string ExchangeId { get; set; }
        public string InstrumentID { get; set; }
        public int PrePosition { get; set; }
    }

    public class IwinRspOrderField {
        public string ExchangeId { get; set; }
        public string InstrumentID { get; set; }
        public sbyte Direction { get; set; }
        public string OrderRef { get; set; }
        public int FrontId { get; set; }
        public int SessionId { get; set; }
        public int VolumeTotalOriginal { get; set; }
        public double LimitPrice { get; set; }
        public int VolumeTraded { get; set; }
        public double TradedPrice { get; set; }
        public sbyte OrderStatus { get; set; }
        public sbyte OrderSubmitStatus { get; set; }
        public string InsertTime { get; set; }
        public string StatusMsg { get; set; }
    }

    public class IwinInsertOrderField {
        public string ExchangeId { get; set; }
        public string InstrumentID { get; set; }
        public sbyte Direction { get; set; }
        public string OrderRef { get; set; }
        public int VolumeTotalOriginal { get; set; }
        public double LimitPrice { get; set; }
    }

    public class IwinCancelOrderField {
        public string InstrumentID { get; set; }
        public int FrontId { get; set; }
        public int SessionId { get; set; }
        public string OrderRef { get; set; }
    }

    /// <summary>One account of the book file, keyed there by AccountNo; the file's keys are snake_case.</summary>
    public class IwinBookAccount {
        public string Password { get; set; }
        public string AuthCode { get; set; }
        public double Available { get; set; }
        public List<IwinBookPosition> Positions { get; set; } = new List<IwinBookPosition>();
    }

    /// <summary>Exchange is "SSE" or "SZSE"; InstrumentId is like "600000.SSE".</summary>
    public class IwinBookPosition {
        public string Exchange { get; set; }
        public string InstrumentId { get; set; }
        public int Current { get; set; }
        public int Available { get; set; }
        public int Pre { get; set; }
    }

    public class IwinTdAdapter {
        private const sbyte Buy = (sbyte)'0';
        private const sbyte Sell = (sbyte)'1';
        private const sbyte StatusLive = (sbyte)'a';
        private const sbyte StatusCanceled = (sbyte)'5';
        private const sbyte SubmitRejected = 52;
        private const int FrontId = 1;

        private static int lastSessionId_;

        private IwinConfigField config_;
        private IwinBookAccount account_;
        private Dictionary<string, IwinBookAccount> book_;
        private readonly List<IwinRspOrderField> orders_ = new List<IwinRspOrderField>();
        private int sessionId_;
        private int requestId_;
        private bool released_;

        public event OnRspFrontConnect OnRspFrontConnectEvent;
        public event OnRspFrontDisconnect OnRspFrontDisconnectEvent;
        public event OnRspError OnRspErrorEvent;
        public event OnRspAuthenticate OnRspAuthenticateEvent;
        public event OnRspUserLogin OnRspUserLoginEvent;
        public event OnRspTradingAccount OnRspTradingAccountEvent;
        public event OnRspPosition OnRspPositionEvent;
        public event OnRtnOrder OnRtnOrderEvent;
        public event OnRspInsertOrderAction OnRspInsertOrderActionEvent;
        public event OnRtnErrorInsertOrderAction OnRtnErrorInsertOrderActionEvent;
        public event OnRspCancelOrderAction OnRspCancelOrderActionEvent;
        public event OnRtnErrorCancelOrderAction OnRtnErrorCancelOrderActionEvent;

        public void Init(IwinConfigField config) {
            config_ = config;
        }

        public void ConnectFront() {
            if (released_) {
                return;
            }
            var connected = Error(0, "");
            try {
                book_ = JsonSerializer.Deserialize<Dictionary<string, IwinBookAccount>>(File.ReadAllText(config_.Host),
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            } catch (Exception e) {
                connected = Error(-1, "cannot reach front " + config_.Host + ": " + e.Message);
            }
            OnRspFrontConnectEvent?.Invoke(connected);
        }

        /// <summary>True when the book gives the account an auth code.</summary>
        public bool IsNeedAuthentication() {
            return book_ != null && book_.TryGetValue(config_.AccountNo ?? "", out var account) && !string.IsNullOrEmpty(account.AuthCode);
        }

        public void ReqAuthenticate() {
            if (released_ || book_ == null) {
                return;
            }
            var authorized = book_.TryGetValue(config_.AccountNo ?? "", out var account) && account.AuthCode == config_.AuthCode;
            OnRspAuthenticateEvent?.Invoke(authorized ? Error(0, "") : Error(-5, "wrong auth code"));
        }

        /// <summary>A successful login opens a session with its own SessionId on FrontId 1.</summary>
        public void ReqLogin() {
            if (released_ || book_ == null) {
                return;
            }
            if (!book_.TryGetValue(config_.AccountNo ?? "", out var account) || account.Password != config_.Password) {
                OnRspUserLoginEvent?.Invoke(null, Error(-2, "wrong account or password"), ++requestId_, true);
                return;
            }
            account_ = account;
            sessionId_ = System.Threading.Interlocked.Increment(ref lastSessionId_);
            OnRspUserLoginEvent?.Invoke(new IwinRspUserLoginField(), Error(0, ""), ++requestId_, true);
        }

        /// <summary>A live buy holds price x volume of the cash as frozen.</summary>
        public void ReqAccountInfo() {
            if (released_ || account_ == null) {
                return;
            }
            var frozen = FrozenCash();
            var field = new IwinRspTradingAccountField { Available = account_.Available - frozen, FrozenCash = frozen };
            OnRspTradingAccountEvent?.Invoke(field, Error(0, ""), ++requestId_, true);
        }

        public void ReqPositions() {
            if (released_ || account_ == null) {
                return;
            }
            var requestId = ++requestId_;
            if (account_.Positions.Count == 0) {
                OnRspPositionEvent?.Invoke(null, Error(0, ""), requestId, true);
            }
            for (var i = 0; i < account_.Positions.Count; i++) {
                var position = account_.Positions[i];
                var field = new IwinRspPositionField {
                    ExchangeId = position.Exchange,
                    InstrumentID = position.InstrumentId,
                    PrePosition = position.Pre,
                };
                OnRspPositionEvent?.Invoke(field, Error(0, ""), requestId, i == account_.Positions.Count - 1);
            }
        }

        /// <summary>
        /// A buy beyond the available cash or a sell beyond the available position (less what live
        /// sells hold) is rejected; any other order goes live in this session.
        /// </summary>
        public void InsertOrder(IwinInsertOrderField field) {
            if (released_ || account_ == null) {
                return;
            }
            var order = new IwinRspOrderField {
                ExchangeId = field.ExchangeId,
                InstrumentID = field.InstrumentID,
                Direction = field.Direction,
                OrderRef = field.OrderRef,
                FrontId = FrontId,
                SessionId = sessionId_,
                VolumeTotalOriginal = field.VolumeTotalOriginal,
                LimitPrice = field.LimitPrice,
                OrderStatus = StatusLive,
                InsertTime = DateTime.Now.ToString("HH:mm:ss"),
            };
            string reason = null;
            if (field.Direction == Buy && field.LimitPrice * field.VolumeTotalOriginal > account_.Available - FrozenCash()) {
                reason = "available cash is not enough";
            } else if (field.Direction == Sell) {
                var position = account_.Positions.FirstOrDefault(p => p.InstrumentId == field.InstrumentID);
                var held = orders_.Where(o => o.OrderStatus == StatusLive && o.Direction == Sell && o.InstrumentID == field.InstrumentID).Sum(o => o.VolumeTotalOriginal);
                if (position == null || field.VolumeTotalOriginal > position.Available - held) {
                    reason = "available position is not enough";
                }
            }
            orders_.Add(order);
            if (reason != null) {
                order.OrderStatus = StatusCanceled;
                order.OrderSubmitStatus = SubmitRejected;
                order.StatusMsg = reason;
                OnRspInsertOrderActionEvent?.Invoke(field, Error(-3, reason), ++requestId_, true);
            }
            OnRtnOrderEvent?.Invoke(order);
        }

        /// <summary>A live order is canceled and frees what it held.</summary>
        public void CancelOrder(IwinCancelOrderField field) {
            if (released_ || account_ == null) {
                return;
            }
            var order = orders_.FirstOrDefault(o => o.FrontId == field.FrontId && o.SessionId == field.SessionId && o.OrderRef == field.OrderRef);
            if (order == null || order.OrderStatus != StatusLive) {
                OnRspCancelOrderActionEvent?.Invoke(field, Error(-4, "no live order " + field.OrderRef), ++requestId_, true);
                return;
            }
            order.OrderStatus = StatusCanceled;
            OnRtnOrderEvent?.Invoke(order);
        }

        public void Release() {
            released_ = true;
        }

        private double FrozenCash() {
            return orders_.Where(o => o.OrderStatus == StatusLive && o.Direction == Buy).Sum(o => o.LimitPrice * o.VolumeTotalOriginal);
        }

        private static IwinRspErrorInfoField Error(int errorId, string errorMsg) {
            return new IwinRspErrorInfoField { ErrorId = errorId, ErrorMsg = errorMsg };
        }
    }
}

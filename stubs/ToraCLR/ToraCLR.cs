// Stand-in for ToraCLR, the .NET wrapper of the Tora trading API, and for the broker's trading
// front behind it: a plain in-process front with only the members that ToraApiAdapter.cs calls.
// The front named by Host is a JSON book file (see README); answers come inline, on the caller's
// thread, computed from the book and the orders sent since. Nothing is ever filled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ToraCLR {
    public class ToraConfigField {
        public string DataRootPath { get; set; }
        public bool Broadcast { get; set; }
        public bool FensFront { get; set; }
        public string Host { get; set; }
        public string UserID { get; set; }
        public string DepartmentID { get; set; }
        public string InnerIPAddress { get; set; }
        public string MacAddress { get; set; }
        public string Mobile { get; set; }
        public string OuterIPAddress { get; set; }
        public string Password { get; set; }
        public string TerminalInfo { get; set; }
        public string UserProductInfo { get; set; }
    }

    public class ToraRspErrorInfoField {
        public int ErrorId { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class ToraRspUserLoginField {
    }

    public class ToraRspShareholderField {
        public string InvestorID { get; set; }
        public sbyte ClientIDTypeType { get; set; }
        public sbyte ExchangeId { get; set; }
        public string ShareholderID { get; set; }
    }

    public class ToraRspTradingAccountField {
        public double Available { get; set; }
        public double FrozenCash { get; set; }
    }

    public class ToraRspPositionField {
        public sbyte ExchangeID { get; set; }
        public string SecurityID { get; set; }
        public int CurrentPosition { get; set; }
        public int AvailablePosition { get; set; }
        public int PrePosition { get; set; }
    }

    public class ToraRspOrderField {
        public sbyte ExchangeID { get; set; }
        public string SecurityID { get; set; }
        public sbyte Direction { get; set; }
        public int OrderRef { get; set; }
        public string OrderSysID { get; set; }
        public int VolumeTotalOriginal { get; set; }
        public double LimitPrice { get; set; }
        public int VolumeTraded { get; set; }
        public double Turnover { get; set; }
        public sbyte OrderStatus { get; set; }
        public sbyte OrderSubmitStatus { get; set; }
        public string InsertTime { get; set; }
        public string StatusMsg { get; set; }
    }

    public class ToraInsertOrderField {
        public sbyte ExchangeID { get; set; }
        public string SecurityID { get; set; }
        public sbyte Direction { get; set; }
        public int OrderRef { get; set; }
        public int VolumeTotalOriginal { get; set; }
        public double LimitPrice { get; set; }
        public string ShareholderID { get; set; }
        public string OrderSysID { get; set; }
    }

    public class ToraCancelOrderField {
        public sbyte ExchangeID { get; set; }
        public string OrderSysID { get; set; }
    }

    /// <summary>One account of the book file, keyed there by UserID; the file's keys are snake_case.</summary>
    public class ToraBookAccount {
        public string Password { get; set; }
        public string ShShareholderId { get; set; }
        public string SzShareholderId { get; set; }
        public double Available { get; set; }
        public List<ToraBookPosition> Positions { get; set; } = new List<ToraBookPosition>();
    }

    /// <summary>Exchange is "1" (Shanghai) or "2" (Shenzhen).</summary>
    public class ToraBookPosition {
        public string Exchange { get; set; }
        public string SecurityId { get; set; }
        public int Current { get; set; }
        public int Available { get; set; }
        public int Pre { get; set; }
    }

    public class ToraTdAdapter {
        private const sbyte Buy = (sbyte)'0';
        private const sbyte Sell = (sbyte)'1';
        private const sbyte StatusLive = (sbyte)'2';
        private const sbyte StatusCanceled = (sbyte)'6';
        private const sbyte StatusError = (sbyte)'7';
        private const sbyte SubmitRejected = (sbyte)'4';

        private ToraConfigField config_;
        private ToraBookAccount account_;
        private Dictionary<string, ToraBookAccount> book_;
        private readonly List<ToraRspOrderField> orders_ = new List<ToraRspOrderField>();
        private int requestId_;
        private bool released_;

        public event Action<ToraRspErrorInfoField> OnRspFrontConnectEvent;
        public event Action<ToraRspUserLoginField, ToraRspErrorInfoField, int> OnRspUserLoginEvent;
        public event Action<ToraRspShareholderField, ToraRspErrorInfoField, int, bool> OnRspShareholderEvent;
        public event Action<ToraRspTradingAccountField, ToraRspErrorInfoField, int, bool> OnRspTradingAccountEvent;
        public event Action<ToraRspPositionField, ToraRspErrorInfoField, int, bool> OnRspPositionEvent;
        public event Action<ToraRspOrderField> OnRtnOrderEvent;
        public event Action<ToraInsertOrderField, ToraRspErrorInfoField, int> OnRspInsertOrderActionEvent;
        public event Action<ToraInsertOrderField, ToraRspErrorInfoField> OnRtnErrorInsertOrderActionEvent;
        public event Action<ToraCancelOrderField, ToraRspErrorInfoField, int> OnRspCancelOrderActionEvent;
        public event Action<ToraCancelOrderField, ToraRspErrorInfoField> OnRtnErrorCancelOrderActionEvent;

        public void Init(ToraConfigField config) {
            config_ = config;
        }

        public void ConnectFront() {
            if (released_) {
                return;
            }
            var connected = Error(0, "");
            try {
                book_ = JsonSerializer.Deserialize<Dictionary<string, ToraBookAccount>>(File.ReadAllText(config_.Host),
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            } catch (Exception e) {
                connected = Error(-1, "cannot reach front " + config_.Host + ": " + e.Message);
            }
            OnRspFrontConnectEvent?.Invoke(connected);
        }

        public void ReqLogin() {
            if (released_ || book_ == null) {
                return;
            }
            if (!book_.TryGetValue(config_.UserID ?? "", out var account) || account.Password != config_.Password) {
                OnRspUserLoginEvent?.Invoke(null, Error(-2, "wrong user id or password"), ++requestId_);
                return;
            }
            account_ = account;
            OnRspUserLoginEvent?.Invoke(new ToraRspUserLoginField(), Error(0, ""), ++requestId_);
        }

        public void ReqShareholder() {
            if (released_ || account_ == null) {
                return;
            }
            var requestId = ++requestId_;
            OnRspShareholderEvent?.Invoke(Shareholder((sbyte)'1', account_.ShShareholderId), Error(0, ""), requestId, false);
            OnRspShareholderEvent?.Invoke(Shareholder((sbyte)'2', account_.SzShareholderId), Error(0, ""), requestId, true);
        }

        /// <summary>A live buy holds price x volume of the cash as frozen.</summary>
        public void ReqAccountInfo() {
            if (released_ || account_ == null) {
                return;
            }
            var frozen = FrozenCash();
            var field = new ToraRspTradingAccountField { Available = account_.Available - frozen, FrozenCash = frozen };
            OnRspTradingAccountEvent?.Invoke(field, Error(0, ""), ++requestId_, true);
        }

        /// <summary>A live sell holds its volume out of the available position.</summary>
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
                var field = new ToraRspPositionField {
                    ExchangeID = (sbyte)position.Exchange[0],
                    SecurityID = position.SecurityId,
                    CurrentPosition = position.Current,
                    AvailablePosition = AvailableVolume(position),
                    PrePosition = position.Pre,
                };
                OnRspPositionEvent?.Invoke(field, Error(0, ""), requestId, i == account_.Positions.Count - 1);
            }
        }

        /// <summary>
        /// A buy beyond the available cash or a sell beyond the available position is rejected;
        /// any other order goes live.
        /// </summary>
        public void InsertOrder(ToraInsertOrderField field) {
            if (released_ || account_ == null) {
                return;
            }
            field.OrderSysID = (orders_.Count + 1).ToString("D8");
            var order = new ToraRspOrderField {
                ExchangeID = field.ExchangeID,
                SecurityID = field.SecurityID,
                Direction = field.Direction,
                OrderRef = field.OrderRef,
                OrderSysID = field.OrderSysID,
                VolumeTotalOriginal = field.VolumeTotalOriginal,
                LimitPrice = field.LimitPrice,
                OrderStatus = StatusLive,
                InsertTime = DateTime.Now.ToString("HH:mm:ss"),
            };
            string reason = null;
            if (field.Direction == Buy) {
                if (field.LimitPrice * field.VolumeTotalOriginal > account_.Available - FrozenCash()) {
                    reason = "available cash is not enough";
                }
            } else if (field.Direction == Sell) {
                var position = account_.Positions.FirstOrDefault(p => p.Exchange[0] == field.ExchangeID && p.SecurityId == field.SecurityID);
                if (position == null || field.VolumeTotalOriginal > AvailableVolume(position)) {
                    reason = "available position is not enough";
                }
            }
            orders_.Add(order);
            if (reason != null) {
                order.OrderStatus = StatusError;
                order.OrderSubmitStatus = SubmitRejected;
                order.StatusMsg = reason;
                OnRtnErrorInsertOrderActionEvent?.Invoke(field, Error(-3, reason));
            }
            OnRtnOrderEvent?.Invoke(order);
        }

        /// <summary>A live order is canceled and frees what it held.</summary>
        public void CancelOrder(ToraCancelOrderField field) {
            if (released_ || account_ == null) {
                return;
            }
            var order = orders_.FirstOrDefault(o => o.OrderSysID == field.OrderSysID && o.ExchangeID == field.ExchangeID);
            if (order == null || order.OrderStatus != StatusLive) {
                OnRspCancelOrderActionEvent?.Invoke(field, Error(-4, "no live order " + field.OrderSysID), ++requestId_);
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

        private int AvailableVolume(ToraBookPosition position) {
            return position.Available - orders_.Where(o => o.OrderStatus == StatusLive && o.Direction == Sell
                && o.ExchangeID == position.Exchange[0] && o.SecurityID == position.SecurityId).Sum(o => o.VolumeTotalOriginal);
        }

        private ToraRspShareholderField Shareholder(sbyte exchangeId, string shareholderId) {
            return new ToraRspShareholderField {
                InvestorID = config_.UserID,
                ClientIDTypeType = (sbyte)'a',
                ExchangeId = exchangeId,
                ShareholderID = shareholderId,
            };
        }

        private static ToraRspErrorInfoField Error(int errorId, string errorMsg) {
            return new ToraRspErrorInfoField { ErrorId = errorId, ErrorMsg = errorMsg };
        }
    }
}

/*
 * These are plain property bags with no behavior of their own. InsertOrderField and
 * CancelOrderField carry a request toward a broker, and the account, shareholder, position and
 * order records carry answers back. TransactionErrorInfo is what the result types and OrderData
 * hold for a failure.
 */
namespace Jupiter.TradeApiProtocol {
    public class TransactionErrorInfo {
        public TransactionErrorCode ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class ClientShareholderData {
        public string AccountNo { get; set; }
        public ClientAccountType AccountType { get; set; }
        public ExchangeType ExchangeId { get; set; }
        public string Name { get; set; }
        public string ShareholderId { get; set; }
    }

    public class TradingAccountData {
        public string AccountNo { get; set; }
        public double AvailableCash { get; set; }
        public double FrozenCash { get; set; }
    }

    public class PositionData {
        public ExchangeType ExchangeId { get; set; }
        public string InstrumentId { get; set; }
        public string InstrumentName { get; set; }
        public int InitVolume { get; set; }
        public bool InitVolumeCalculated { get; set; }
        public int TotalVolume { get; set; }
        public int AvailableVolume { get; set; }
    }

    public class OrderData {
        public ExchangeType ExchangeId { get; set; }
        public string InstrumentId { get; set; }
        public string InstrumentName { get; set; }
        /// <summary>
        /// OrderIdDefinition.IsValidLocalId treats any LocalId below zero as invalid, and -1 marks
        /// an id that did not parse.
        /// </summary>
        public int LocalId { get; set; }
        /// <summary>
        /// OrderIdDefinition.IsValidMarketId treats a null or empty MarketId as invalid.
        /// </summary>
        public string MarketId { get; set; }
        public OrderSideType Side { get; set; }
        public OrderStatusType OrderStatus { get; set; }
        public TransactionErrorInfo ErrorInfo { get; set; }
        public int OrderVolume { get; set; }
        public double OrderPrice { get; set; }
        public int TradedVolume { get; set; }
        public double TradedPrice { get; set; }
        public string Time { get; set; }
    }

    public class InsertOrderField {
        public ExchangeType ExchangeId { get; set; }
        public string InstrumentId { get; set; }
        public OrderSideType OrderSide { get; set; }
        /// <summary>
        /// InsertOrderResult.FromInsertOrderField copies this value into the result, which lets a
        /// caller pair the result with its request.
        /// </summary>
        public int LocalId { get; set; }
        public int Volume { get; set; }
        public double Price { get; set; }
        public int ValidPrecision { get; set; }
    }

    public class CancelOrderField {
        public ExchangeType ExchangeId { get; set; }
        public string InstrumentId { get; set; }
        /// <summary>
        /// In the example, TargetMarketId is taken from the MarketId of an order returned by
        /// RequestOrders.
        /// </summary>
        public string TargetMarketId { get; set; }
    }
}

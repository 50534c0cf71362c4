namespace Jupiter.TradeApiProtocol {
    public enum BrokerApiType {
        INVALID,
        TORA,
        IWIN,
    }

    public enum ExchangeType {
        Sh,
        Sz,
    }

    public enum OrderSideType {
        OdSideUnknown,
        Buy,
        Sell,
        CreateEtf,
        RedeemEtf,
        OdCancel,
    }

    /// <summary>
    /// The states before OsOngoing are not live yet; OsOngoing and every state after it are live or
    /// finished, which ParseOrders relies on.
    /// </summary>
    public enum OrderStatusType {
        OsUnknown,
        Pending,
        Submitted,
        NewCreated,
        OsOngoing,
        PartiallyFilled,
        OsCompleted,
        OsCanceled,
        PartialCanceled,
        Rejected,
        OsError,
    }

    public enum ClientAccountType {
        CatUnknown,
    }

    public enum TransactionErrorCode {
        Success,
        ExceptionNative,
        RejectedByBroker,
        TecBrokerRespDisorder,
    }
}

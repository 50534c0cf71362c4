namespace Jupiter.TradeApiProtocol {
    /// <summary>
    /// One account as the engine configures it. Each DetailInfo holds JSON text that the adapter
    /// parses in Init.
    /// </summary>
    public class AccountConfig {
        public AccountInformation AccountInformation { get; set; }
        public ApiCommonConfig ApiCommonConfig { get; set; }
        public FrontConfig FrontConfig { get; set; }
    }

    public class AccountInformation {
        public string ApiType { get; set; }
        public string BrokerName { get; set; }
        public string AccountNo { get; set; }
        public string DetailInfo { get; set; }
    }

    public class ApiCommonConfig {
        public string DetailInfo { get; set; }
    }

    public class FrontConfig {
        public string DetailInfo { get; set; }
    }
}

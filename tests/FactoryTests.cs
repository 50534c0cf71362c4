/*
 * Checks the broker API factory's mapping between identifier strings and BrokerApiType. Lookup is
 * case-sensitive, null or unknown strings give INVALID, INVALID maps back to an empty string, the
 * identifiers list as tora then iwin, and an unknown api type gets no adapter.
 */
using Jupiter.BrokerApiAdapter;
using Jupiter.TradeApiProtocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    public class FactoryTests {
        [Fact]
        public void MapsApiTypesBothWaysAndListsEachIdentifierOnce() {
            Assert.Equal(BrokerApiType.TORA, BrokerApiAdapterFactory.GetBrokerApiType("tora"));
            Assert.Equal(BrokerApiType.IWIN, BrokerApiAdapterFactory.GetBrokerApiType("iwin"));
            Assert.Equal(BrokerApiType.INVALID, BrokerApiAdapterFactory.GetBrokerApiType("TORA"));
            Assert.Equal(BrokerApiType.INVALID, BrokerApiAdapterFactory.GetBrokerApiType(null));
            Assert.Equal("iwin", BrokerApiAdapterFactory.GetApiTypeString(BrokerApiType.IWIN));
            Assert.Equal("", BrokerApiAdapterFactory.GetApiTypeString(BrokerApiType.INVALID));
            Assert.Equal(new[] { "tora", "iwin" }, BrokerApiAdapterFactory.GetAllBrokerApiIdentifiers());
        }

        [Fact]
        public void UnknownApiTypeGivesNoAdapter() {
            var config = new AccountConfig {
                AccountInformation = new AccountInformation { ApiType = "ctp", BrokerName = "B1", AccountNo = "1" },
            };
            Assert.Null(BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(config));
        }
    }
}

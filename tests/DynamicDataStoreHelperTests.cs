/*
 * Checks that the store helper reads the one settings record the test host saved, and gives an
 * empty sequence rather than null for a store never created.
 */
using System.Linq;
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;
using EPiServer.MarketingAutomationIntegration.Domain;
using EPiServer.ServiceLocation;
using Xunit;

namespace Tests
{
    public class DynamicDataStoreHelperTests
    {
        [Fact]
        public void GivesTheRecordsOfANamedStoreAndNothingForAMissingOne()
        {
            TestHost.Start();
            var dds = ServiceLocator.Current.GetInstance<IDynamicDataStoreHelper>();

            Assert.Equal(10, dds.GetStore<GlobalSettings>(TestHost.SettingsStore).Single().CacheDuration);
            Assert.Empty(dds.GetStore<GlobalSettings>("Missing_Store"));
        }
    }
}

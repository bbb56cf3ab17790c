/*
 * Tests three parts of versioning. ApplicationSlot picks the default or staging server from the
 * versions their addresses return. ApplicationState reads the required client version from an
 * address. ApplicationStateCommand answers on the server. LocalHttpServer serves the version
 * texts, and configuration values set in a test are cleared in finally because the configuration
 * is shared.
 */
using JalreZa.Library.Monitor;
using Xunit;

namespace JalreZa.Library.Tests
{
    public class MonitorTests
    {
        [Fact]
        public async Task SlotAndUpdateFollowTheVersionsThatTheAddressesServe()
        {
            using var server = new LocalHttpServer();
            string defaultUrl = server.Add("default", "2.1");
            string stagingUrl = server.Add("staging", "2.0");

            // Each tuple is the slot, the version and a flag that is true when the client's
            // version is lower than the returned one. With default at 2.1 and staging at 2.0, a
            // 2.1 client gets default with no flag, a 2.0 client gets staging but is told of 2.1,
            // and a 1.9 client stays on default with the flag set.
            Assert.Equal(("Default", "2.1", false), await ApplicationSlot.GetAsync(defaultUrl, stagingUrl, "2.1"));
            Assert.Equal(("Staging", "2.1", true), await ApplicationSlot.GetAsync(defaultUrl, stagingUrl, "2.0"));
            Assert.Equal(("Default", "2.1", true), await ApplicationSlot.GetAsync(defaultUrl, stagingUrl, "1.9"));
            // When the default address answers 404 and there is no staging address, the client's
            // own version comes back on default with no flag.
            Assert.Equal(("Default", "1.9", false), await ApplicationSlot.GetAsync(server.BaseAddress + "missing", null, "1.9"));
            // A staging address serving a newer version than default is chosen for a client that
            // already has that version.
            Assert.Equal(("Staging", "2.2", false), await ApplicationSlot.GetAsync(defaultUrl, server.Add("newer", "2.2"), "2.2"));
        }

        [Fact]
        public async Task InitializePointsTheDataPortalAtTheSlotFromTheConfiguration()
        {
            using var server = new LocalHttpServer();
            var configuration = ApplicationContext.ConfigurationManager;
            configuration.SetValue("DataPortalVersionUrl", server.Add("default", "2.1"));
            configuration.SetValue("DataPortalVersionUrl-Staging", server.Add("staging", "1.0"));
            configuration.SetValue("DataPortalUrl-Staging", "http://127.0.0.1:1/staging-portal");
            try
            {
                // InitializeAsync takes the version addresses from configuration; choosing staging
                // is expected to set the data portal address under the empty key to the
                // DataPortalUrl-Staging value.
                Assert.Equal(("Staging", "2.1", true), await ApplicationSlot.InitializeAsync());
                Assert.Equal(new Uri("http://127.0.0.1:1/staging-portal"), ApplicationContext.DataPortalUrl[string.Empty]);
            }
            finally
            {
                configuration.SetValue("DataPortalVersionUrl", null);
                configuration.SetValue("DataPortalVersionUrl-Staging", null);
                configuration.SetValue("DataPortalUrl-Staging", null);
            }
        }

        [Fact]
        public async Task RequiredVersionIsCutToTheConfiguredFieldCountAndEmptyWhenUnreachable()
        {
            using var server = new LocalHttpServer();
            string url = server.Add("version", "3.4.5.6");
            // Without RequiredVersionFieldCount, the full four-field text is kept.
            Assert.Equal("3.4.5.6", ApplicationState.Get(url).RequiredVersion);

            ApplicationContext.ConfigurationManager.SetValue("RequiredVersionFieldCount", "2");
            try
            {
                Assert.Equal("3.4", (await ApplicationState.GetAsync(url)).RequiredVersion);
                Assert.Equal(string.Empty, (await ApplicationState.GetAsync(server.Add("text", "not a version"))).RequiredVersion);
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("RequiredVersionFieldCount", null);
            }
            // An address that answers 404 also gives an empty required version.
            Assert.Equal(string.Empty, ApplicationState.Get(server.BaseAddress + "missing").RequiredVersion);
        }

        [Fact]
        public async Task ServerAnswersItsRequiredClientVersion()
        {
            // The synchronous and asynchronous commands are both expected to return the server's
            // required client version.
            Assert.Equal("2.5.1", ApplicationStateCommand.Execute());
            Assert.Equal("2.5.1", await ApplicationStateCommand.ExecuteAsync());
        }
    }
}

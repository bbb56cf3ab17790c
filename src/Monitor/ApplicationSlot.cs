/*
 * Works out which release slot the client belongs to and whether it must update. GetAsync compares
 * the client version with the required version published for the default slot, and with the
 * staging one only if the default does not match. InitializeAsync then points the data portal at
 * the URL configured for that slot.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalreZa.Library.Monitor
{
    /// <summary>
    /// Provides utility methods for checking and updating application version.
    /// </summary>
    public static class ApplicationSlot
    {
        public static Task<(string ApplicationSlot, string RequiredVersion, bool HasUpdate)> GetAsync() =>
            GetAsync(ApplicationContext.ConfigurationManager.GetValue<string>("DataPortalVersionUrl"),
                ApplicationContext.ConfigurationManager.GetValue<string>("DataPortalVersionUrl-Staging"),
                ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationVersion"));

        public static async Task<(string ApplicationSlot, string RequiredVersion, bool HasUpdate)> GetAsync(string defaultVersionUrl, string stagingVersionUrl, string clientVersion)
        {
            // A missing URL or failed fetch gives an empty string, which makes HasUpdate false
            // below.
            string requiredVersion = (string.IsNullOrEmpty(defaultVersionUrl) ? null : await ApplicationState.GetAsync(defaultVersionUrl))?.RequiredVersion ?? string.Empty;
            bool isDefault = clientVersion == requiredVersion;
            string stagingVersion = (isDefault || string.IsNullOrEmpty(stagingVersionUrl) ? null : await ApplicationState.GetAsync(stagingVersionUrl))?.RequiredVersion ?? string.Empty;
            bool isStaging = !isDefault && clientVersion == stagingVersion;
            // For example, client 1.2, default 1.3 and staging 1.2 give isStaging true and IsNewer
            // true, so the result is ("Staging", "1.3", true). With staging at 1.4 the result is
            // ("Staging", "1.2", false). A client on neither slot always gets an update.
            var hasUpdate = !string.IsNullOrEmpty(requiredVersion) && (!isDefault && !isStaging || isStaging && IsNewer(requiredVersion, stagingVersion));
            return (isStaging ? "Staging" : "Default", hasUpdate ? requiredVersion : clientVersion, hasUpdate);
        }

        /// <summary>
        /// Check updates, set remote data portal context uri, return required URI.
        /// </summary>
        public static async Task<(string ApplicationSlot, string RequiredVersion, bool HasUpdate)> InitializeAsync()
        {
            var (clientSlot, requiredVersion, hasUpdate) = await GetAsync();

            // Update URI
            string urisuffix = clientSlot == "Default" ? "DataPortalUrl" : $"DataPortalUrl-{clientSlot}";
            // The key is "DataPortalUrl" for the default slot and "DataPortalUrl-Staging" for
            // staging. If no URI is configured under it, the current portal URL stays as it is.
            Uri clientUri = ApplicationContext.ConfigurationManager.GetValue<Uri>(urisuffix);
            if (clientUri != null)
            {
                ApplicationContext.DataPortalUrl[string.Empty] = clientUri;
            }
            return (clientSlot, requiredVersion, hasUpdate);
        }

        private static bool IsNewer(string defaultVersion, string stagingVersion)
        {
            // If either version fails to parse, the staging client is not told to update.
            if (!Version.TryParse(defaultVersion, out Version defaultVersionParsed) || !Version.TryParse(stagingVersion, out Version stagingVersionParsed))
            {
                return false;
            }
            return defaultVersionParsed > stagingVersionParsed;
        }
    }
}

using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalreZa.Library.Monitor
{
    /// <summary>
    /// Provides utility methods for checking and updating client application version and state.
    /// </summary>
    public sealed class ApplicationState
    {
        /// <summary>
        /// Get application version and status ingformation from requested url.
        /// </summary>
        /// <returns>If the url is not available it returns default ApplicationVersion.</returns>
        public static ApplicationState Get(string url)
        {
            // Runs on a pool thread so blocking on Wait does not deadlock a caller's
            // synchronization context.
            var task = Task.Run(() => GetCoreAsync(url));
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Get application version and status ingformation from requested url.
        /// </summary>
        /// <returns>If the url is not available it returns default ApplicationVersion.</returns>
        public static Task<ApplicationState> GetAsync(string url) => GetCoreAsync(url);

        private static async Task<ApplicationState> GetCoreAsync(string url)
        {
            try
            {
                 using HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };
                using HttpResponseMessage httpResponse = await httpClient.GetAsync(url).ConfigureAwait(false);
                httpResponse.EnsureSuccessStatusCode();
                string response = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                // int.MinValue means the setting is absent, and the response text is used
                // unchanged.
                int fieldCount = ApplicationContext.ConfigurationManager.GetValue("RequiredVersionFieldCount", int.MinValue);
                var requiredVersion = fieldCount == int.MinValue ? response : Version.Parse(response).ToString(fieldCount);
                return new ApplicationState()
                {
                    RequiredVersion = requiredVersion,
                };
            }
            catch
            {
                // Any network, timeout, error status or parse failure yields an empty RequiredVersion
                // instead of an exception.
                return new ApplicationState();
            }
        }

        /// <summary>
        /// Get required application version.
        /// </summary>
        public string RequiredVersion { get; set; } = string.Empty;
    }
}

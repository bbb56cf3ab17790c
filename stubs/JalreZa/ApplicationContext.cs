// Stands in for the JalreZa framework: the application's context (configuration, location, user).
using System;
using System.Collections.Generic;
using System.Security.Principal;
using JalreZa.Configuration;

namespace JalreZa
{
    /// <summary>
    /// Process-wide context of the running program.
    /// </summary>
    public static class ApplicationContext
    {
        /// <summary>
        /// Where the running code executes; a data portal server program sets Server.
        /// </summary>
        public enum ExecutionLocations
        {
            Client,
            Server
        }

        public static ExecutionLocations ExecutionLocation { get; set; } = ExecutionLocations.Client;

        /// <summary>
        /// The program's configuration (appSettings and connectionStrings of its App.config).
        /// </summary>
        public static ConfigurationManager ConfigurationManager { get; } = new ConfigurationManager();

        /// <summary>
        /// Addresses of the data portal by slot; the empty key is the current one.
        /// </summary>
        public static Dictionary<string, Uri> DataPortalUrl { get; } = new Dictionary<string, Uri>();

        /// <summary>
        /// The client version this server requires, from the server's configuration.
        /// </summary>
        public static string RequiredClientVersion => ConfigurationManager.GetValue<string>("RequiredClientVersion");

        /// <summary>
        /// The signed-in user; unauthenticated with an empty name until a login succeeds.
        /// </summary>
        public static IPrincipal User { get; set; } = new GenericPrincipal(new GenericIdentity(string.Empty), Array.Empty<string>());
    }
}

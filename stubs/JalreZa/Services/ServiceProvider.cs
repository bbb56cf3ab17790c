// Stands in for the JalreZa framework: the registry of the program's services.
using System;
using System.Collections.Concurrent;

namespace JalreZa.Services
{
    public static class ServiceProvider
    {
        private static readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// The instance registered for T, or null when none is.
        /// </summary>
        public static T GetService<T>()
        {
            return _services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
        }

        /// <summary>
        /// Registers the instance that GetService returns for T, replacing an earlier one.
        /// </summary>
        public static void RegisterService<T>(T service)
        {
            _services[typeof(T)] = service;
        }
    }
}

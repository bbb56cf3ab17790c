// Stands in for the JalreZa framework: typed access to the program's configuration.
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace JalreZa.Configuration
{
    /// <summary>
    /// Reads the appSettings and connectionStrings of the program's App.config; values that the
    /// program gives with <see cref="SetValue"/> take precedence.
    /// </summary>
    public sealed class ConfigurationManager
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public T GetValue<T>(string key)
        {
            return GetValue(key, default(T));
        }

        /// <summary>
        /// Converts the value of the key to T (string, number, enum, Uri); a missing key gives the default.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            string text = _values.TryGetValue(key, out string value) ? value : System.Configuration.ConfigurationManager.AppSettings[key];
            if (text == null)
                return defaultValue;

            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)Enum.Parse(type, text);
            if (type == typeof(Uri))
                return (T)(object)new Uri(text);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives a value for the key; null makes the key missing.
        /// </summary>
        public void SetValue(string key, string value)
        {
            _values[key] = value;
        }

        /// <summary>
        /// The connection string configured under the code, or null.
        /// </summary>
        public string GetConnectionString(string code)
        {
            return System.Configuration.ConfigurationManager.ConnectionStrings[code]?.ConnectionString;
        }
    }
}

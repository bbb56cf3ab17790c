// Stands in for the JalreZa framework: the server's cache of dials (code lists).
using System.Collections.Generic;
using System.Linq;
using JalreZa.Data;
using JalreZa.Services;

namespace JalreZa.Caching
{
    /// <summary>
    /// Each dial is cached under its code and its parameters. On a miss it is loaded through the
    /// registered IPersister: the code names the stored routine, the parameters are its parameters.
    /// </summary>
    public static class DialCache
    {
        private static readonly Dictionary<string, Dictionary<Parameter[], DataMap[]>> _dials = new Dictionary<string, Dictionary<Parameter[], DataMap[]>>();

        public static int DialsCount
        {
            get
            {
                lock (_dials)
                    return _dials.Values.Sum(d => d.Count);
            }
        }

        public static DataMap[] GetDial(string code, Parameter[] parameters)
        {
            lock (_dials)
            {
                if (_dials.TryGetValue(code, out Dictionary<Parameter[], DataMap[]> cached) && cached.TryGetValue(parameters, out DataMap[] dial))
                    return dial;
            }

            var values = new DataMap(parameters.Length);
            foreach (Parameter parameter in parameters)
                values.Add(parameter.Name, parameter.Value);
            string connectionStringCode = ApplicationContext.ConfigurationManager.GetValue<string>("DialCacheConnectionStringCode", "Avalanche");
            DataMap[] loaded = ServiceProvider.GetService<IPersister>().Fetch(connectionStringCode, code, -1, null, values);

            lock (_dials)
            {
                if (!_dials.TryGetValue(code, out Dictionary<Parameter[], DataMap[]> cached))
                    _dials.Add(code, cached = new Dictionary<Parameter[], DataMap[]>(new ArrayStructuralEqualityComparer<Parameter>()));
                cached[parameters] = loaded;
            }

            return loaded;
        }

        /// <summary>
        /// Each cached code with the parameter sets cached under it.
        /// </summary>
        public static Dictionary<string, Parameter[][]> GetDialCodesAndParameters()
        {
            lock (_dials)
                return _dials.ToDictionary(d => d.Key, d => d.Value.Keys.ToArray());
        }

        public static void RemoveDial(string code)
        {
            lock (_dials)
                _dials.Remove(code);
        }

        public static void ClearDials()
        {
            lock (_dials)
                _dials.Clear();
        }
    }

    /// <summary>
    /// Compares arrays element by element.
    /// </summary>
    public sealed class ArrayStructuralEqualityComparer<T> : IEqualityComparer<T[]>
    {
        public bool Equals(T[] x, T[] y)
        {
            return ReferenceEquals(x, y) || (x != null && y != null && x.SequenceEqual(y));
        }

        public int GetHashCode(T[] obj)
        {
            int hash = 17;
            foreach (T item in obj)
                hash = hash * 31 + (item?.GetHashCode() ?? 0);
            return hash;
        }
    }
}

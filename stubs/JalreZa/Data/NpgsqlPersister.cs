// Stands in for the JalreZa framework: the persister, over PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JalreZa.Logging;
using JalreZa.Services;
using Npgsql;

namespace JalreZa.Data
{
    /// <summary>
    /// Calls a stored routine by name, as SELECT * FROM routine(name => value, ...), with every
    /// value as a parameter, on the connection string that the configuration gives for the code.
    /// Each statement goes to the registered IPersisterStatementLogger.
    /// </summary>
    public sealed class NpgsqlPersister : IPersister
    {
        /// <summary>
        /// Rows keyed by the mapped column names (all columns without mappings); a database null
        /// reads as null.
        /// </summary>
        public DataMap[] Fetch(string connectionStringCode, string procedureName, int timeout, DataMapping[] mappings, DataMap parameters)
        {
            var rows = new List<DataMap>();
            Run(connectionStringCode, procedureName, timeout, false, parameters, command =>
            {
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    (string Name, int Ordinal)[] columns = mappings == null || mappings.Length == 0
                        ? Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), i)).ToArray()
                        : mappings.Select(m => (m.Name, reader.GetOrdinal(m.Name))).ToArray();
                    while (reader.Read())
                    {
                        var row = new DataMap(columns.Length);
                        foreach ((string name, int ordinal) in columns)
                            row[name] = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
                        rows.Add(row);
                    }
                }
            });
            return rows.ToArray();
        }

        public void Execute(string connectionStringCode, string procedureName, int timeout, bool userTransaction, DataMap parameters)
        {
            Run(connectionStringCode, procedureName, timeout, userTransaction, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// A timeout of -1 keeps the connection's default; userTransaction runs the call in a transaction.
        /// </summary>
        private static void Run(string connectionStringCode, string procedureName, int timeout, bool userTransaction, DataMap parameters, Action<NpgsqlCommand> action)
        {
            string connectionString = ApplicationContext.ConfigurationManager.GetConnectionString(connectionStringCode)
                ?? throw new InvalidOperationException($"No connection string is configured for the code '{connectionStringCode}'.");
            string[] names = parameters?.Keys.ToArray() ?? Array.Empty<string>();
            string text = $"SELECT * FROM {procedureName}({string.Join(", ", names.Select((name, i) => $"{name} => @p{i}"))})";
            DateTime startTime = DateTime.Now;
            Stopwatch watch = Stopwatch.StartNew();

            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (NpgsqlTransaction transaction = userTransaction ? connection.BeginTransaction() : null)
                using (var command = new NpgsqlCommand(text, connection, transaction))
                {
                    if (timeout >= 0)
                        command.CommandTimeout = timeout;
                    for (int i = 0; i < names.Length; i++)
                        command.Parameters.AddWithValue($"p{i}", parameters[names[i]] ?? DBNull.Value);
                    action(command);
                    transaction?.Commit();
                }
            }

            ServiceProvider.GetService<IPersisterStatementLogger>()?.Log(new PersisterStatementLogItem(text, startTime, watch.Elapsed));
        }
    }
}

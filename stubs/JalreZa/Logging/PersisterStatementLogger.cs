// Stands in for the JalreZa framework: the log of the statements that the persister ran.
using System;
using System.Collections.Generic;

namespace JalreZa.Logging
{
    public interface IPersisterStatementLogger
    {
        int Count { get; }

        PersisterStatementLogItem[] GetLog();

        void Log(PersisterStatementLogItem item);
    }

    /// <summary>
    /// One statement: what ran, when and how long.
    /// </summary>
    [Serializable]
    public sealed class PersisterStatementLogItem
    {
        public PersisterStatementLogItem(string statement, DateTime startTime, TimeSpan duration)
        {
            Statement = statement;
            StartTime = startTime;
            Duration = duration;
        }

        public string Statement { get; }

        public DateTime StartTime { get; }

        public TimeSpan Duration { get; }
    }

    /// <summary>
    /// Keeps every statement logged to it.
    /// </summary>
    public sealed class PersisterStatementLogger : IPersisterStatementLogger
    {
        private readonly List<PersisterStatementLogItem> _items = new List<PersisterStatementLogItem>();

        public int Count
        {
            get
            {
                lock (_items)
                    return _items.Count;
            }
        }

        public PersisterStatementLogItem[] GetLog()
        {
            lock (_items)
                return _items.ToArray();
        }

        public void Log(PersisterStatementLogItem item)
        {
            lock (_items)
                _items.Add(item);
        }
    }
}

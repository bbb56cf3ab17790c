/*
 * Keeps the on-disk queue of unsent exception reports. Each report is serialized to its own file
 * in an "Exceptions" folder under the configured application data directory. An Exceptions.xml
 * index holds one "Exception" element per file. Get loads every entry not marked Processing and
 * then marks those entries, so another Get skips them until Update clears the mark. AddNew saves a
 * new report file and appends its entry. FinishProcessing drops the entries and files of Done or
 * Cancel requests and unmarks the rest. Notifications raised on background threads are posted
 * through NotifyOperation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Transport.Client;

namespace JalreZa.Library.ExceptionReporting
{
    [Serializable]
    public sealed class ExceptionReportRequestCollection : BusinessListBase<ExceptionReportRequestCollection, ExceptionReportRequest>
    {
        /// <summary>
        /// These fields are not serialized. They are set only by Fetch and FinishProcessing on the
        /// original instance, so a deserialized copy has null paths and a false flag.
        /// </summary>
        [NonSerialized]
        private String _exceptionsPath;
        [NonSerialized]
        private String _exceptionsFilePath;
        /// <summary>
        /// Until FinishProcessing sets this flag, AddNew marks new entries Processing because this
        /// list already holds them. Afterwards new entries stay unmarked, so the next Get picks
        /// them up.
        /// </summary>
        [NonSerialized]
        private Boolean _finishedProcessing;
        /// <summary>
        /// When null, notifications are raised on whatever thread changed the list.
        /// </summary>
        [NonSerialized]
        private AsyncOperation _notifyOperation;

        public String ExceptionsPath { get { return _exceptionsPath; } }
        /// <summary>
        /// Both values are recomputed by scanning the list on every read. OnCollectionChanged
        /// raises change events for both after each structural change.
        /// </summary>
        public Boolean HasPendingRequests { get { return this.Any(i => i.State == ExceptionReportRequestStateType.Pending); } }
        public Boolean HasProcessingRequests { get { return this.Any(i => i.State == ExceptionReportRequestStateType.Processing); } }

        public AsyncOperation NotifyOperation
        {
            get { return _notifyOperation; }
            set { _notifyOperation = value; }
        }

        /// <summary>
        /// Order matters: the report file is written first, then the index entry, and the request
        /// joins the list only after both succeed. A failure therefore leaves the list unchanged,
        /// but a report file written before an index failure stays on disk. A
        /// SerializationException passes through unchanged, which QueuingExceptionReporter catches
        /// and ignores. Any other error is wrapped with a fixed message prefix and kept as the
        /// inner exception.
        /// </summary>
        public ExceptionReportRequest AddNew(ExceptionReport exceptionReport)
        {
            ExceptionReportRequest request = ExceptionReportRequest.New(exceptionReport);

            try
            {
                if (!Directory.Exists(_exceptionsPath))
                {
                    Directory.CreateDirectory(_exceptionsPath);
                }

                // CreateNew throws IOException if a file with this random name already exists,
                // rather than replacing another report.
                using (FileStream stream = new FileStream(Path.Combine(_exceptionsPath, request.FileName), FileMode.CreateNew, FileAccess.Write))
                {
                    ServiceProvider.GetService<ISerializationFormatter>().Serialize(stream, exceptionReport);
                }

                // If the index is missing or cannot be parsed, it restarts as an empty Exceptions
                // root, and any entries in an unreadable index are dropped when it is saved.
                Boolean exists = File.Exists(_exceptionsFilePath);
                Boolean mustCreateFile = !exists;

                using (FileStream stream = new FileStream(_exceptionsFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    XmlDocument document = new XmlDocument();
                    // Without a resolver, loading does not fetch external resources such as DTDs.
                    document.XmlResolver = null;

                    if (exists)
                    {
                        try
                        {
                            document.Load(stream);
                        }
                        catch
                        {
                            mustCreateFile = true;
                        }
                    }

                    if (mustCreateFile)
                    {
                        document.LoadXml("<Exceptions />");
                    }

                    XmlElement element = document.CreateElement("Exception");
                    request.Update(element);

                    if (!_finishedProcessing)
                    {
                        element.SetAttribute("Processing", JalreZa.Data.XmlConvert.ToString(true));
                    }

                    document.DocumentElement.AppendChild(element);
                    // Rewinding and truncating before the save makes the file hold only the new
                    // document. Without SetLength(0), a shorter document would leave bytes of the
                    // old one at the end.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.SetLength(0);
                    document.Save(stream);
                }
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Chybu se nepodařilo uložit: " + ex.Message, ex);
            }

            Add(request);
            return request;
        }

        /// <summary>
        /// Update swallows every error, so the flag is set even when the index could not be
        /// written.
        /// </summary>
        internal void FinishProcessing()
        {
            Update();
            _finishedProcessing = true;
        }

        protected override void OnChildChanged(ChildChangedEventArgs e)
        {
            // Background threads, such as the reporter's upload task started with
            // Task.Factory.StartNew, post through the operation so handlers run on its context.
            // Other threads call the base directly.
            if (Thread.CurrentThread.IsBackground && _notifyOperation != null)
            {
                _notifyOperation.Post(OnChildChangedCallback, e);
            }
            else
            {
                base.OnChildChanged(e);
            }
        }

        /// <summary>
        /// Calls the base, not the override, so the event is not posted again.
        /// </summary>
        private void OnChildChangedCallback(Object state)
        {
            base.OnChildChanged((ChildChangedEventArgs)state);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (Thread.CurrentThread.IsBackground && _notifyOperation != null)
            {
                _notifyOperation.Post(OnCollectionChangedCallback, e);
            }
            else
            {
                base.OnCollectionChanged(e);
            }

            // HasPendingRequests and HasProcessingRequests are derived from the list contents, so
            // every change except Move raises both. These calls go through OnPropertyChanged and
            // are posted in the same way.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    OnPropertyChanged(nameof(HasPendingRequests));
                    OnPropertyChanged(nameof(HasProcessingRequests));
                    break;
            }
        }

        private void OnCollectionChangedCallback(Object state)
        {
            base.OnCollectionChanged((NotifyCollectionChangedEventArgs)state);
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            if (Thread.CurrentThread.IsBackground && _notifyOperation != null)
            {
                _notifyOperation.Post(OnPropertyChangedCallback, propertyName);
            }
            else
            {
                base.OnPropertyChanged(propertyName);
            }
        }

        private void OnPropertyChangedCallback(Object state)
        {
            String propertyName = state as String;
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Fetch sets both paths, so an instance built any other way would have null paths.
        /// </summary>
        internal static ExceptionReportRequestCollection Get()
        {
            ExceptionReportRequestCollection requests = new ExceptionReportRequestCollection();
            requests.Fetch();
            return requests;
        }

        private ExceptionReportRequestCollection()
        {
        }

        private ExceptionReportRequestCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private void Fetch()
        {
            _exceptionsPath = Path.Combine(ApplicationContext.ConfigurationManager.GetValue<String>("ApplicationDataDirectory"), "Exceptions");
            _exceptionsFilePath = Path.Combine(_exceptionsPath, "Exceptions.xml");

            // Without an index, the list stays empty and no error is raised.
            if (File.Exists(_exceptionsFilePath))
            {
                try
                {
                    using (FileStream stream = new FileStream(_exceptionsFilePath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        XmlDocument document = new XmlDocument();
                        document.XmlResolver = null;
                        document.Load(stream);
                        // Selects entries with no Processing attribute or with 'false'. For
                        // example, an entry with Processing="true" is skipped. The literal must
                        // match what JalreZa.Data.XmlConvert writes for false in Update.
                        XmlElement[] elements = document.SelectNodes("/Exceptions/Exception[not(@Processing) or @Processing = 'false']").Cast<XmlElement>().ToArray();

                        using (CollectionChangedBatch())
                        {
                            foreach (XmlElement element in elements)
                            {
                                Add(ExceptionReportRequest.Get(element));
                                // Marking each loaded entry and saving means a second Get before
                                // FinishProcessing loads nothing.
                                element.SetAttribute("Processing", JalreZa.Data.XmlConvert.ToString(true));
                            }
                        }

                        // Every error is swallowed, including a failed save after items were
                        // added. The list can then hold requests whose Processing mark never
                        // reached the file.
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.SetLength(0);
                        document.Save(stream);
                    }
                }
// Nechci, aby to házelo výjimky - jak při otevírání,
// tak při editaci souboru (nedostatek oprávnění atp.).
                catch
                {
                }
            }
        }

        /// <summary>
        /// For each request in the list: Done or Cancel removes its index entry and deletes its
        /// report file. Any other state (Pending, Processing, Error) keeps the entry with
        /// Processing set to false, so the next Get loads it again. Entries that match no request
        /// in the list are left as they are.
        /// </summary>
        private void Update()
        {
            try
            {
                if (!Directory.Exists(_exceptionsPath))
                {
                    Directory.CreateDirectory(_exceptionsPath);
                }

                Boolean exists = File.Exists(_exceptionsFilePath);
                Boolean mustCreateFile = !exists;

                using (FileStream stream = new FileStream(_exceptionsFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;

                    if (exists)
                    {
                        try
                        {
                            document.Load(stream);
                        }
                        catch
                        {
                            mustCreateFile = true;
                        }
                    }

                    // With a missing or unreadable index, no entry is found, so only the report
                    // files of finished requests are deleted.
                    if (mustCreateFile)
                    {
                        document.LoadXml("<Exceptions />");
                    }

                    IEnumerable<XmlElement> elements = document.SelectNodes("/Exceptions/Exception").Cast<XmlElement>();
                    List<XmlElement> removedElements = new List<XmlElement>();

                    foreach (ExceptionReportRequest item in this)
                    {
                        Boolean isRemoved = item.State == ExceptionReportRequestStateType.Cancel || item.State == ExceptionReportRequestStateType.Done;
                        // Entries are matched by FileName. An entry lacking that attribute throws
                        // here, and the outer catch then abandons the whole write.
                        XmlElement existingElement = elements.FirstOrDefault(i => i.Attributes["FileName"].Value == item.FileName);

                        if (existingElement != null)
                        {
                            if (isRemoved)
                            {
                                removedElements.Add(existingElement);
                            }
                            else
                            {
                                existingElement.SetAttribute("Processing", JalreZa.Data.XmlConvert.ToString(false));
                            }
                        }

                        // The report file is deleted even when no index entry matched, and
                        // deletion errors are ignored.
                        if (isRemoved)
                        {
                            try
                            {
                                File.Delete(Path.Combine(_exceptionsPath, item.FileName));
                            }
// Nechci, aby to házelo výjimky - jak při otevírání,
// tak při editaci souboru (nedostatek oprávnění atp.).
                            catch
                            {
                            }
                        }
                    }

                    foreach (XmlElement element in removedElements)
                    {
                        document.DocumentElement.RemoveChild(element);
                    }

                    // Same rewind-and-truncate step as in AddNew, so no stale bytes remain after
                    // the save.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.SetLength(0);
                    document.Save(stream);
                }
            }
// Nechci, aby to házelo výjimky - jak při otevírání,
// tak při editaci souboru (nedostatek oprávnění atp.).
            catch
            {
            }
        }
    }
}

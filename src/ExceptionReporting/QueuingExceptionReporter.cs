using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Services;
using System.Threading;

namespace JalreZa.Library.ExceptionReporting
{
    /// <summary>
    /// Nahlašuje chybu do fronty a informuje aplikaci o nutnosti ji postupně přenášet
    /// na server (toto musí volající zajistit).
    /// </summary>
    public sealed class QueuingExceptionReporter : IExceptionReporter
    {
        /// <summary>
        /// Serializační objekt.
        /// </summary>
        private ISerializationFormatter _serializationFormatter;
        /// <summary>
        /// Příznak, je-li odesílání aktivní.
        /// </summary>
        private Boolean _processing;
        /// <summary>
        /// Nastavený příznak, je-li přenos dokončen.
        /// </summary>
        private Boolean _finishedProcessing;
        /// <summary>
        /// Objekt, přes který se dá požádat o zrušení přenosu.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Synchronizační objekt.
        /// </summary>
        private Object _processingLock = new Object();
        /// <summary>
        /// Synchronizační objekt.
        /// </summary>
        private Object _stateLock = new Object();

        /// <summary>
        /// Aktuální seznam hlášení o chybách.
        /// </summary>
        private ExceptionReportRequestCollection _requests = ExceptionReportRequestCollection.Get();

        /// <summary>
        /// Vytvoří instanci objektu.
        /// </summary>
        /// <param name="serializationFormatter">Serializační objekt.</param>
        public QueuingExceptionReporter(ISerializationFormatter serializationFormatter)
        {
            _serializationFormatter = serializationFormatter;
        }

        /// <summary>
        /// Aktuální seznam hlášení o chybách.
        /// </summary>
        public ExceptionReportRequestCollection Requests { get { return _requests; } }

        /// <summary>
        /// Zaznamená výjimku do fronty.
        /// </summary>
        /// <param name="exceptionReport">Výjimka.</param>
        public void Report(ExceptionReport exceptionReport)
        {
            if (exceptionReport == null) throw new ArgumentNullException(nameof(exceptionReport));

            try
            {
                lock (_stateLock) _requests.AddNew(exceptionReport);
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
            }

            Report();
        }

        /// <summary>
        /// Nastartuje asynchronní služby pro hlášení chyb.
        /// </summary>
        public void Report()
        {
            // Once processing is finished, no more uploads start. Reports can still be queued to
            // disk.
            if (_finishedProcessing) return;

            // The flag under the lock lets only one worker loop run at a time; later calls return
            // at once.
            lock (_processingLock)
            {
                if (_processing) return;
                _processing = true;
            }

            ExceptionReportRequest request = null;

            lock (_stateLock)
            {
                request = _requests.FirstOrDefault(i => i.State == ExceptionReportRequestStateType.Pending);
            }

            if (request != null)
            {
                lock (_processingLock)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                // The token is taken right after it is created, while _cancellationTokenSource is
                // still set.
                CancellationToken token = _cancellationTokenSource.Token;

                Task.Factory.StartNew(() =>
                {
                    // Requests are uploaded one by one until none is Pending, cancellation is
                    // asked for, or a request ends in Error. Stopping at the first error prevents
                    // a retry loop over requests that keep failing.
                    while (request != null)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        DoReport(request);

                        lock (_stateLock)
                        {
                            if (request.State == ExceptionReportRequestStateType.Error) break;
                            request = _requests.FirstOrDefault(i => i.State == ExceptionReportRequestStateType.Pending);
                        }
                    }

                    // The token source is cleared and the flag reset, so a later Report or Restart
                    // can start a new loop.
                    lock (_processingLock)
                    {
                        _cancellationTokenSource = null;
                        _processing = false;
                    }

                    // A report queued after the last search found the flag still set, so the
                    // queue is looked at once more.
                    if (request == null) Report();
                });
            }
            else
            {
                lock (_processingLock)
                {
                    _processing = false;
                }

                // A report queued after the search above found the flag still set, so it is
                // started here.
                lock (_stateLock)
                {
                    request = _requests.FirstOrDefault(i => i.State == ExceptionReportRequestStateType.Pending);
                }

                if (request != null) Report();
            }
        }

        /// <summary>
        /// Hlásí jednu výjimku.
        /// </summary>
        /// <param name="request">Požadavek na hlášení výjimky.</param>
        private void DoReport(ExceptionReportRequest request)
        {
            // Only a Pending request is claimed. Switching it to Processing under the lock keeps
            // Cancel from marking it while it uploads.
            lock (_stateLock)
            {
                if (request.State != ExceptionReportRequestStateType.Pending)
                {
                    return;
                }

                request.SetState(ExceptionReportRequestStateType.Processing);
            }

            try
            {
                String filePath = Path.Combine(_requests.ExceptionsPath, request.FileName);

                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    ExceptionReportUploadCommand.Execute((ExceptionReport)_serializationFormatter.Deserialize(stream));
                }

                // The request is marked Done even if deleting its file fails. A later Update then
                // tries the delete again.
                try
                {
                    File.Delete(filePath);
                }
// Nechci, aby to házelo výjimky - jak při otevírání,
// tak při editaci souboru (nedostatek oprávnění atp.).
                catch
                {
                }

                lock (_stateLock)
                {
                    request.SetState(ExceptionReportRequestStateType.Done);
                }
            }
            catch (Exception ex)
            {
                lock (_stateLock)
                {
                    request.SetState(ExceptionReportRequestStateType.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Ukončí zadané požadavky na hlášení chyb (jen je označí zrušením, nezastavuje je).
        /// </summary>
        /// <param name="requests">Požadavky na hlášení chyb.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="requests"/> je <b>null</b>.</exception>
        public void Cancel(params ExceptionReportRequest[] requests)
        {
            if (requests == null) throw new ArgumentNullException(nameof(requests));

            lock (_stateLock)
            {
                foreach (ExceptionReportRequest item in requests)
                {
                    // Only Pending requests are cancelled. One already Processing finishes its
                    // upload.
                    if (item.State == ExceptionReportRequestStateType.Pending)
                    {
                        item.SetState(ExceptionReportRequestStateType.Cancel);
                    }
                }
            }
        }

        /// <summary>
        /// Ukončí zpracování každého požadavku.
        /// </summary>
        public void Cancel()
        {
            lock (_processingLock)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Obnoví hlášení zadaných chyb.
        /// </summary>
        /// <param name="requests">Požadavky na hlášení chyb.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="requests"/> je <b>null</b>.</exception>
        public void Restart(params ExceptionReportRequest[] requests)
        {
            if (requests == null) throw new ArgumentNullException(nameof(requests));

            lock (_stateLock)
            {
                foreach (ExceptionReportRequest item in requests)
                {
                    // Only Error or Cancel requests go back to Pending. Done and Processing are
                    // left unchanged.
                    if (item.State == ExceptionReportRequestStateType.Error || item.State == ExceptionReportRequestStateType.Cancel)
                    {
                        item.SetState(ExceptionReportRequestStateType.Pending);
                    }
                }
            }

            Report();
        }

        /// <summary>
        /// Označí výjimky jako zpracované a uloží tento stav.
        /// </summary>
        public void FinishProcessing()
        {
            _requests.FinishProcessing();
            _finishedProcessing = true;
        }
    }
}

/*
 * Exercises exception reporting end to end: reporters that store a report at once, in the
 * background or through a queue kept on disk, and the two persisters that write reports to the
 * database. It also covers the data portal list and the commands that read and remove reports.
 * Each test gives its reports unique messages from NewMessage, so StoredAsync, which lists the
 * "TESTS" application's reports by message, finds only that test's rows. Background and queued
 * work is awaited by polling with WaitUntilAsync. Tests that swap the exception persister or a
 * configuration value put it back, because both are process-wide.
 */
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Library.ExceptionReporting;
using JalreZa.Serialization.Mobile;
using JalreZa.Services;
using Xunit;
using static JalreZa.Library.Tests.Reports;

namespace JalreZa.Library.Tests
{
    public class ExceptionReportingTests
    {
        /// <summary>
        /// Folder where the queuing reporter keeps its queue, under the ApplicationDataDirectory
        /// configuration value; the tests expect an Exceptions.xml index there.
        /// </summary>
        private static readonly string ExceptionsPath = Path.Combine(ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationDataDirectory"), "Exceptions");

        /// <summary>
        /// Wraps a fresh InvalidOperationException so that its unique message is what StoredAsync
        /// later searches for.
        /// </summary>
        private static ExceptionReport NewReport(string message) => new ExceptionReport(new InvalidOperationException(message));

        [Fact]
        public async Task DirectAndBackgroundReportersStoreTheReportOnTheServer()
        {
            string direct = NewMessage("direct"), background = NewMessage("background");

            new DirectExceptionReporter().Report(NewReport(direct));
            new AsyncExceptionReporter().Report(NewReport(background));

            // The direct reporter is expected to have stored its report by the time Report
            // returns, so one query is enough, while the background report is polled until exactly
            // one row appears.
            Assert.Single(await StoredAsync(direct));
            ExceptionReportInfo[] stored = null;
            await WaitUntilAsync(async () => (stored = await StoredAsync(background)).Length == 1);
            // The info row does not hold the whole report, so the full report is downloaded by its
            // ID to compare the message.
            ExceptionReport report = await ExceptionReportDownloadCommand.ExecuteAsync(stored[0].IDExceptionReport);
            Assert.Equal(background, report.ExceptionInfo.Message);
            // "TESTS" is the application code that the tests expect on every report they store.
            Assert.Equal("TESTS", stored[0].ApplicationCode);
        }

        [Fact]
        public async Task QueuedReportsAreLeftOnDiskPickedUpCancelledRestartedAndFinished()
        {
            // Deleting the queue folder makes the test start with no requests left over from
            // earlier runs.
            if (Directory.Exists(ExceptionsPath))
                Directory.Delete(ExceptionsPath, true);
            string first = NewMessage("first"), second = NewMessage("second");

            var earlier = new QueuingExceptionReporter(new MobileFormatter());
            // The first reporter is told to finish before anything is reported, so its two reports
            // are expected to stay queued on disk without reaching the server, as the empty
            // StoredAsync result checks.
            earlier.FinishProcessing();
            earlier.Report(NewReport(first));
            earlier.Report(NewReport(second));
            Assert.Empty(await StoredAsync(first, second));

            var reporter = new QueuingExceptionReporter(new MobileFormatter());
            // A new reporter reloads the queue left on disk, in the order the reports were made.
            Assert.Equal(new[] { first, second }, reporter.Requests.Select(r => r.Message));
            ExceptionReportRequest firstRequest = reporter.Requests[0], secondRequest = reporter.Requests[1];
            // Cancelling the second request before Report starts processing leaves it in Cancel
            // while the first one runs to Done.
            reporter.Cancel(secondRequest);
            reporter.Report();
            await WaitUntilAsync(() => firstRequest.State == ExceptionReportRequestStateType.Done);
            Assert.Equal(ExceptionReportRequestStateType.Cancel, secondRequest.State);

            // Restart puts the cancelled request back; Report is called on every poll so that the
            // restarted request gets picked up.
            reporter.Restart(secondRequest);
            await WaitUntilAsync(() =>
            {
                reporter.Report();
                return secondRequest.State == ExceptionReportRequestStateType.Done;
            });
            Assert.Equal(2, (await StoredAsync(first, second)).Length);

            reporter.FinishProcessing();
            // After finishing, a fresh reporter sees no requests and only the index file is left
            // in the folder, so finished requests leave no other files behind.
            Assert.Empty(new QueuingExceptionReporter(new MobileFormatter()).Requests);
            Assert.Equal(new[] { "Exceptions.xml" }, Directory.GetFiles(ExceptionsPath).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ReportsThatComeQuicklyAreAllUploaded()
        {
            if (Directory.Exists(ExceptionsPath))
                Directory.Delete(ExceptionsPath, true);
            // Three hundred reports made in a loop without waiting check that none are lost when
            // reports arrive faster than they are uploaded.
            string[] messages = Enumerable.Range(0, 300).Select(i => NewMessage("quick")).ToArray();

            var reporter = new QueuingExceptionReporter(new MobileFormatter());
            foreach (string message in messages)
                reporter.Report(NewReport(message));

            // Polls until every request is Done, then counts the stored rows against the 300
            // messages.
            await WaitUntilAsync(() => reporter.Requests.All(r => r.State == ExceptionReportRequestStateType.Done));
            Assert.Equal(messages.Length, (await StoredAsync(messages)).Length);
            reporter.FinishProcessing();
        }

        [Fact]
        public void UnreadableIndexIsReplacedWhenTheNextReportIsQueued()
        {
            if (Directory.Exists(ExceptionsPath))
                Directory.Delete(ExceptionsPath, true);
            Directory.CreateDirectory(ExceptionsPath);
            // An index that is not XML must not block the reporter: it starts with no requests,
            // and the next queued report writes a new index that a fresh reporter can read.
            File.WriteAllText(Path.Combine(ExceptionsPath, "Exceptions.xml"), "not xml");
            string message = NewMessage("after a broken index");

            var reporter = new QueuingExceptionReporter(new MobileFormatter());
            Assert.Empty(reporter.Requests);
            // Finishing first keeps the new report queued on disk instead of uploaded, so the
            // fresh reporter below finds it as its single request.
            reporter.FinishProcessing();
            reporter.Report(NewReport(message));

            Assert.Equal(message, new QueuingExceptionReporter(new MobileFormatter()).Requests.Single().Message);
        }

        [Fact]
        public async Task FailedQueuedUploadStopsInErrorAndIsRestarted()
        {
            string message = NewMessage("failing");
            var persister = ServiceProvider.GetService<IExceptionPersister>();
            // The connection code is set to "Unconfigured" only around the constructor, so the
            // registered persister is built with it and the error note is expected to name it;
            // clearing it afterwards leaves later lookups unchanged.
            ApplicationContext.ConfigurationManager.SetValue("ExceptionReportingConnectionStringCode", "Unconfigured");
            ServiceProvider.RegisterService<IExceptionPersister>(new DefaultExceptionPersister(new XmlExceptionReportFormatter(), new NpgsqlPersister()));
            ApplicationContext.ConfigurationManager.SetValue("ExceptionReportingConnectionStringCode", null);
            var reporter = new QueuingExceptionReporter(new MobileFormatter());
            try
            {
                reporter.Report(NewReport(message));
                ExceptionReportRequest request = reporter.Requests.Single(r => r.Message == message);
                // The upload is expected to fail and leave the request in Error, with the failure
                // text in StateNote.
                await WaitUntilAsync(() => request.State == ExceptionReportRequestStateType.Error);
                Assert.Contains("Unconfigured", request.StateNote);

                // With the working persister back, restarting the request on each poll lets it
                // finish and be stored once.
                ServiceProvider.RegisterService(persister);
                await WaitUntilAsync(() =>
                {
                    reporter.Restart(request);
                    return request.State == ExceptionReportRequestStateType.Done;
                });
                Assert.Single(await StoredAsync(message));
            }
            finally
            {
                // The original persister is registered again even when an assertion fails, because
                // the service provider is shared by every test.
                ServiceProvider.RegisterService(persister);
                reporter.FinishProcessing();
            }
        }

        [Fact]
        public void DefaultPersisterKeepsTextTaggedWithTheApplication()
        {
            var persister = new DefaultExceptionPersister(new XmlExceptionReportFormatter(), new NpgsqlPersister());
            string message = NewMessage("default");

            persister.Insert(NewReport(message));
            // MessageList and MessageExists select the report by its message; only the ID and
            // application code columns are requested.
            DataMap row = persister.FetchInfoList(new DataMapping[] { "IDExceptionReport", "ApplicationCode" }, new DataMap { { "MessageList", message }, { "MessageExists", true } }).Single();
            int id = (int)row["IDExceptionReport"];

            Assert.Equal("TESTS", row["ApplicationCode"]);
            Assert.Equal(message, persister.Fetch(id).ExceptionInfo.Message);
            // The raw data column of the default store is expected to come back as text.
            Assert.IsType<string>(new NpgsqlPersister().Fetch("Avalanche", "pExceptionReport_Data_S", -1, null, new DataMap { { "IDExceptionReport", id } }).Single()["data"]);
            persister.Delete(id);
            // After Delete, fetching the same ID throws IndexOutOfRangeException, which shows the
            // row is gone.
            Assert.Throws<IndexOutOfRangeException>(() => persister.Fetch(id));
        }

        [Fact]
        public void LegacyPersisterKeepsUtf8BytesWithoutApplicationIsolation()
        {
            // Same pattern as above: the legacy persister is built while the connection code is
            // "AvalancheLegacy", and the code is cleared right after.
            ApplicationContext.ConfigurationManager.SetValue("ExceptionReportingConnectionStringCode", "AvalancheLegacy");
            var persister = new LegacyExceptionPersister(new XmlExceptionReportFormatter(), new NpgsqlPersister());
            ApplicationContext.ConfigurationManager.SetValue("ExceptionReportingConnectionStringCode", null);
            // The accented message checks that non-ASCII text survives the round trip through the
            // byte column.
            string first = NewMessage("Chyba: příliš žluťoučký kůň"), second = NewMessage("legacy");

            persister.Insert(NewReport(first));
            persister.Insert(NewReport(second));
            DataMap[] rows = persister.FetchInfoList(new DataMapping[] { "IDExceptionReport", "ApplicationCode" }, new DataMap { { "MessageList", first + "\n" + second }, { "MessageExists", true } });
            int firstId = (int)rows[0]["IDExceptionReport"];

            Assert.Equal(2, rows.Length);
            // Legacy rows carry no application code, so ApplicationCode is null on each of them.
            Assert.All(rows, r => Assert.Null(r["ApplicationCode"]));
            Assert.Equal(first, persister.Fetch(firstId).ExceptionInfo.Message);
            // Here the data column is expected as a byte array, unlike the text column of the
            // default store.
            Assert.IsType<byte[]>(new NpgsqlPersister().Fetch("AvalancheLegacy", "pExceptionReport_Data_S", -1, new DataMapping[] { "Data" }, new DataMap { { "IDExceptionReport", firstId } }).Single()["Data"]);

            persister.Delete(new[] { firstId });
            Assert.Single(persister.FetchInfoList(new DataMapping[] { "IDExceptionReport" }, new DataMap { { "MessageList", first + "\n" + second }, { "MessageExists", true } }));
            // Delete with the current time and null is expected to leave no rows at all in the
            // legacy store.
            persister.Delete(DateTime.Now, null);
            Assert.Empty(persister.FetchInfoList(new DataMapping[] { "IDExceptionReport" }, new DataMap()));
        }

        [Fact]
        public async Task ReportsAreListedLoadedAndRemovedThroughTheDataPortal()
        {
            string[] messages = { NewMessage("one"), NewMessage("two"), NewMessage("three") };
            var reporter = new DirectExceptionReporter();
            foreach (string message in messages)
                reporter.Report(NewReport(message));

            // The messages joined by newlines form one MessageList filter; with true the list
            // holds the reports having those messages, and with false, as below, the given message
            // is left out.
            ExceptionReportInfoCollection list = await ExceptionReportInfoCollection.GetAsync("TESTS", string.Join("\n", messages), true);
            Assert.Equal(messages, list.Select(i => i.Message));
            Assert.DoesNotContain((await ExceptionReportInfoCollection.GetAsync(null, messages[0], false)), i => i.Message == messages[0]);
            // Another application code finds none of these reports.
            Assert.Empty(await ExceptionReportInfoCollection.GetAsync("OTHER", string.Join("\n", messages), true));
            Assert.Contains((await ExceptionReportInfoCollection.GetAsync(null, null, false)), i => i.Message == messages[2]);

            ExceptionReportInfo lazy = list[0];
            var loaded = new TaskCompletionSource();
            lazy.PropertyChanged += (s, e) => loaded.TrySetResult();
            // ExceptionReport is null on first read; reading it is expected to start a load that
            // raises PropertyChanged, which is awaited for at most 20 seconds.
            Assert.Null(lazy.ExceptionReport);
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(messages[0], lazy.ExceptionReport.ExceptionInfo.Message);
            // EnsureExceptionReportLoaded awaits the load directly instead of waiting for the
            // event.
            await list[1].EnsureExceptionReportLoaded();
            Assert.Equal(messages[1], list[1].ExceptionReport.ExceptionInfo.Message);

            int changes = 0;
            list.CollectionChanged += (s, e) => changes++;
            // Removing two items at once is expected to raise CollectionChanged a single time;
            // this deletes nothing stored, as messages[1] is still found by StoredAsync below.
            list.RemoveAll(list.Take(2).ToArray());
            Assert.Equal(1, changes);
            Assert.Equal(new[] { messages[2] }, list.Select(i => i.Message));

            // Removes the first report by ID and the third through the batch command, so only the
            // second stays stored.
            await ExceptionReportRemoveCommand.ExecuteAsync(lazy.IDExceptionReport);
            await ExceptionReportBatchRemoveCommand.ExecuteAsync(new[] { list[0].IDExceptionReport });
            Assert.Equal(new[] { messages[1] }, (await StoredAsync(messages)).Select(i => i.Message));

            // Clearing with another application code leaves this application's report; clearing
            // with "TESTS" removes it.
            await ExceptionReportClearCommand.ExecuteAsync(DateTime.Now, "OTHER");
            Assert.Single(await StoredAsync(messages));
            await ExceptionReportClearCommand.ExecuteAsync(DateTime.Now, "TESTS");
            Assert.Empty(await StoredAsync(messages));
        }
    }
}

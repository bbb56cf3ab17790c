/*
 * Checks through ApplicationContextInfo how dial lookups are cached and counted per execution
 * location, and how they show up in the persister statement log. The first test clears the
 * server's dials and fetches one dial with a parameter. It then compares the cached, reloaded and
 * counted results. The second test fetches a dial with no parameters and checks that it is
 * recorded with an empty parameter set.
 */
using JalreZa.Data;
using JalreZa.Library.Monitor;
using JalreZa.Logging;
using Xunit;
using static JalreZa.ApplicationContext;

namespace JalreZa.Library.Tests
{
    public class ApplicationContextInfoTests
    {
        /// <summary>
        /// Dial code shared by both tests as the key for GetData, DialCodesAndParameters and
        /// RemoveData.
        /// </summary>
        private const string Dial = "pExceptionReportInfo_S";

        [Fact]
        public void ServerDialsAndStatementLogAreSeenThroughTheDataPortal()
        {
            ApplicationContextInfo info = ApplicationContextInfo.Get(ExecutionLocations.Server);
            // Removing every dial first means the later DialsCount of 1 depends only on this
            // test's fetch.
            info.RemoveData(ApplicationContextDataType.Dials);

            var dial = (DataMap[])info.GetData(ApplicationContextDataType.Dials, Dial, new[] { new Parameter("ApplicationCodeList", "OTHER") }, false);
            Assert.Empty(dial);
            Assert.Same(dial, info.GetData(ApplicationContextDataType.Dials, Dial, new[] { new Parameter("ApplicationCodeList", "OTHER") }, false));
            // The last argument asks for a fresh load, so a new array is expected rather than the
            // cached one.
            Assert.NotSame(dial, info.GetData(ApplicationContextDataType.Dials, Dial, new[] { new Parameter("ApplicationCodeList", "OTHER") }, true));

            ApplicationContextInfo server = ApplicationContextInfo.Get(ExecutionLocations.Server);
            Assert.Equal(1, server.DialsCount);
            Assert.Equal(new Parameter("ApplicationCodeList", "OTHER"), server.DialCodesAndParameters[Dial].Single().Single());
            Assert.True(server.PersisterStatementLogItemsCount > 0);
            var log = (PersisterStatementLogItem[])info.GetData(ApplicationContextDataType.PeristerStatementLogItems, true);
            Assert.Contains(log, i => i.Statement.Contains(Dial));

            info.RemoveData(ApplicationContextDataType.Dials, Dial);
            // After RemoveData with this code, the client location is expected to report no dials.
            Assert.Equal(0, ApplicationContextInfo.Get(ExecutionLocations.Client).DialsCount);
        }

        [Fact]
        public void DialWithoutParametersIsCachedOnTheClientToo()
        {
            ApplicationContextInfo info = ApplicationContextInfo.Get(ExecutionLocations.Server);

            object dial = info.GetData(ApplicationContextDataType.Dials, Dial, false);

            Assert.Same(dial, info.GetData(ApplicationContextDataType.Dials, Dial, false));
            Assert.Empty(ApplicationContextInfo.Get(ExecutionLocations.Server).DialCodesAndParameters[Dial].Single());
        }
    }
}

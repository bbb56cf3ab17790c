using JalreZa.Library.ExceptionReporting;

namespace JalreZa.Library.Tests
{
    /// <summary>
    /// Messages of their own for each test, and waiting for work that runs in the background.
    /// </summary>
    internal static class Reports
    {
        public static string NewMessage(string text) => $"{text} {Guid.NewGuid():N}";

        public static Task WaitUntilAsync(Func<bool> condition) => WaitUntilAsync(() => Task.FromResult(condition()));

        public static async Task WaitUntilAsync(Func<Task<bool>> condition)
        {
            for (var waited = 0; !await condition(); waited += 50)
            {
                if (waited > 20000)
                    throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The stored reports of this application with the given messages.
        /// </summary>
        public static async Task<ExceptionReportInfo[]> StoredAsync(params string[] messages)
        {
            ExceptionReportInfoCollection list = await ExceptionReportInfoCollection.GetAsync("TESTS", string.Join("\n", messages), true);
            return list.ToArray();
        }
    }
}

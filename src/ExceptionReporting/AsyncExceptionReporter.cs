using System;
using JalreZa.Services;
using JalreZa.ExceptionReporting;
using JalreZa.App;
using JalreZa.Data;
using JalreZa.Transport;

namespace JalreZa.Library.ExceptionReporting
{
	public sealed class AsyncExceptionReporter : IExceptionReporter
	{
		/// <summary>
		/// An async void method returns to the caller before the upload finishes, so the catch
		/// below is the only place a failed upload is seen.
		/// </summary>
		public async void Report(ExceptionReport exceptionReport)
		{
			// Failures are swallowed because reporting a failure here would start another report.
			try
			{
				await ExceptionReportUploadCommand.ExecuteAsync(exceptionReport);
			}
			catch
			{
				//Ok, this is bad! an exception in an exception!  
				//If this happens, there is no mechanism to recover because if we attempted it again, we could have an infinite loop.
			}
		}
	}
}

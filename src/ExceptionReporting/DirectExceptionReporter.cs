using JalreZa.Services;
using JalreZa.ExceptionReporting;
using JalreZa.App;
using JalreZa.Data;
using JalreZa.Transport;

namespace JalreZa.Library.ExceptionReporting
{
	public sealed class DirectExceptionReporter : IExceptionReporter
	{
		/// <summary>
		/// This blocks until the upload finishes; failures are ignored for the same reason as in
		/// the async reporter.
		/// </summary>
		public void Report(ExceptionReport exceptionReport)
		{
			try
			{
				ExceptionReportUploadCommand.Execute(exceptionReport);
			}
			catch
			{
				//Ok, this is bad! an exception in an exception!  
				//If this happens, there is no mechanism to recover because if we attempted it again, we could have an infinite loop.
			}
		}
	}
}

using System;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Business.FieldManager.PropertyMetadata;
using JalreZa.Services;
using JalreZa.ExceptionReporting;
using JalreZa.Data;
using JalreZa.Transport;
using JalreZa.Transport.Client;

namespace JalreZa.Library.ExceptionReporting
{
	[Serializable]
	public sealed class ExceptionReportDownloadCommand : CommandBase<ExceptionReportDownloadCommand>
	{
		/// <summary>
		/// This is the only input; the rest of the command holds the result on its way back.
		/// </summary>
		private static readonly IPropertyInfo<int> IDExceptionReportProperty = RegisterProperty<int>(p => p.IDExceptionReport);
		/// <summary>
		/// Gets the IDExceptionReport.
		/// </summary>
		public int IDExceptionReport
		{
			get { return ReadProperty(IDExceptionReportProperty); }
			private set { LoadProperty(IDExceptionReportProperty, value); }
		}
/// <summary>
/// Registered so the fetched report is serialized back to the client along with the command.
/// </summary>
private static readonly IPropertyInfo<ExceptionReport> ExceptionReportProperty = RegisterProperty<ExceptionReport>(p => p.ExceptionReport);
		/// <summary>
		/// Gets the exception report.
		/// </summary>
		public ExceptionReport ExceptionReport
		{
			get { return ReadProperty(ExceptionReportProperty); }
			private set { LoadProperty(ExceptionReportProperty, value); }
		}
		
		/// <summary>
		/// Executes the operation asynchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
		public static async Task<ExceptionReport> ExecuteAsync(int idExceptionReport)
		{
			// Returns the report from the instance the portal hands back, since the original
			// instance is never filled.
			var res = await DataPortal.ExecuteAsync(new ExceptionReportDownloadCommand(idExceptionReport));

			return res.ExceptionReport;

		}
		
		/// <summary>
		/// Private constructor which disallows direct instantiation.  This is because commands need to be supplied criteria
		/// in order to initialize themselves
		/// </summary>
		private ExceptionReportDownloadCommand(int idExceptionReport)
		{
			IDExceptionReport = idExceptionReport;
			/* Force use of factory methods */
		}
		
		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportDownloadCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}

		
		/// <summary>
		/// This is where you do the work on the server (or client in weird scenarios)
		/// </summary> 
		private void Execute()
		{
			
			var exceptionPersister = ServiceProvider.GetService<IExceptionPersister>();
// Fetch throws if no row exists for the id, so an unknown id ends as a failed task, not as a null.
ExceptionReport = exceptionPersister.Fetch(IDExceptionReport);
		}

		/// <summary>
		/// All commands need to override the DataPortalExecute and then run their code.
		/// </summary>
		protected override void DataPortalExecute()
		{
			Execute();
		}
	}
}

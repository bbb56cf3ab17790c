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
	public sealed class ExceptionReportRemoveCommand : CommandBase<ExceptionReportRemoveCommand>
	{
		/// <summary>
		/// Only the id travels to the server; nothing comes back apart from success or failure.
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
		/// Executes the operation asynchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
		public static Task ExecuteAsync(int idExceptionReport)
		{
			return DataPortal.ExecuteAsync(new ExceptionReportRemoveCommand(idExceptionReport));
		}
		
		/// <summary>
		/// Private constructor which disallows direct instantiation.  This is because commands need to be supplied criteria
		/// in order to initialize themselves
		/// </summary>
		private ExceptionReportRemoveCommand(int idExceptionReport)
		{
			IDExceptionReport = idExceptionReport;
			/* Force use of factory methods */
		}
		
		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportRemoveCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}

		
		/// <summary>
		/// This is where you do the work on the server (or client in weird scenarios)
		/// </summary> 
		private void Execute()
		{
			
			var exceptionPersister = ServiceProvider.GetService<IExceptionPersister>();
// Removes a single row through its own procedure; batch and date-based removal use other commands.
exceptionPersister.Delete(IDExceptionReport);
			  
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

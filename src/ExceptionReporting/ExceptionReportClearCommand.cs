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
	public sealed class ExceptionReportClearCommand : CommandBase<ExceptionReportClearCommand>
	{
		/// <summary>
		/// Reports up to this date are removed; whether the bound is inclusive is up to the stored
		/// procedure.
		/// </summary>
		private static readonly IPropertyInfo<DateTime> DateToProperty = RegisterProperty<DateTime>(p => p.DateTo);
		/// <summary>
		/// Gets the date to.
		/// </summary>
		public DateTime DateTo
		{
			get { return ReadProperty(DateToProperty); }
			private set { LoadProperty(DateToProperty, value); }
		}
		/// <summary>
		/// This is one delimited string, not a collection, and it is passed to the persister
		/// unchanged.
		/// </summary>
		private static readonly IPropertyInfo<string> ApplicationCodeListProperty = RegisterProperty<string>(p => p.ApplicationCodeList);
		/// <summary>
		/// Gets the application code list.
		/// </summary>
		public string ApplicationCodeList
		{
			get { return ReadProperty(ApplicationCodeListProperty); }
			private set { LoadProperty(ApplicationCodeListProperty, value); }
		}
		
		/// <summary>
		/// Executes the operation asynchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
		public static Task ExecuteAsync(DateTime dateTo, string applicationCodeList)
		{
			// No check is made on dateTo or the list; an empty or null list goes straight to the
			// procedure.
			return DataPortal.ExecuteAsync(new ExceptionReportClearCommand(dateTo, applicationCodeList));
		}
		
		/// <summary>
		/// Private constructor which disallows direct instantiation.  This is because commands need to be supplied criteria
		/// in order to initialize themselves
		/// </summary>
		private ExceptionReportClearCommand(DateTime dateTo, string applicationCodeList)
		{
			DateTo = dateTo;
// This is stored as given; a null list is not replaced with anything.
ApplicationCodeList = applicationCodeList;
			/* Force use of factory methods */
		}
		
		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportClearCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}

		
		/// <summary>
		/// This is where you do the work on the server (or client in weird scenarios)
		/// </summary> 
		private void Execute()
		{
			
			// This can remove many rows in one call; the persister gives it a longer timeout for
			// that reason.
			ServiceProvider.GetService<IExceptionPersister>().Delete(DateTo, ApplicationCodeList);
			  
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

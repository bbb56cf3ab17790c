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
	public sealed class ExceptionReportBatchRemoveCommand : CommandBase<ExceptionReportBatchRemoveCommand>
	{
		/// <summary>
		/// Defaults to an empty array instead of null, so the property always has a value.
		/// </summary>
		private static readonly IPropertyInfo<int[]> IDExceptionReportListProperty = RegisterProperty<int[]>(p => p.IDExceptionReportList, string.Empty, new int[0]);
		/// <summary>
		/// Gets the IDExceptionReport list.
		/// </summary>
		public int[] IDExceptionReportList
		{
			get { return ReadProperty(IDExceptionReportListProperty); }
			private set { LoadProperty(IDExceptionReportListProperty, value); }
		}
		
		/// <summary>
		/// Executes the operation asynchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
		public static Task ExecuteAsync(int[] idExceptionReportList)
		{
			// The returned task gives no result, so callers only learn whether the call completed
			// or threw.
			return DataPortal.ExecuteAsync(new ExceptionReportBatchRemoveCommand(idExceptionReportList));
		}
		
		/// <summary>
		/// Private constructor which disallows direct instantiation.  This is because commands need to be supplied criteria
		/// in order to initialize themselves
		/// </summary>
		private ExceptionReportBatchRemoveCommand(int[] idExceptionReportList)
		{
			// The array is held as given. Changing it before the portal serializes the command
			// changes which ids are deleted.
			IDExceptionReportList = idExceptionReportList;
			/* Force use of factory methods */
		}
		
		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportBatchRemoveCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}

		
		/// <summary>
		/// This is where you do the work on the server (or client in weird scenarios)
		/// </summary> 
		private void Execute()
		{
			
			// All ids go to the persister in one call, as a single batch procedure, not as one
			// delete per id.
			ServiceProvider.GetService<IExceptionPersister>().Delete(IDExceptionReportList);
			// The list is emptied after the delete so the command that returns to the client does
			// not carry the ids back.
			IDExceptionReportList = new int[0];
			  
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

using System;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Business.FieldManager.PropertyMetadata;
using JalreZa.Transport;
using JalreZa.Data;
using JalreZa.Services;
using JalreZa.ExceptionReporting;

namespace JalreZa.Library.ExceptionReporting
{
	[Serializable]
	public sealed class ExceptionReportInfo : BusinessBase<ExceptionReportInfo>
	{
		private static readonly IPropertyInfo<int> IDExceptionReportProperty = RegisterProperty<int>(p => p.IDExceptionReport);
		/// <summary>
		/// Gets the IDExceptionReport.
		/// </summary>
		public int IDExceptionReport
		{
			get { return ReadProperty(IDExceptionReportProperty); }
		}
		private static readonly IPropertyInfo<DateTime> CreateTimeProperty = RegisterProperty<DateTime>(p => p.CreateTime);
		/// <summary>
		/// Gets the create time.
		/// </summary>
		public DateTime CreateTime
		{
			get { return ReadProperty(CreateTimeProperty); }
		}
				private static readonly IPropertyInfo<string> UserNameProperty = RegisterProperty<string>(p => p.UserName);
		/// <summary>
		/// Gets the user name.
		/// </summary>
		public string UserName
		{
			get { return ReadProperty(UserNameProperty); }
		}
		private static readonly IPropertyInfo<string> MessageProperty = RegisterProperty<string>(p => p.Message);
		/// <summary>
		/// Gets the message.
		/// </summary>
		public string Message
		{
			get { return ReadProperty(MessageProperty); }
		}
private static readonly IPropertyInfo<string> ApplicationCodeProperty = RegisterProperty<string>(p => p.ApplicationCode);
		/// <summary>
		/// Gets the application code.
		/// </summary>
		public string ApplicationCode
		{
			get { return ReadProperty(ApplicationCodeProperty); }
		}

		/// <summary>
		/// This flag is UI state only. It is not loaded from the database and does not mark the
		/// object as changed.
		/// </summary>
		private static readonly IPropertyInfo<bool> IsSelectedProperty = RegisterProperty<bool>(p => p.IsSelected, new PropertyMetadata.Fetch(false), new PropertyMetadata.TrackStatus(false, false, false));
		/// <summary>
		/// Gets or sets the is selected.
		/// </summary>
		public bool IsSelected
		{
			get { return ReadProperty(IsSelectedProperty); }
			set { SetProperty(IsSelectedProperty, value); }
		}
/// <summary>
/// Excluded from fetch mappings because the full report is kept in a separate data column and
/// loaded on demand.
/// </summary>
private static readonly IPropertyInfo<ExceptionReport> ExceptionReportProperty = RegisterProperty<ExceptionReport>(p => p.ExceptionReport, new PropertyMetadata.Fetch(false));
		/// <summary>
		/// Gets the exception report.
		/// </summary>
		/// <value>The exception report.</value>
		public ExceptionReport ExceptionReport
		{
			get
			{
				// The first read starts a background load and returns the current value, which may
				// still be null. A later property change delivers the result.
				if (ShouldLoadPropertyAsync(ExceptionReportProperty))
					LoadPropertyAsync<ExceptionReport>(ExceptionReportProperty, () => ExceptionReportDownloadCommand.ExecuteAsync(IDExceptionReport));

				return  ReadProperty(ExceptionReportProperty);
			}
		}
		
		/// <summary>
		/// Ensures the inner object is loaded on this property (because if it's an offload object lazy loading won't work).
		/// </summary>
		public async Task EnsureExceptionReportLoaded()
		{
			// Only loads when the value is still missing, so repeated calls do not download again.
			if (ShouldLoadPropertyAsync<ExceptionReport>(ExceptionReportProperty))
			{
				// Marks the object busy during the download so bound views can show progress.
				using (BusyBlock)
				{
					var bob = await ExceptionReportDownloadCommand.ExecuteAsync(IDExceptionReport);
					LoadProperty(ExceptionReportProperty, bob);
					// Raised by hand because LoadProperty does not notify listeners.
					OnPropertyChanged(ExceptionReportProperty);
				}
			}
		}
		
		/// <summary>
		/// Factory used by the collection to build one child from each fetched row.
		/// </summary>
		internal static ExceptionReportInfo Get(DataMap map)
		{
			return new ExceptionReportInfo(map);
		}
	
        private ExceptionReportInfo(DataMap map)
        {
            Fetch(map);
        }
		
		private ExceptionReportInfo()
		{
			/* require use of factory methods */
		}

		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
			/* used during deserialization after the client returns from the server*/
		}

        private void Fetch(DataMap map)
        {
            FetchValues(map);
            // Marked old so fetched rows are treated as existing and not as new inserts.
            MarkOld();
        }
		

	}
}

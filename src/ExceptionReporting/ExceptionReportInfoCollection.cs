using System;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Business.FieldManager.PropertyMetadata;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Services;
using JalreZa.Transport;
using JalreZa.Transport.Client;


namespace JalreZa.Library.ExceptionReporting
{
	[Serializable]
	public sealed class ExceptionReportInfoCollection : BusinessListBase<ExceptionReportInfoCollection, ExceptionReportInfo>
	{
		/// <summary>
		/// Removed children are dropped outright instead of being kept as deleted items for a later
		/// save.
		/// </summary>
		protected override bool CompletelyRemoveChild
		{
			get
			{
				return true;
			}
		}


		public void RemoveAll(ExceptionReportInfo[] items)
		{
			// Raises a single batched change notification instead of one for each removed item.
			using (CollectionChangedBatch())
			{
				foreach (var item in items)
					Remove(item);
			}
		}

		
		[Serializable]
		private sealed class Criteria : CriteriaBase<Criteria>
		{
			
			private static readonly IPropertyInfo<string> ApplicationCodeListProperty = RegisterProperty<string>(p => p.ApplicationCodeList);
			/// <summary>
			/// Gets the ApplicationCodeList.
			/// </summary>
			public string ApplicationCodeList
			{
				get { return ReadProperty(ApplicationCodeListProperty); }
				private set { LoadProperty(ApplicationCodeListProperty, value); }
			}
			private static readonly IPropertyInfo<string> MessageListProperty = RegisterProperty<string>(p => p.MessageList);
			/// <summary>
			/// Gets the MessageList.
			/// </summary>
			public string MessageList
			{
				get { return ReadProperty(MessageListProperty); }
				private set { LoadProperty(MessageListProperty, value); }
			}
			private static readonly IPropertyInfo<bool> MessageExistsProperty = RegisterProperty<bool>(p => p.MessageExists);
			/// <summary>
			/// Gets the MessageExists.
			/// </summary>
			public bool MessageExists
			{
				get { return ReadProperty(MessageExistsProperty); }
				private set { LoadProperty(MessageExistsProperty, value); }
			}
			
			public Criteria(string applicationCodeList, string messagelist, bool messageExists)
			{
				this.ApplicationCodeList = applicationCodeList;
				this.MessageList = messagelist;
				this.MessageExists = messageExists;
			}


			/// <summary>
			/// Deserialization constructor is required because it's required by the DataPortal
			/// </summary>
			private Criteria(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
			{
				/* used during deserialization after the client returns from the server*/
			}
			
			public override DataMap GetParameters()
			{
				// With no application and no message filter, no parameters are sent at all.
				// MessageExists is then ignored, and the procedure runs with its defaults.
				if (string.IsNullOrWhiteSpace(ApplicationCodeList) && string.IsNullOrWhiteSpace(MessageList))
					return new DataMap(0);
				
				return base.GetParameters();
			}
		}
		
		/// <summary>
		/// Asynchronously fetches a list of ExceptionReportInfo entities that match a criteria or not.
		/// </summary>
		public static Task<ExceptionReportInfoCollection> GetAsync(string applicationCodeList, string messageList, bool messageExists)
		{
			return DataPortal.FetchAsync<ExceptionReportInfoCollection>(new Criteria(applicationCodeList, messageList, messageExists));
		}
		
		private ExceptionReportInfoCollection()
		{
			/* require use of factory methods */
		}

		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
		private ExceptionReportInfoCollection(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}
		
        private void Fetch(Criteria criteria)
        {
		    var persister = ServiceProvider.GetService<IExceptionPersister>();
		    // Only properties marked for fetch are requested, which leaves out IsSelected and the
		    // large report body.
		    var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
		    var parameters = criteria.GetParameters();
		    var dreader = persister.FetchInfoList(mappings, parameters);
            // Each row in the result becomes one child, built through ExceptionReportInfo.Get.
            base.Fetch(dreader, ExceptionReportInfo.Get);
        }

		protected override void DataPortalFetch(object criteria)
		{
			// The cast assumes the portal only passes the private Criteria type from GetAsync.
			Fetch((Criteria) criteria);
		}
	}
}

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

namespace JalreZa.Library.Monitor
{
	//Commands are use for CQS scenarios were we impact the client/server state but don't transfer an objects over the network.
    [Serializable]
    public sealed class ApplicationStateCommand : CommandBase<ApplicationStateCommand>
    {
        /// <summary>
        /// Registered so the value read on the server travels back to the caller inside the
        /// returned command object.
        /// </summary>
        private static readonly IPropertyInfo<string> RequiredVersionProperty = RegisterProperty<string>(p => p.RequiredVersion);
		/// <summary>
		/// Gets the required client version.
		/// </summary>
        public string RequiredVersion
        {
            get { return ReadProperty(RequiredVersionProperty); }
			private set { LoadProperty(RequiredVersionProperty, value); }
        }
		
		/// <summary>
		/// Executes the operation synchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
        public static string Execute()
        {
        	
			// The portal returns a new instance, which may have been deserialized from the server,
			// so the value must be read from the result and not from the object passed in.
			var res = DataPortal.Execute(new ApplicationStateCommand());

			// This is null or whatever the server context holds; the caller decides how to compare
			// it with its own version.
			return res.RequiredVersion;


        }

		/// <summary>
		/// Executes the operation asynchronously. The Executes are what consumer classes should use. They are statics so you don't need to instantiate or hold a reference.
		/// </summary>
		public static async Task<string> ExecuteAsync()
        {
			var res = await DataPortal.ExecuteAsync(new ApplicationStateCommand());

			return res.RequiredVersion;

		}
		
		/// <summary>
		/// Private constructor which disallows direct instantiation.
		/// </summary>
        private ApplicationStateCommand()
        {
        	/* Force use of factory methods */
        }
		
		/// <summary>
		/// Deserialization constructor is required because it's required by the DataPortal
		/// </summary>
        private ApplicationStateCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			/* used during deserialization after the client returns from the server*/
		}

		
		/// <summary>
		/// This is where you do the work on the server (or client in weird scenarios)
		/// </summary> 
        private void DoExecute()
		{

            // Runs wherever the data portal executes the command, so the version comes from that
            // side's application context.
            RequiredVersion = ApplicationContext.RequiredClientVersion;
			  

		}

		/// <summary>
		/// All commands need to override the DataPortalExecute and then run their code.
		/// </summary>
		protected override void DataPortalExecute()
		{
			// Keeps the portal entry point a thin forward so the work stays in one private method.
			DoExecute();
		}
		

    }
}

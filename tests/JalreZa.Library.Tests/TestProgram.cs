using System.Runtime.CompilerServices;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Library.Common;
using JalreZa.Library.ExceptionReporting;
using JalreZa.Logging;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Services;
using Xunit;

// FileRepository, the service registrations and the configuration are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalreZa.Library.Tests
{
    /// <summary>
    /// Does the part of a program that takes up the library: its configuration comes from
    /// App.config, and it registers its services before the library is used.
    /// </summary>
    internal static class TestProgram
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Start()
        {
            // Each run starts with an empty server storage.
            string storage = ApplicationContext.ConfigurationManager.GetValue<string>("FileStorage[Location]");
            if (Directory.Exists(storage))
                Directory.Delete(storage, true);
            Directory.CreateDirectory(storage);
            var persister = new NpgsqlPersister();
            ServiceProvider.RegisterService<IFileStorage>(new FileSystemStorage());
            ServiceProvider.RegisterService<IPersister>(persister);
            ServiceProvider.RegisterService<IPersisterStatementLogger>(new PersisterStatementLogger());
            ServiceProvider.RegisterService<ISerializationFormatter>(new MobileFormatter());
            ServiceProvider.RegisterService<IExceptionPersister>(new DefaultExceptionPersister(new XmlExceptionReportFormatter(), persister));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => FileRepository.DeleteTempDirectory();
        }
    }
}

/*
 * Stores one exception report through the server-side IExceptionPersister. Execute and
 * ExecuteAsync wrap the report in a command. When code already runs on the server, they call the
 * private Execute directly. Otherwise they hand the command to DataPortal, whose server side
 * reaches Execute through DataPortalExecute. The report travels as the command's single registered
 * property and is cleared once stored.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Services;
using JalreZa.Transport.Client;

namespace JalreZa.Library.ExceptionReporting
{
    /// <summary>
    /// Příkaz k uložení výjimky na server.
    /// </summary>
    [Serializable]
    public sealed class ExceptionReportUploadCommand : CommandBase<ExceptionReportUploadCommand>
    {
        /// <summary>
        /// Holds the report while the command travels to the server. It is set to null after
        /// insertion.
        /// </summary>
        private static IPropertyInfo<ExceptionReport> ExceptionReportProperty;

        /// <summary>
        /// Výjimka.
        /// </summary>
        public ExceptionReport ExceptionReport
        {
            get { return ReadProperty(ExceptionReportProperty); }
            private set { LoadProperty(ExceptionReportProperty, value); }
        }

        /// <summary>
        /// Uloží výjimku na server.
        /// </summary>
        /// <param name="exceptionReport">Výjimka.</param>
        public static void Execute(ExceptionReport exceptionReport)
        {
            ExceptionReportUploadCommand command = new ExceptionReportUploadCommand(exceptionReport);

            // On the server there is no portal round trip, and the report is inserted in-process.
            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
            {
                command.Execute();
            }
            else
            {
                // In QueuingExceptionReporter.DoReport, any exception escaping this call marks the
                // request Error, and its file is kept.
                DataPortal.Execute(command);
            }
        }

        /// <summary>
        /// Asynchronně uloží výjimku na server.
        /// </summary>
        /// <param name="exceptionReport">Výjimka.</param>
        public static Task ExecuteAsync(ExceptionReport exceptionReport)
        {
            ExceptionReportUploadCommand command = new ExceptionReportUploadCommand(exceptionReport);

            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
            {
                // Runs synchronously. An exception from Insert is thrown to the caller directly
                // instead of being carried by the returned task.
                command.Execute();
                return Task.CompletedTask;
            }
            else
            {
                return DataPortal.ExecuteAsync(command);
            }
        }

        /// <summary>
        /// Statický konstruktor.
        /// </summary>
        static ExceptionReportUploadCommand()
        {
            // Registered once per type, before any command is created.
            ExceptionReportProperty = RegisterProperty<ExceptionReport>(p => p.ExceptionReport);
        }

        /// <summary>
        /// Konstruktor.
        /// </summary>
        private ExceptionReportUploadCommand(ExceptionReport exceptionReport)
        {
            ExceptionReport = exceptionReport;
        }

        /// <summary>
        /// Konstruktor.
        /// </summary>
        private ExceptionReportUploadCommand(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Provede uložení výjimky na serveru.
        /// </summary>
        private void Execute()
        {
            // Uses whichever IExceptionPersister the service provider resolves, for example
            // LegacyExceptionPersister, whose Insert stores the formatted report bytes.
            ServiceProvider.GetService<IExceptionPersister>().Insert(ExceptionReport);
            // Clearing the property means the command no longer carries the report once it has
            // been stored.
            ExceptionReport = null;
        }

        /// <summary>
        /// Provede uložení výjimky na straně serveru (metodou <see cref="Execute"/>).
        /// </summary>
        protected override void DataPortalExecute()
        {
            Execute();
        }
    }
}

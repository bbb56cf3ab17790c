using System;
using System.Security.Principal;
using System.Text;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Services;

namespace JalreZa.Library.ExceptionReporting
{
    /// <summary>
    /// Implementace perzistenceho objektu pro výjimky.
    /// </summary>
    public sealed class LegacyExceptionPersister : IExceptionPersister
    {
        /// <summary>
        /// Kód souboru konfigurace připojovacích řetězců pro práci s výjimkami.
        /// </summary>
        private string _connectionStringCode;
        /// <summary>
        /// Způsob izolace zápisu do databáze.
        /// </summary>
        private IsolationType _isolationType;
        /// <summary>
        /// Formátovací objekt.
        /// </summary>
        private IExceptionReportFormatter _formatter;
        /// <summary>
        /// Perzistovací objekt pro práci s databází.
        /// </summary>
        private IPersister _persister;

        /// <summary>
        /// Vytvoří instanci objektu.
        /// </summary>
        public LegacyExceptionPersister(IExceptionReportFormatter formatter, IPersister persister)
        {
            // Falls back to the code "Avalanche" when no value is configured.
            _connectionStringCode = ApplicationContext.ConfigurationManager.GetValue<String>("ExceptionReportingConnectionStringCode", "Avalanche");
            _isolationType = ApplicationContext.ConfigurationManager.GetValue<IsolationType>("ExceptionReportingIsolationType", IsolationType.None);
            _formatter = formatter;
            _persister = persister;
        }

        /// <summary>
        /// Načte výjimku z databáze.
        /// </summary>
        /// <param name="idExceptionReport">ID požadované výjimky.</param>
        /// <returns>Výjimka.</returns>
        public ExceptionReport Fetch(int idExceptionReport)
        {
            // Throws if no row is returned. The column is read as UTF-8 bytes holding the
            // formatter's text form.
            DataMapping[] outputMappings = new DataMapping[] { "Data" };
            DataMap parameters = new DataMap { { "IDExceptionReport", idExceptionReport } };
            DataMap[] dataMapArray = _persister.Fetch(_connectionStringCode, @"pExceptionReport_Data_S", -1, outputMappings, parameters);
            string data = Encoding.UTF8.GetString((byte[])dataMapArray[0]["Data"]);
            return _formatter.Deserialize(data);
        }

        /// <summary>
        /// Načte z databáze informační data o výjimkách požadovaném množstvím a způsobem.
        /// </summary>
        /// <param name="mappings">Požadovaná výstupní data.</param>
        /// <param name="parameters">Parametry dotazu.</param>
        public DataMap[] FetchInfoList(DataMapping[] mappings, DataMap parameters)
        {
            return _persister.Fetch(_connectionStringCode, @"pExceptionReportInfo_S", -1, mappings, parameters);
        }

        /// <summary>
        /// Uloží výjimku do databáze.
        /// </summary>
        /// <param name="exceptionReport">Výjimka.</param>
        public void Insert(ExceptionReport exceptionReport)
        {
            DataMap parameters = new DataMap {
                { "CreateTime", exceptionReport.CreateTime },
                { "UserName", exceptionReport.IdentityInfo.Name },
                { "Message", exceptionReport.ExceptionInfo.Message },
                { "Data", Encoding.UTF8.GetBytes(_formatter.Serialize(exceptionReport)) }
            };

            // An application code is sent only under Application isolation; with the default None,
            // it is left out.
            if (_isolationType == IsolationType.Application)
            {
                parameters.Add("ApplicationCode", ApplicationContext.ConfigurationManager.GetValue<String>("ApplicationCode"));
            }

            // The -1 passed here and in the other calls is an argument whose meaning is defined by
            // IPersister. The clear procedure instead passes 120.
            _persister.Execute(_connectionStringCode, @"pExceptionReport_I", -1, true, parameters);
        }

        /// <summary>
        /// Vymaže výjimku se zadaným ID.
        /// </summary>
        /// <param name="idExceptionReport">ID výjimky.</param>
        public void Delete(int idExceptionReport)
        {
            DataMap parameters = new DataMap { { "IDExceptionReport", idExceptionReport } };
            _persister.Execute(_connectionStringCode, @"pExceptionReport_D", -1, true, parameters);
        }

        /// <summary>
        /// Vymaže výjimky se zadanými ID.
        /// </summary>
        /// <param name="idExceptionReportList">ID výjimek.</param>
        public void Delete(int[] idExceptionReportList)
        {
            DataMap parameters = new DataMap { { "IDExceptionReportList", idExceptionReportList } };
            _persister.Execute(_connectionStringCode, @"pExceptionReportBatch_D", -1, true, parameters);
        }

        /// <summary>
        /// Vymaže výjimky se zadaným datem modifikace a aplikací.
        /// </summary>
        /// <param name="dateTo">Datum modifikace.</param>
        /// <param name="applicationCodeList">Kód aplikací.</param>
        public void Delete(DateTime dateTo, String applicationCodeList)
        {
            DataMap parameters = new DataMap
            {
                { "DateTo", dateTo },
                { "ApplicationCodeList", applicationCodeList }
            };

            // This call passes 120 in place of -1.
            _persister.Execute(_connectionStringCode, @"pExceptionReport_Clear", 120, true, parameters);
        }
    }
}

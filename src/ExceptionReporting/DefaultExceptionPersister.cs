/*
 * Stores, reads and deletes exception reports through stored procedures on one configured
 * connection. An injected formatter turns each report into a text payload and back, and an
 * injected persister runs the calls. The connection code and isolation mode are read once, in the
 * constructor, so an existing instance keeps them even if the configuration changes later. Insert
 * sends the serialized report as "Data", and Fetch deserializes the "Data" column it gets back.
 */
using System;
using JalreZa.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Data;
using JalreZa.App;
using JalreZa.Configuration;

namespace JalreZa.Library.ExceptionReporting
{
	public sealed class DefaultExceptionPersister : IExceptionPersister
	{
		private string _connectionStringCode;
		private IsolationType _isolationType;
		private IExceptionReportFormatter _formatter;
		private IPersister _persister;

		public DefaultExceptionPersister(IExceptionReportFormatter formatter, IPersister persister)
		{
			// When a setting is not configured, the second argument is used instead: "Avalanche"
			// for the connection code and Application for the isolation mode.
			_connectionStringCode = ApplicationContext.ConfigurationManager.GetValue<string>("ExceptionReportingConnectionStringCode", "Avalanche");
			_isolationType = ApplicationContext.ConfigurationManager.GetValue<IsolationType>("ExceptionReportingIsolationType", IsolationType.Application);
			_formatter = formatter;
			_persister = persister;
		}


		public ExceptionReport Fetch(int idExceptionReport)
		{
			var returnValue = _persister.Fetch(_connectionStringCode, "pExceptionReport_Data_S", timeout: -1, mappings: new DataMapping[] { "Data" }, parameters: new DataMap { { "IDExceptionReport", idExceptionReport } });
			// Only the first returned row is read. If no row comes back, the indexing throws
			// instead of returning null.
			var data = (string) returnValue[0]["Data"];
			return _formatter.Deserialize(data);
		}

		public DataMap[] FetchInfoList(DataMapping[] mappings, DataMap parameters)
		{
			return _persister.Fetch(_connectionStringCode, "pExceptionReportInfo_S", timeout: -1, mappings: mappings, parameters: parameters);
		}


		public void Insert(ExceptionReport exceptionReport)
		{
			var parameters = new DataMap
			{
				{"CreateTime", exceptionReport.CreateTime},
				{"UserName", exceptionReport.IdentityInfo.Name},
				{"Message", exceptionReport.ExceptionInfo.Message},
				{"Data", _formatter.Serialize(exceptionReport)}
			};
			// The current ApplicationCode is added only under Application isolation. In any other
			// mode the procedure gets no application code.
			if (_isolationType == IsolationType.Application)
				parameters.Add("ApplicationCode", ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationCode"));

			_persister.Execute(_connectionStringCode, "pExceptionReport_I", timeout: -1, userTransaction: true, parameters: parameters);
		}

		public void Delete(int idExceptionReport)
		{
			_persister.Execute(_connectionStringCode, "pExceptionReport_D", timeout: -1, userTransaction: true, parameters: new DataMap { { "IDExceptionReport", idExceptionReport } });
		}


		public void Delete(int[] idExceptionReportList)
		{
			_persister.Execute(_connectionStringCode, "pExceptionReportBatch_D", timeout: -1, userTransaction: true, parameters: new DataMap { { "IDExceptionReportList", idExceptionReportList } });
		} 

		public void Delete(DateTime dateTo, string applicationCodeList)
		{
			// The clear operation uses a 120 second timeout, while every other call here passes
			// -1.
			_persister.Execute(_connectionStringCode, "pExceptionReport_Clear", timeout: 120, userTransaction: true, parameters: new DataMap { { "DateTo", dateTo }, { "ApplicationCodeList", applicationCodeList } });
		}
	}
}

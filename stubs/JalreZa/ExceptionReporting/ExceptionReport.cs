// Stands in for the JalreZa framework: exception reports, their reporters, formatters and persisters.
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using JalreZa.Data;

namespace JalreZa.ExceptionReporting
{
    /// <summary>
    /// A report of an exception: when, whose and what.
    /// </summary>
    [Serializable]
    public sealed class ExceptionReport
    {
        /// <summary>
        /// Reports the exception now, as the current user's.
        /// </summary>
        public ExceptionReport(Exception exception)
            : this(DateTime.Now, new IdentityInfo(ApplicationContext.User.Identity.Name), new ExceptionInfo(exception.Message))
        {
        }

        public ExceptionReport(DateTime createTime, IdentityInfo identityInfo, ExceptionInfo exceptionInfo)
        {
            CreateTime = createTime;
            IdentityInfo = identityInfo;
            ExceptionInfo = exceptionInfo;
        }

        public DateTime CreateTime { get; }

        public IdentityInfo IdentityInfo { get; }

        public ExceptionInfo ExceptionInfo { get; }
    }

    [Serializable]
    public sealed class IdentityInfo
    {
        public IdentityInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [Serializable]
    public sealed class ExceptionInfo
    {
        public ExceptionInfo(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public interface IExceptionReporter
    {
        void Report(ExceptionReport exceptionReport);
    }

    public interface IExceptionReportFormatter
    {
        string Serialize(ExceptionReport exceptionReport);

        ExceptionReport Deserialize(string data);
    }

    /// <summary>
    /// Stores and reads reports.
    /// </summary>
    public interface IExceptionPersister
    {
        ExceptionReport Fetch(int idExceptionReport);

        DataMap[] FetchInfoList(DataMapping[] mappings, DataMap parameters);

        void Insert(ExceptionReport exceptionReport);

        void Delete(int idExceptionReport);

        void Delete(int[] idExceptionReportList);

        void Delete(DateTime dateTo, string applicationCodeList);
    }

    /// <summary>
    /// Writes a report as one XML element.
    /// </summary>
    public sealed class XmlExceptionReportFormatter : IExceptionReportFormatter
    {
        public string Serialize(ExceptionReport exceptionReport)
        {
            return new XElement("ExceptionReport",
                new XAttribute("CreateTime", System.Xml.XmlConvert.ToString(exceptionReport.CreateTime, XmlDateTimeSerializationMode.RoundtripKind)),
                new XElement("Identity", new XAttribute("Name", exceptionReport.IdentityInfo.Name ?? string.Empty)),
                new XElement("Exception", new XAttribute("Message", exceptionReport.ExceptionInfo.Message ?? string.Empty)))
                .ToString(SaveOptions.DisableFormatting);
        }

        public ExceptionReport Deserialize(string data)
        {
            XElement report = XElement.Parse(data);
            return new ExceptionReport(
                System.Xml.XmlConvert.ToDateTime((string)report.Attribute("CreateTime"), XmlDateTimeSerializationMode.RoundtripKind),
                new IdentityInfo((string)report.Element("Identity").Attribute("Name")),
                new ExceptionInfo((string)report.Element("Exception").Attribute("Message")));
        }
    }
}

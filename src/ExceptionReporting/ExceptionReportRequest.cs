/*
 * Represents one queued exception report as a business object. New builds it from a live report,
 * using a random ".bin" file name, the current time, the current user name and the exception
 * message. Get rebuilds it from an "Exception" XML element, and Update writes those four values
 * back into such an element. After creation, only the state and its note change, through SetState,
 * and a request read back from XML always starts as Pending. Change notifications raised on a
 * background thread are posted through the parent collection's NotifyOperation, so handlers run on
 * that operation's context.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Transport.Client;

namespace JalreZa.Library.ExceptionReporting
{
    [Serializable]
    public sealed class ExceptionReportRequest : BusinessBase<ExceptionReportRequest>
    {
        private static IPropertyInfo<string> FileNameProperty;
        private static IPropertyInfo<DateTime> CreateTimeProperty;
        private static IPropertyInfo<string> UserNameProperty;
        private static IPropertyInfo<string> MessageProperty;
        private static IPropertyInfo<ExceptionReportRequestStateType> StateProperty;
        private static IPropertyInfo<string> StateNoteProperty;

        public string FileName { get { return ReadProperty(FileNameProperty); } }
        public DateTime CreateTime { get { return ReadProperty(CreateTimeProperty); } }
        public string UserName { get { return ReadProperty(UserNameProperty); } }
        public string Message { get { return ReadProperty(MessageProperty); } }

        public ExceptionReportRequestStateType State
        {
            get { return ReadProperty(StateProperty); }
            private set { SetProperty(StateProperty, value); }
        }

        public string StateNote
        {
            get { return ReadProperty(StateNoteProperty); }
            private set { SetProperty(StateNoteProperty, value); }
        }

        /// <summary>
        /// The note is assigned before the state, so a handler reacting to a State change, such as
        /// an Error set by the reporter, already reads the matching note. Omitting the note resets
        /// it to null.
        /// </summary>
        internal void SetState(ExceptionReportRequestStateType state, string stateNote = null)
        {
            StateNote = stateNote;
            State = state;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            // The parent is cast to ExceptionReportRequestCollection only on a background thread,
            // because the && short-circuits. On any other thread the parent is not touched.
            if (Thread.CurrentThread.IsBackground && ((ExceptionReportRequestCollection)(object)Parent).NotifyOperation != null)
            {
                ((ExceptionReportRequestCollection)(object)Parent).NotifyOperation.Post(OnPropertyChangedCallback, propertyName);
            }
            else
            {
                base.OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Runs on the posted context and calls the base directly, so the notification is not
        /// posted a second time.
        /// </summary>
        private void OnPropertyChangedCallback(Object state)
        {
            String propertyName = state as String;
            base.OnPropertyChanged(propertyName);
        }

        internal static ExceptionReportRequest New(ExceptionReport exceptionReport)
        {
            ExceptionReportRequest request = new ExceptionReportRequest();
            request.Create(exceptionReport);
            return request;
        }

        internal static ExceptionReportRequest Get(XmlElement element)
        {
            return new ExceptionReportRequest(element);
        }

        /// <summary>
        /// Registers the six properties once per type. All of them except FileName take their
        /// display name from the library resources.
        /// </summary>
        static ExceptionReportRequest()
        {
            FileNameProperty = RegisterProperty<String>(p => p.FileName);
            CreateTimeProperty = RegisterProperty<DateTime>(p => p.CreateTime, Library.Properties.Resources.ExceptionReportRequest_CreateTime);
            UserNameProperty = RegisterProperty<String>(p => p.UserName, Library.Properties.Resources.ExceptionReportRequest_UserName);
            MessageProperty = RegisterProperty<String>(p => p.Message, Library.Properties.Resources.ExceptionReportRequest_Message);
            StateProperty = RegisterProperty<ExceptionReportRequestStateType>(p => p.State, Library.Properties.Resources.ExceptionReportRequest_State);
            StateNoteProperty = RegisterProperty<String>(p => p.StateNote, Library.Properties.Resources.ExceptionReportRequest_StateNote);
        }

        private ExceptionReportRequest(XmlElement element)
        {
            Fetch(element);
        }

        private ExceptionReportRequest()
        {
            /* Force use of factory methods. */
        }

        /// <summary>
        /// Serialization constructor that restores the registered property values through the base
        /// class.
        /// </summary>
        private ExceptionReportRequest(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Each request gets its own random file name under the collection's exceptions folder.
        /// AddNew opens that file with FileMode.CreateNew, so a clash with an existing name fails
        /// instead of overwriting. CreateTime is local time, matching the Local mode used in the
        /// XML.
        /// </summary>
        private void Create(ExceptionReport exceptionReport)
        {
            String userName = ApplicationContext.User.Identity.Name;
            LoadProperty(FileNameProperty, Path.GetRandomFileName() + ".bin");
            LoadProperty(CreateTimeProperty, DateTime.Now);
            LoadProperty(UserNameProperty, userName);
            LoadProperty(MessageProperty, exceptionReport.ExceptionInfo.Message);
            LoadProperty(StateProperty, ExceptionReportRequestStateType.Pending);
        }

        /// <summary>
        /// All four attributes must be present, because a missing one makes Attributes[...] return
        /// null and .Value throw. State is not stored in the XML, so a reloaded request is Pending
        /// again.
        /// </summary>
        private void Fetch(XmlElement element)
        {
            LoadProperty(FileNameProperty, element.Attributes["FileName"].Value);
            // Round-trips with Update, which writes CreateTime through XmlConvert.ToString in
            // Local mode.
            LoadProperty(CreateTimeProperty, XmlConvert.ToDateTime(element.Attributes["CreateTime"].Value, XmlDateTimeSerializationMode.Local));
            LoadProperty(UserNameProperty, element.Attributes["UserName"].Value);
            LoadProperty(MessageProperty, element.Attributes["Message"].Value);
            LoadProperty(StateProperty, ExceptionReportRequestStateType.Pending);
            MarkOld();
        }

        /// <summary>
        /// Writes only the four identifying values. The Processing attribute and any removal of the
        /// entry are handled by the collection.
        /// </summary>
        internal void Update(XmlElement element)
        {
            element.SetAttribute("FileName", ReadProperty(FileNameProperty));
            element.SetAttribute("CreateTime", XmlConvert.ToString(ReadProperty(CreateTimeProperty), XmlDateTimeSerializationMode.Local));
            element.SetAttribute("UserName", ReadProperty(UserNameProperty));
            element.SetAttribute("Message", ReadProperty(MessageProperty));
            MarkOld();
        }
    }
}

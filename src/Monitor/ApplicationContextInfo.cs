using System;
using System.Collections;
using System.Security.Principal;
using System.Collections.Generic;
using JalreZa.Data;
using JalreZa.Logging;
using JalreZa.Services;
using JalreZa.Caching;
using JalreZa.Transport.Client;
using JalreZa.Serialization;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System.Runtime.Serialization;

namespace JalreZa.Library.Monitor
{
    /// <summary>
    /// Represents the context of the current application.
    /// </summary>
    [Serializable]
    public sealed class ApplicationContextInfo : BusinessBase<ApplicationContextInfo>
    {
        /// <summary>
        /// The location is not serialized and stays at Server after a data-portal round trip; Get
        /// sets it after the fetch returns.
        /// </summary>
        [NonSerialized]
        private ApplicationContext.ExecutionLocations _executionLocation = ApplicationContext.ExecutionLocations.Server;

        /// <summary>
        /// Stands in for a null parameter of data other than dials, because the dictionaries below
        /// cannot use null as a key. Every such lookup and store shares this one instance.
        /// </summary>
        private static readonly object _emptyParameterKey = new object();
        /// <summary>
        /// Stands in for a null dial parameter: the dials' dictionaries take only Parameter[] keys,
        /// and the server reads a null parameter as an empty list too.
        /// </summary>
        private static readonly Parameter[] _emptyDialParameters = new Parameter[0];

        /// <summary>
        /// Creates an instance of the object.
        /// </summary>
        private ApplicationContextInfo()
        { }

        private ApplicationContextInfo(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Local cache of fetched values, grouped by data type, then code, then parameter. It is
        /// never serialized and starts empty on each deserialized copy.
        /// </summary>
        [NonSerialized]
        private Dictionary<ApplicationContextDataType, Dictionary<string, IDictionary>> _data = null;
        /// <summary>
        /// Dictionary hashes from the sending process are not valid after deserialization, so the
        /// dictionary must rebuild itself before lookups work.
        /// </summary>
        protected override void OnDeserialized()
        {
            base.OnDeserialized();

            // Force rehashing of Dictionaries
            DialCodesAndParameters.OnDeserialization(null);
        }

        #region Properties

        /// <summary>
        /// Gets the number of all dial groups and commands cached on the server.
        /// </summary>
        private static readonly IPropertyInfo<int> DialsCountProperty = 
            RegisterProperty<int>((ApplicationContextInfo p) => p.DialsCount);
        /// <summary>
        /// Gets the number of all dial groups and commands cached on the server.
        /// </summary>
        public int DialsCount
        {
            get => ReadProperty(DialsCountProperty);
            private set => LoadProperty(DialsCountProperty, value);
        }

        /// <summary>
        /// Gets a collection of all cached dial codes and their parameters available on the server.
        /// </summary>
        private static readonly IPropertyInfo<Dictionary<string, Parameter[][]>> DialCodesAndParametersProperty = 
            RegisterProperty<Dictionary<string, Parameter[][]>>((ApplicationContextInfo p) => p.DialCodesAndParameters);
        /// <summary>
        /// Gets a collection of all cached dial codes and their parameters available on the server.
        /// </summary>
        public Dictionary<string, Parameter[][]> DialCodesAndParameters
        {
            get => ReadProperty(DialCodesAndParametersProperty);
            private set => LoadProperty(DialCodesAndParametersProperty, value);
        }


        /// <summary>
        /// Gets the number of all queued persister log item count.
        /// </summary>
        private static readonly IPropertyInfo<int> PersisterStatementLogItemsCountProperty = 
            RegisterProperty<int>((ApplicationContextInfo p) => p.PersisterStatementLogItemsCount);
        /// <summary>
        /// Gets the number of all queued persister log items count.
        /// </summary>
        public int PersisterStatementLogItemsCount
        {
            get => ReadProperty(PersisterStatementLogItemsCountProperty);
            private set => LoadProperty(PersisterStatementLogItemsCountProperty, value);
        }

        #endregion

        #region Methods

        #region Get Data

        /// <summary>
        /// Reads only the local cache and never calls the server. It returns null when there is no
        /// entry, so a stored null looks the same as a missing entry.
        /// </summary>
        private object GetData(ApplicationContextDataType dataType, string code, object parameter)
        {
            if (parameter == null)
                parameter = dataType == ApplicationContextDataType.Dials ? _emptyDialParameters : _emptyParameterKey;

            if (_data == null)
                return null;

            return _data.ContainsKey(dataType)
                && _data[dataType].ContainsKey(code)
                && _data[dataType][code].Contains(parameter) ? _data[dataType][code][parameter] : null;
        }

        /// <summary>
        /// An empty code selects the entry for the whole data type rather than one dial.
        /// </summary>
        public object GetData(ApplicationContextDataType dataType, bool refresh)
        {
            return GetData(dataType, string.Empty, refresh);
        }
        /// <summary>
        /// Gets the data from cache and server.
        /// </summary>
        /// <param name="dataType">Data type.</param>
        /// <param name="refresh">True to get fresh copy of date to local cache.</param>
        /// <returns>The data</returns>
        public object GetData(ApplicationContextDataType dataType, string code, bool refresh)
        {
            return GetData(dataType, code, null, refresh);
        }
        /// <summary>
        /// Gets the data from cache and server.
        /// </summary>
        /// <param name="dataType">Data type.</param>
        /// <param name="refresh">True to get fresh copy of date to local cache.</param>
        /// <returns>The data</returns>
        public object GetData(ApplicationContextDataType dataType, string code, object parameter, bool refresh)
        {
            object result = GetData(dataType, code, parameter);
            // Goes to the server when asked to refresh or on a cache miss. A null result is never
            // cached, so each call retries.
            if (refresh || result == null)
            {
                result = GetDataCommand.Execute(_executionLocation, dataType, code, parameter);
                if (result != null)
                {
                    SetData(dataType, code, parameter, result);
                }
            }
            return result;
        }

        #region Remove Data

        public void RemoveData(ApplicationContextDataType dataType)
        {
            RemoveData(dataType, string.Empty);
        }
        /// <summary>
        /// Clears the given type of data context information from the cache and server.
        /// </summary>
        /// <param name="dataType">Data type.</param>
        public void RemoveData(ApplicationContextDataType dataType, string code)
        {
            // Remove acts only where the command runs. Entries in the local _data cache stay in
            // place and can still be returned by GetData unless refresh is true.
            RemoveDataCommand.Execute(_executionLocation, dataType, code);
        }
        #endregion

        /// <summary>
        /// Builds any missing level of the cache, then overwrites the value under the parameter
        /// key.
        /// </summary>
        private void SetData(ApplicationContextDataType dataType, string code, object parameter, object data)
        {
            if (parameter == null)
                parameter = dataType == ApplicationContextDataType.Dials ? _emptyDialParameters : _emptyParameterKey;

            if (_data == null)
                _data = new Dictionary<ApplicationContextDataType, Dictionary<string, IDictionary>>();

            if (!_data.ContainsKey(dataType))
                _data.Add(dataType, new Dictionary<string, IDictionary>());

            if (!_data[dataType].ContainsKey(code))
            {
                switch (dataType)
                {
                    case ApplicationContextDataType.Dials:                        
                        // Dial parameters are arrays, which compare by reference by default. A
                        // structural comparer lets two arrays with equal elements hit the same
                        // entry.
                        _data[dataType].Add(code, new Dictionary<Parameter[], object>(new ArrayStructuralEqualityComparer<Parameter>()));
                        break;
                    default:
                        _data[dataType].Add(code, new Dictionary<object, object>());
                        break;
                }
            }
            
            // Any existing value for the same type, code and parameter is replaced.
            _data[dataType][code][parameter] = data;
        }
        #endregion

        /// <summary>
        /// Get <see cref="ApplicationContextInfo"/> from the server and returns instance configured to run in <paramref name="executionLocation"/>.
        /// </summary>
        /// <param name="executionLocation">Configures to run in <paramref name="executionLocation"/> and all consecutive requests will be handled w/ the same behavior.</param>
        public static ApplicationContextInfo Get(ApplicationContext.ExecutionLocations executionLocation)
        {
            ApplicationContextInfo result;
            // Client runs the fetch in this process without the data portal; any other location
            // fetches through the portal.
            if (executionLocation == ApplicationContext.ExecutionLocations.Client)
            {
                result = new ApplicationContextInfo();
                result.Fetch();
            }
            else
                result = DataPortal.Fetch<ApplicationContextInfo>();
            // Set after the fetch, so later GetData and RemoveData calls use the same location as
            // the initial fetch.
            result._executionLocation = executionLocation;
            return result;
        }

        #region Fetch methods

        /// <summary>
        /// Retrieves the dials and parameters on server assembly sense last fetch.
        /// </summary>
        private void Fetch()
        {
            DialsCount = DialCache.DialsCount;
            DialCodesAndParameters = DialCache.GetDialCodesAndParameters();
            // Falls back to 0 when no statement logger is registered.
            PersisterStatementLogItemsCount = Services.ServiceProvider.GetService<IPersisterStatementLogger>()?.Count ?? 0;
        }

        protected override void DataPortalFetch(object criteria)
        {
            Fetch();
        }

        #endregion

        [Serializable]
        private sealed class GetDataCommand : CommandBase<GetDataCommand>
        {
            /// <summary>
            /// Gets the type of data to retrieve.
            /// </summary>
            private static readonly IPropertyInfo<ApplicationContextDataType> DataTypeProperty = 
                RegisterProperty<ApplicationContextDataType>((GetDataCommand p) => p.DataType);
            /// <summary>
            /// Gets the type of data to retrieve.
            /// </summary>
            public ApplicationContextDataType DataType
            {
                get => ReadProperty(DataTypeProperty);
                private set => LoadProperty(DataTypeProperty, value);
            }

            /// <summary>
            /// Gets a string representing the dial code which should be retrieved from server cache.
            /// </summary>
            private static readonly IPropertyInfo<string> CodeProperty = 
                RegisterProperty<string>((GetDataCommand p) => p.Code);
            /// <summary>
            /// Gets a string representing the dial code which should be retrieved from server cache.
            /// </summary>
            public string Code
            {
                get => ReadProperty(CodeProperty);
                private set => LoadProperty(CodeProperty, value);
            }


            /// <summary>
            /// Gets a dial parameters which should be retrieved from server cache or <see langword="null"/>if not applicable.
            /// </summary>
            public object Parameter
            {
                get; private set;
            }

            /// <summary>
            /// Gets data requested retrieved from the server cache or restore from logs.
            /// </summary>
            public object Result
            {
                get; private set;
            }

            /// <summary>
            /// With Client the command runs in-process. Otherwise it is sent through the data
            /// portal and the returned copy carries the Result.
            /// </summary>
            public static object Execute(ApplicationContext.ExecutionLocations executionLocation, ApplicationContextDataType dataType, string code, object parameter)
            {
                GetDataCommand command = new GetDataCommand(dataType, code, parameter);
                if (executionLocation == ApplicationContext.ExecutionLocations.Client)
                    command.Execute();
                else
                    command = DataPortal.Execute<GetDataCommand>(command);
                return command.Result;
            }

            private GetDataCommand(ApplicationContextDataType dataType, string code, object parameter)
            {
                DataType = dataType;
                Code = code;
                Parameter = parameter;
            }

            private GetDataCommand(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }

            #region Serialization

            /// <summary>
            /// Parameter and Result are plain properties, so they are written by hand along with
            /// their runtime type names. Null values are left out.
            /// </summary>
            protected override void OnGetState(SerializationInfo info)
            {
                base.OnGetState(info);
                if (Parameter != null)
                {
                    info.AddValue("Parameter", Parameter);
                    // The assembly-qualified type name lets OnSetState check the type before
                    // reading the value.
                    info.AddValue("ParameterType", Parameter.GetType().AssemblyQualifiedName);
                }
                if (Result != null)
                {
                    info.AddValue("Result", Result);
                    info.AddValue("ResultType", Result.GetType().AssemblyQualifiedName);
                }
            }

            protected override void OnSetState(SerializationInfo info)
            {
                base.OnSetState(info);
                var nameSet = info.GetNameSet();
                if (nameSet.Contains("Parameter"))
                {
                    // Only a type assignable to Parameter[] is accepted for the parameter.
                    Parameter = info.GetValue("Parameter", ResolveType(info.GetString("ParameterType"), typeof(Parameter[])));
                }
                if (nameSet.Contains("Result"))
                {
                    // Result may be only the type returned by DialCache.GetDial or
                    // PersisterStatementLogItem[]. Any other recorded type throws.
                    Result = info.GetValue("Result", ResolveType(info.GetString("ResultType"),
                        StaticTypeOf(() => DialCache.GetDial(string.Empty, new Parameter[0])),
                        typeof(PersisterStatementLogItem[])));
                }
            }

            /// <summary>
            /// Returns the static return type of the lambda without invoking it, so GetDial is
            /// never called here.
            /// </summary>
            private static Type StaticTypeOf<T>(Func<T> call) => typeof(T);

            /// <summary>
            /// Returns the named type only when it can be assigned to one of the expected types. A
            /// missing name, an unresolvable name or an unexpected type throws
            /// SerializationException.
            /// </summary>
            private static Type ResolveType(string typeName, params Type[] expectedTypes)
            {
                Type type = string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
                if (type != null)
                {
                    foreach (Type expected in expectedTypes)
                    {
                        if (expected.IsAssignableFrom(type))
                            return type;
                    }
                }
                throw new SerializationException($"Type '{typeName}' is not expected in {nameof(GetDataCommand)} state.");
            }

            #endregion

            #region Server side execution

            private void Execute()
            {
                switch (DataType)
                {
                    case ApplicationContextDataType.Dials:
                        // A null or non-array parameter is treated as an empty parameter list.
                        Result = DialCache.GetDial(Code, Parameter as Parameter[] ?? new Parameter[0]);
                        break;
                    case ApplicationContextDataType.PeristerStatementLogItems:
                        // Returns an empty array when no logger is registered, so the result is
                        // never null and does get cached.
                        PersisterStatementLogItem[] data = Services.ServiceProvider.GetService<IPersisterStatementLogger>()?.GetLog() ?? new PersisterStatementLogItem[0];
                        Result = data;
                        break;
                }
            }

            protected override void DataPortalExecute()
            {
                Execute();
            }

            #endregion
        }

        [Serializable]
        private sealed class RemoveDataCommand : CommandBase<RemoveDataCommand>
        {
            /// <summary>
            /// Gets the type of data to remove.
            /// </summary>
            private static readonly IPropertyInfo<ApplicationContextDataType> DataTypeProperty = 
                RegisterProperty<ApplicationContextDataType>((RemoveDataCommand p) => p.DataType);
            /// <summary>
            /// Gets the type of data to remove.
            /// </summary>
            public ApplicationContextDataType DataType
            {
                get => ReadProperty(DataTypeProperty);
                private set => LoadProperty(DataTypeProperty, value);
            }

            /// <summary>
            /// Gets a string representing the dial code which should be removed from server cache.
            /// </summary>
            private static readonly IPropertyInfo<string> CodeProperty = 
                RegisterProperty<string>((RemoveDataCommand p) => p.Code);
            /// <summary>
            /// Gets a string representing the dial code which should be removed from server cache.
            /// </summary>
            public string Code
            {
                get => ReadProperty(CodeProperty);
                private set => LoadProperty(CodeProperty, value);
            }

            /// <summary>
            /// Execute given server cache context action w/ <paramref name="executionLocation"/>
            /// </summary>
            /// <param name="executionLocation">Command execution location.</param>
            /// <param name="dataType">Type of data to remove.</param>
            /// <param name="code">Dial code (used only for <see cref="ApplicationContextDataType.Dials"/>).</param>
            public static void Execute(ApplicationContext.ExecutionLocations executionLocation, ApplicationContextDataType dataType, string code)
            {
                RemoveDataCommand result = new RemoveDataCommand(dataType, code);
                if (executionLocation == ApplicationContext.ExecutionLocations.Client)
                    result.Execute();
                else
                    result = DataPortal.Execute<RemoveDataCommand>(result);
            }

            private RemoveDataCommand(ApplicationContextDataType datatype, string code)
            {
                DataType = datatype;
                Code = code;
            }

            private RemoveDataCommand(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }

            #region Server side execution

            private void Execute()
            {
                switch (DataType)
                {
                    case ApplicationContextDataType.Dials:
                        // An empty or null code clears every dial; otherwise only the named dial
                        // is removed.
                        if (string.IsNullOrEmpty(Code))
                        {
                            DialCache.ClearDials();
                        }
                        else
                        {
                            DialCache.RemoveDial(Code);
                        }
                        break;
                }
            }

            protected override void DataPortalExecute()
            {
                Execute();
            }

            #endregion
        }

        #endregion

    }
}

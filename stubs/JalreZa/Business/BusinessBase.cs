// Stands in for the JalreZa framework: the base of editable business objects.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.Validation;

namespace JalreZa.Business
{
    /// <summary>
    /// A business object: change notices, status (new, dirty, busy, valid), rules and the list
    /// that holds it.
    /// </summary>
    [Serializable]
    public abstract class BusinessBase<T> : ObjectBase<T>, INotifyPropertyChanged, IDataErrorInfo, IDataPortalFetchable where T : BusinessBase<T>
    {
        [NonSerialized]
        private ValidationRules _validationRules;
        [NonSerialized]
        private readonly HashSet<string> _loadingProperties = new HashSet<string>();
        [NonSerialized]
        private int _busyCount;

        protected BusinessBase()
        {
        }

        protected BusinessBase(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The list that holds this object, or null.
        /// </summary>
        public IParent Parent { get; internal set; }

        public bool IsNew { get; private set; } = true;

        public bool IsDirty { get; private set; }

        public bool IsBusy => Volatile.Read(ref _busyCount) > 0;

        public bool IsValid => ValidationRules.IsValid;

        /// <summary>
        /// Keeps IsBusy true until it is disposed.
        /// </summary>
        protected IDisposable BusyBlock
        {
            get
            {
                Interlocked.Increment(ref _busyCount);
                return new BusyScope(this);
            }
        }

        /// <summary>
        /// The object's rules; AddBusinessRules fills them on first use.
        /// </summary>
        protected ValidationRules ValidationRules
        {
            get
            {
                if (_validationRules == null)
                {
                    _validationRules = new ValidationRules(this);
                    AddBusinessRules();
                }

                return _validationRules;
            }
        }

        protected void MarkOld()
        {
            IsNew = false;
            MarkClean();
        }

        protected void MarkClean()
        {
            IsDirty = false;
        }

        protected virtual void AddBusinessRules()
        {
        }

        protected void CheckRules()
        {
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Stores the value, marks the object changed and checks the object's rules as the
        /// property's TrackStatus says, and raises the change notice.
        /// </summary>
        protected void SetProperty<P>(IPropertyInfo<P> property, P value)
        {
            if (IsPropertyLoaded(property) && EqualityComparer<P>.Default.Equals(ReadProperty(property), value))
                return;

            LoadProperty(property, value);
            PropertyMetadata.TrackStatus trackStatus = property.GetMetadata<PropertyMetadata.TrackStatus>();
            if (trackStatus?.TrackDirty ?? true)
                IsDirty = true;
            if (trackStatus?.TrackValid ?? true)
                CheckRules();
            OnPropertyChanged(property);
        }

        /// <summary>
        /// Loads each fetchable registered property from the row by name.
        /// </summary>
        protected void FetchValues(DataMap map)
        {
            foreach (IPropertyInfo property in FieldProperties)
            {
                if (PropertyMetadata.IsEnabled<PropertyMetadata.Fetch>(property) && map.TryGetValue(property.Name, out object value))
                    LoadPropertyValue(property, DataMapper.ConvertValue(value, property));
            }
        }

        /// <summary>
        /// True while the value is neither loaded nor loading.
        /// </summary>
        protected bool ShouldLoadPropertyAsync<P>(IPropertyInfo<P> property)
        {
            lock (_loadingProperties)
            {
                return !IsPropertyLoaded(property) && !_loadingProperties.Contains(property.Name);
            }
        }

        /// <summary>
        /// Keeps the object busy while the value loads, then loads it and raises the change notice.
        /// </summary>
        protected async Task LoadPropertyAsync<P>(IPropertyInfo<P> property, Func<Task<P>> factory)
        {
            lock (_loadingProperties)
                _loadingProperties.Add(property.Name);
            try
            {
                using (BusyBlock)
                    LoadProperty(property, await factory());
            }
            finally
            {
                lock (_loadingProperties)
                    _loadingProperties.Remove(property.Name);
            }

            OnPropertyChanged(property);
        }

        protected void OnPropertyChanged(IPropertyInfo property)
        {
            OnPropertyChanged(property.Name);
        }

        /// <summary>
        /// Raises PropertyChanged and tells the parent list of the change.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            Parent?.OnChildChanged(this, propertyName);
        }

        protected virtual void DataPortalFetch(object criteria)
        {
        }

        void IDataPortalFetchable.Fetch(object criteria)
        {
            DataPortalFetch(criteria);
        }

        string IDataErrorInfo.Error => string.Join(Environment.NewLine, ValidationRules.GetBrokenRules(null));

        string IDataErrorInfo.this[string columnName] => string.Join(Environment.NewLine, ValidationRules.GetBrokenRules(columnName));

        private sealed class BusyScope : IDisposable
        {
            private BusinessBase<T> _owner;

            public BusyScope(BusinessBase<T> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                BusinessBase<T> owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null)
                    Interlocked.Decrement(ref owner._busyCount);
            }
        }
    }
}

// Stands in for the JalreZa framework: the field manager shared by business objects, commands and
// criteria, and the state they carry when serialized.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using JalreZa.Business.FieldManager;
using JalreZa.Serialization;

namespace JalreZa.Business
{
    /// <summary>
    /// Holds the values of the registered properties. Serialized, it writes the value of every
    /// loaded property and then calls OnGetState; the deserializing constructor reads them back,
    /// then calls OnSetState and OnDeserialized. Plain fields do not travel.
    /// </summary>
    [Serializable]
    public abstract class ObjectBase : ISerializable
    {
        [NonSerialized]
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected ObjectBase()
        {
        }

        protected ObjectBase(SerializationInfo info, StreamingContext context)
        {
            HashSet<string> names = info.GetNameSet();
            foreach (IPropertyInfo property in FieldProperties)
            {
                if (names.Contains(property.Name))
                    _values[property.Name] = info.GetValue(property.Name, property.Type);
            }

            OnSetState(info);
            OnDeserialized();
        }

        internal IPropertyInfo[] FieldProperties => PropertyInfoManager.GetRegisteredProperties(GetType());

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (IPropertyInfo property in FieldProperties)
            {
                lock (_values)
                {
                    if (_values.TryGetValue(property.Name, out object value))
                        info.AddValue(property.Name, value);
                }
            }

            OnGetState(info);
        }

        protected virtual void OnGetState(SerializationInfo info)
        {
        }

        protected virtual void OnSetState(SerializationInfo info)
        {
        }

        protected virtual void OnDeserialized()
        {
        }

        /// <summary>
        /// The value of the property; one never loaded reads as its default.
        /// </summary>
        protected P ReadProperty<P>(IPropertyInfo<P> property)
        {
            return (P)ReadPropertyValue(property);
        }

        /// <summary>
        /// Stores the value with no change notice and no change mark.
        /// </summary>
        protected void LoadProperty<P>(IPropertyInfo<P> property, P value)
        {
            LoadPropertyValue(property, value);
        }

        internal object ReadPropertyValue(IPropertyInfo property)
        {
            lock (_values)
            {
                return _values.TryGetValue(property.Name, out object value) ? value : property.DefaultValue;
            }
        }

        internal void LoadPropertyValue(IPropertyInfo property, object value)
        {
            lock (_values)
            {
                _values[property.Name] = value;
            }
        }

        internal bool IsPropertyLoaded(IPropertyInfo property)
        {
            lock (_values)
            {
                return _values.ContainsKey(property.Name);
            }
        }
    }

    /// <summary>
    /// Registers the properties of T.
    /// </summary>
    [Serializable]
    public abstract class ObjectBase<T> : ObjectBase where T : ObjectBase<T>
    {
        protected ObjectBase()
        {
        }

        protected ObjectBase(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, P>> property, string friendlyName = null, P defaultValue = default(P))
        {
            return Register(property, friendlyName, defaultValue, null);
        }

        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, P>> property, params PropertyMetadata[] metadata)
        {
            return Register(property, null, default(P), metadata);
        }

        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, P>> property, string friendlyName, params PropertyMetadata[] metadata)
        {
            return Register(property, friendlyName, default(P), metadata);
        }

        private static IPropertyInfo<P> Register<P>(Expression<Func<T, P>> property, string friendlyName, P defaultValue, PropertyMetadata[] metadata)
        {
            var name = ((MemberExpression)property.Body).Member.Name;
            var info = new PropertyInfo<P>(name, friendlyName, defaultValue, metadata);
            PropertyInfoManager.Register(typeof(T), info);
            return info;
        }
    }
}

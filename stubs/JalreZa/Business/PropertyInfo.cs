// Stands in for the JalreZa framework: descriptions of registered properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalreZa.Business.FieldManager
{
    public interface IPropertyInfo
    {
        string Name { get; }

        string FriendlyName { get; }

        Type Type { get; }

        object DefaultValue { get; }

        /// <summary>
        /// The metadata of the given type that the property was registered with, or null.
        /// </summary>
        TMetadata GetMetadata<TMetadata>() where TMetadata : Business.PropertyMetadata;
    }

    public interface IPropertyInfo<T> : IPropertyInfo
    {
        new T DefaultValue { get; }
    }

    public sealed class PropertyInfo<T> : IPropertyInfo<T>
    {
        private readonly Business.PropertyMetadata[] _metadata;

        public PropertyInfo(string name, string friendlyName, T defaultValue, Business.PropertyMetadata[] metadata)
        {
            Name = name;
            FriendlyName = string.IsNullOrEmpty(friendlyName) ? name : friendlyName;
            DefaultValue = defaultValue;
            _metadata = metadata ?? Array.Empty<Business.PropertyMetadata>();
        }

        public string Name { get; }

        public string FriendlyName { get; }

        public Type Type => typeof(T);

        public T DefaultValue { get; }

        object IPropertyInfo.DefaultValue => DefaultValue;

        public TMetadata GetMetadata<TMetadata>() where TMetadata : Business.PropertyMetadata
        {
            return _metadata.OfType<TMetadata>().FirstOrDefault();
        }
    }

    /// <summary>
    /// The properties registered for each business type.
    /// </summary>
    internal static class PropertyInfoManager
    {
        private static readonly Dictionary<Type, List<IPropertyInfo>> _properties = new Dictionary<Type, List<IPropertyInfo>>();

        internal static void Register(Type type, IPropertyInfo property)
        {
            lock (_properties)
            {
                if (!_properties.TryGetValue(type, out List<IPropertyInfo> list))
                    _properties.Add(type, list = new List<IPropertyInfo>());
                list.Add(property);
            }
        }

        /// <summary>
        /// Runs the static initializers of the type and its bases first, so that a type not yet
        /// used in this process (a copy made on the server side) has its properties registered.
        /// </summary>
        internal static IPropertyInfo[] GetRegisteredProperties(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
                RuntimeHelpers.RunClassConstructor(current.TypeHandle);

            lock (_properties)
            {
                return _properties.TryGetValue(type, out List<IPropertyInfo> list) ? list.ToArray() : Array.Empty<IPropertyInfo>();
            }
        }
    }
}

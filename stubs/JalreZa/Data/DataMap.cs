// Stands in for the JalreZa framework: rows, parameters and column mappings of stored routines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalreZa.Business;
using JalreZa.Business.FieldManager;

namespace JalreZa.Data
{
    /// <summary>
    /// Values by column or parameter name, matched without regard to case.
    /// </summary>
    [Serializable]
    public class DataMap : Dictionary<string, object>
    {
        public DataMap() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DataMap(int capacity) : base(capacity, StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// A column to read.
    /// </summary>
    public readonly struct DataMapping
    {
        public DataMapping(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static implicit operator DataMapping(string name)
        {
            return new DataMapping(name);
        }
    }

    public static class DataMapper
    {
        /// <summary>
        /// The columns of the registered properties of the object, or of a list's item type, that
        /// TMetadata does not turn off.
        /// </summary>
        public static DataMapping[] GetMappings<TMetadata>(object target) where TMetadata : PropertyMetadata
        {
            Type type = target is IBusinessList list ? list.ItemType : target.GetType();
            return PropertyInfoManager.GetRegisteredProperties(type)
                .Where(PropertyMetadata.IsEnabled<TMetadata>)
                .Select(p => new DataMapping(p.Name))
                .ToArray();
        }

        /// <summary>
        /// Converts a column value to the property's type; a database null gives the default.
        /// </summary>
        internal static object ConvertValue(object value, IPropertyInfo property)
        {
            if (value == null || value is DBNull)
                return property.DefaultValue;

            Type type = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class XmlConvert
    {
        public static string ToString(bool value)
        {
            return value ? "true" : "false";
        }
    }

    /// <summary>
    /// A named parameter value, equal to another with the same name and value.
    /// </summary>
    [Serializable]
    public sealed class Parameter : IEquatable<Parameter>
    {
        public Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }

        public bool Equals(Parameter other)
        {
            return other != null && Name == other.Name && Equals(Value, other.Value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Parameter);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Value);
        }
    }

    /// <summary>
    /// Calls stored routines on the database that the connection string of the code names.
    /// </summary>
    public interface IPersister
    {
        DataMap[] Fetch(string connectionStringCode, string procedureName, int timeout, DataMapping[] mappings, DataMap parameters);

        void Execute(string connectionStringCode, string procedureName, int timeout, bool userTransaction, DataMap parameters);
    }
}

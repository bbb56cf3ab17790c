// Stands in for the JalreZa framework: the formatter of the data portal's wire and of stored
// objects, so that what one process writes another reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace JalreZa.Serialization.Mobile
{
    /// <summary>
    /// Writes each value behind its type's assembly-qualified name: strings, primitives, dates and
    /// enums by value, arrays and dictionaries by their items, ISerializable objects by the state
    /// they give and take through their (SerializationInfo, StreamingContext) constructor, and
    /// other [Serializable] objects by their fields that are not [NonSerialized].
    /// </summary>
    public sealed class MobileFormatter : ISerializationFormatter
    {
        private static readonly StreamingContext _context = new StreamingContext(StreamingContextStates.All);

        public void Serialize(Stream serializationStream, object graph)
        {
            using (var writer = new BinaryWriter(serializationStream, Encoding.UTF8, leaveOpen: true))
                Write(writer, graph);
        }

        public object Deserialize(Stream serializationStream)
        {
            using (var reader = new BinaryReader(serializationStream, Encoding.UTF8, leaveOpen: true))
                return Read(reader);
        }

        private static void Write(BinaryWriter writer, object value)
        {
            if (value == null)
            {
                writer.Write(string.Empty);
                return;
            }

            Type type = value.GetType();
            writer.Write(type.AssemblyQualifiedName);
            switch (value)
            {
                case string text:
                    writer.Write(text);
                    break;
                case DateTime time:
                    writer.Write(time.ToBinary());
                    break;
                case Enum _:
                    writer.Write(value.ToString());
                    break;
                case decimal _:
                case object _ when type.IsPrimitive:
                    writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case Array array:
                    writer.Write(array.Length);
                    foreach (object item in array)
                        Write(writer, item);
                    break;
                case IDictionary dictionary:
                    RequireSerializable(type);
                    writer.Write(dictionary.Count);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        Write(writer, entry.Key);
                        Write(writer, entry.Value);
                    }
                    break;
                case ISerializable serializable:
                    RequireSerializable(type);
                    var info = new SerializationInfo(type, new FormatterConverter());
                    serializable.GetObjectData(info, _context);
                    writer.Write(info.MemberCount);
                    foreach (SerializationEntry entry in info)
                    {
                        writer.Write(entry.Name);
                        Write(writer, entry.Value);
                    }
                    break;
                default:
                    RequireSerializable(type);
                    foreach (FieldInfo field in GetSerializableFields(type))
                        Write(writer, field.GetValue(value));
                    break;
            }
        }

        private static object Read(BinaryReader reader)
        {
            string typeName = reader.ReadString();
            if (typeName.Length == 0)
                return null;

            Type type = Type.GetType(typeName, throwOnError: true);
            if (type == typeof(string))
                return reader.ReadString();
            if (type == typeof(DateTime))
                return DateTime.FromBinary(reader.ReadInt64());
            if (type.IsEnum)
                return Enum.Parse(type, reader.ReadString());
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(reader.ReadString(), type, CultureInfo.InvariantCulture);
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), reader.ReadInt32());
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(Read(reader), i);
                return array;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(type, nonPublic: true);
                for (int count = reader.ReadInt32(); count > 0; count--)
                    dictionary.Add(Read(reader), Read(reader));
                return dictionary;
            }
            if (typeof(ISerializable).IsAssignableFrom(type))
            {
                var info = new SerializationInfo(type, new FormatterConverter());
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string name = reader.ReadString();
                    object value = Read(reader);
                    info.AddValue(name, value, value?.GetType() ?? typeof(object));
                }

                ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
                if (constructor == null)
                    throw new SerializationException($"Type '{type}' has no deserialization constructor.");
                return constructor.Invoke(new object[] { info, _context });
            }

            object result = RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo field in GetSerializableFields(type))
                field.SetValue(result, Read(reader));
            return result;
        }

        private static void RequireSerializable(Type type)
        {
            if ((type.Attributes & TypeAttributes.Serializable) == 0)
                throw new SerializationException($"Type '{type}' is not marked as serializable.");
        }

        private static IEnumerable<FieldInfo> GetSerializableFields(Type type)
        {
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized))
                    yield return field;
            }
        }
    }
}

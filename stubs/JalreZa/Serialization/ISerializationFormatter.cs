// Stands in for the JalreZa framework: object serialization.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace JalreZa.Serialization
{
    public interface ISerializationFormatter
    {
        /// <summary>
        /// Writes the object graph; throws SerializationException for what it cannot write.
        /// </summary>
        void Serialize(Stream serializationStream, object graph);

        object Deserialize(Stream serializationStream);
    }

    public static class SerializationInfoExtensions
    {
        /// <summary>
        /// The names of the values stored in the info.
        /// </summary>
        public static HashSet<string> GetNameSet(this SerializationInfo info)
        {
            var names = new HashSet<string>();
            foreach (SerializationEntry entry in info)
                names.Add(entry.Name);
            return names;
        }
    }
}

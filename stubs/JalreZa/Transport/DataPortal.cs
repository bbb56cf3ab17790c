// Stands in for the JalreZa framework: the client side of the data portal. The data portal server
// is a host program that is not rebuilt; this stand-in runs the server side in this process but
// carries every object through its serialized state, as the wire does.
using System;
using System.IO;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Transport.Client
{
    /// <summary>
    /// The caller's object is never changed: the server works on a copy, and the caller gets a
    /// copy of the server's result. An exception on the server side reaches the caller.
    /// </summary>
    public static class DataPortal
    {
        private static readonly MobileFormatter _formatter = new MobileFormatter();

        public static T Execute<T>(T command) where T : class
        {
            return ExecuteOnServer<T>(Serialize(command));
        }

        public static Task<T> ExecuteAsync<T>(T command) where T : class
        {
            byte[] request = Serialize(command);
            return Task.Run(() => ExecuteOnServer<T>(request));
        }

        public static T Fetch<T>() where T : class
        {
            return FetchOnServer<T>(Serialize(null));
        }

        public static Task<T> FetchAsync<T>(object criteria) where T : class
        {
            byte[] request = Serialize(criteria);
            return Task.Run(() => FetchOnServer<T>(request));
        }

        private static T ExecuteOnServer<T>(byte[] request) where T : class
        {
            var command = (T)Deserialize(request);
            ((IDataPortalCommand)command).Execute();
            return (T)Deserialize(Serialize(command));
        }

        /// <summary>
        /// A new T, made through its non-public constructor, fetches itself on the server side.
        /// </summary>
        private static T FetchOnServer<T>(byte[] request) where T : class
        {
            var target = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            ((IDataPortalFetchable)target).Fetch(Deserialize(request));
            return (T)Deserialize(Serialize(target));
        }

        private static byte[] Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                _formatter.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        private static object Deserialize(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return _formatter.Deserialize(stream);
        }
    }
}

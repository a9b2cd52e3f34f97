/*
 * Writes objects to files and reads them back with BinaryFormatter, and deep-copies serializable
 * objects through an in-memory round trip.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace LormeNix.Common.Utilities
{
    public class CacheObjectFormatter
    {
        #region Methods

        public static void Serialize(string serializedObjectCachePath, object cacheObject)
        {
            FileStream file = null;
            try
            {
                var binaryFormatter = new BinaryFormatter();
                // FileMode.Create overwrites an existing file. The finally block closes the stream
                // even when serialization throws, and the exception still reaches the caller.
                file = new FileStream(serializedObjectCachePath, FileMode.Create);
                binaryFormatter.Serialize(file, cacheObject);
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                    file.Dispose();
                }
            }
        }

        public static T Deserialize<T>(string serializedObjectCachePath) where T : class
        {
            T result = null;

            FileStream file = null;
            try
            {
                var binaryFormatter = new BinaryFormatter();
                file = new FileStream(serializedObjectCachePath, FileMode.Open);
                // The as cast gives null when the stored object is not a T, instead of throwing;
                // FileMode.Open throws if the file is missing.
                result = binaryFormatter.Deserialize(file) as T;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                    file.Dispose();
                }
            }
            return result;
        }

        public static T Clone<T>(T source)
        {
            if (ReferenceEquals(source, null))
                return default(T);

            // This checks only the static type T; the round trip below still throws for any object
            // in the graph that is not serializable.
            DebugHelper.Assert(typeof(T).IsSerializable);

            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                // Rewinding is needed because the position sits at the end of the stream after
                // writing.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }

        #endregion
    }
}

/*
 * Helpers for object graphs, streams and byte arrays: a deep clone by binary serialization round
 * trip, a bounded stream copy and array concatenation.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LormeNix.Rest.Utils
{
    public static class ObjectUtils
    {
        /// <summary>
        ///     Simple way to deep clone object instance (works only with serializable types)
        /// </summary>
        /// <typeparam name="T">type of source instance</typeparam>
        /// <param name="source">source instance</param>
        /// <returns>new instance of the type <paramref name="T"/></returns>
        public static T DeepClone<T>(T source)
        {
            // A null source returns default(T) without serializing.
            if (Equals(source, null))
                return default(T);

            IFormatter formatter = new BinaryFormatter();
            Stream memoryStream = new MemoryStream();
            using (memoryStream)
            {
                // Every object in the graph must be serializable, or Serialize throws. The stream
                // is rewound so Deserialize reads from the start.
                formatter.Serialize(memoryStream, source);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(memoryStream);
            }
        }

        public static int CopyStream(Stream source, Stream dest, int count)
        {
            var buffer = new byte[0x1000];

            int readSize;
            var curr = 0;
            while (count > 0)
            {
                // Reads at most 4096 bytes per pass. A count of 10000 copies 4096, 4096, then 1808
                // bytes.
                readSize = source.Read(buffer, 0, Math.Min(buffer.Length, count));
                // The source ending early stops the copy, so the return value can be less than the
                // requested count.
                if (readSize == 0)
                    break;
                if (count < readSize)
                {
                    readSize = count;
                }
                dest.Write(buffer, 0, readSize);
                curr += readSize;
                count -= readSize;
            }
            return curr;
        }

        public static byte[] MergeArrays(byte[] firstArray, byte[] secondArray)
        {
            // The first array's bytes come first: [1,2] merged with [3] gives [1,2,3].
            var mergedArray = new byte[secondArray.Length + firstArray.Length];
            Array.Copy(firstArray, mergedArray, firstArray.Length);
            Array.Copy(secondArray, 0, mergedArray, firstArray.Length, secondArray.Length);
            return mergedArray;
        }
    }
}

using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace CaeGlobals
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// A deep copy of a [Serializable] object made by binary serialization.
        /// </summary>
        public static T DeepClone<T>(this T source)
        {
            if (source == null) return default(T);
            //
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
        /// <summary>
        /// The UTF-8 bytes of the string, one character per byte, as a command line that a program reading UTF-8
        /// gets through a single-byte code page. An ASCII string stays the same; any other character does not.
        /// </summary>
        public static string ToUTF8(this string text)
        {
            if (text == null) return null;
            return Encoding.GetEncoding(28591).GetString(Encoding.UTF8.GetBytes(text));
        }
    }
}

/*
 * Saves a model file as one gzip stream holding three binary-formatted objects in sequence: the
 * header string, the model and the history, so a reader must deserialize them in that order.
 */
using CaeModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace FileInOut.Output
{
    /// <summary>
    /// The .pmx model file: a header, the model and its command history, binary serialized and compressed.
    /// </summary>
    public static class PmxFileWriter
    {
        #region Fields

        public const string Header = "PrePoMax model file 1";

        #endregion

        #region Methods

        public static void Write(string fileName, FeModel model, object history)
        {
            // The gzip stream is disposed before the file stream, which writes its final
            // compressed data before the file closes.
            using (FileStream fileStream = File.Create(fileName))
            using (GZipStream zipStream = new GZipStream(fileStream, CompressionMode.Compress))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(zipStream, Header);
                formatter.Serialize(zipStream, model);
                formatter.Serialize(zipStream, history);
            }
        }

        #endregion
    }
}

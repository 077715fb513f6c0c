using CaeGlobals;
using CaeModel;
using FileInOut.Output;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace FileInOut.Input
{
    /// <summary>
    /// Opens a .pmx model file written by PmxFileWriter: the model and its command history.
    /// </summary>
    public static class PmxFileReader
    {
        #region Methods

        public static FeModel Read(string fileName, out object history)
        {
            using (FileStream fileStream = File.OpenRead(fileName))
            using (GZipStream zipStream = new GZipStream(fileStream, CompressionMode.Decompress))
            {
                BinaryFormatter formatter = new BinaryFormatter { Binder = new ModelFileBinder() };
                if (!(formatter.Deserialize(zipStream) is string header) || header != PmxFileWriter.Header)
                    throw new CaeException("The file '" + fileName + "' is not a PrePoMax model file of this version.");
                FeModel model = (FeModel)formatter.Deserialize(zipStream);
                history = formatter.Deserialize(zipStream);
                return model;
            }
        }

        #endregion
    }
}

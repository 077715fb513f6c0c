/*
 * Handles the screenshot request: it checks the file name and magnification, decides where the PNG
 * goes, makes sure its directory exists and asks the form to save the viewport. With no file name,
 * a unique name under a PrePoMax folder in the temporary directory is used. A relative name is
 * placed in that folder, and a rooted one is kept as it is. The reply gives the final file name
 * and its size, with isEmpty set when the file is missing or has zero bytes.
 */
using CaeGlobals;
using System;
using System.IO;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Writes the viewport to a PNG file the call names, or to a new file in the temporary directory.
    /// </summary>
    public static class RpcScreenshotMethod
    {
        public static readonly string[] Parameters = new[] { "file_name", "transparent_background", "magnification" };

        private const int MaxMagnification = 4;

        /// <summary>
        /// Returns the first problem as a message, or null when the arguments can be used; a null
        /// file name is allowed. The extension check is case-insensitive, and magnification must be
        /// from 1 to MaxMagnification, so 5 or 0 is refused.
        /// </summary>
        public static string GetArgumentError(string fileName, int magnification)
        {
            if (fileName != null)
            {
                string extension;
                try
                {
                    extension = Path.GetExtension(fileName);
                }
                catch (ArgumentException exception)
                {
                    return "The argument file_name is not a valid file name: " + exception.Message + " Nothing was done.";
                }

                if (extension.ToLower() != ".png")
                    return "The argument file_name must name a .png file, as a screenshot is written as one. Nothing was done.";
            }

            if (magnification < 1 || magnification > MaxMagnification)
                return "The argument magnification must be from 1 to " + MaxMagnification + ". Nothing was done.";

            return null;
        }

        public static string Execute(RpcRequest request, RpcServer server)
        {
            string fileName = request.GetString("file_name", null);
            bool transparentBackground = request.GetBool("transparent_background", false);
            int magnification = request.GetInt("magnification", 1);

            string argumentError = GetArgumentError(fileName, magnification);
            // Arguments are checked before any name is built or directory created, so a refused
            // call leaves nothing behind.
            if (argumentError != null) throw new RpcException(-32602, argumentError);

            // A relative name such as "shots/a.png" ends up under PrePoMax/shots in the temporary
            // directory.
            if (fileName == null)
                fileName = GetTemporaryFileName();
            else if (!Path.IsPathRooted(fileName))
                fileName = Path.Combine(GetTemporaryDirectory(), fileName);

            string directory = Path.GetDirectoryName(fileName);
            if (directory != null && directory.Length > 0 && !Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (Exception exception)
                {
                    throw new RpcException(-32602, "The directory " + directory +
                        " does not exist and could not be created: " + exception.Message);
                }
            }

            server.Form.SaveAutomationScreenshot(fileName, transparentBackground, magnification);

            // A file that is missing after the save counts as 0 bytes, which sets isEmpty.
            long length = File.Exists(fileName) ? new FileInfo(fileName).Length : 0;

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("fileName", fileName);
            writer.WriteValue("length", (double)length);
            writer.WriteValue("isEmpty", length == 0);
            writer.EndObject();
            return writer.ToString();
        }

        private static string GetTemporaryFileName()
        {
            string directory = GetTemporaryDirectory();
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // The GUID in the name keeps each screenshot without a file name in its own new file.
            return Path.Combine(directory, "viewport_" + Guid.NewGuid().ToString("N") + ".png");
        }

        private static string GetTemporaryDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "PrePoMax");
        }
    }
}

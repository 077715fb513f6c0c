/*
 * Writes and removes this process's session file, the one that RpcSessionInfoReader scans. Write
 * first makes sure the sessions directory exists, limited on Windows to the current user. It then
 * saves one JSON object named after the process id. Remove deletes that same file and ignores any
 * failure. The keys written here must match the ones Read looks up, or a session shows up with
 * empty fields or is skipped.
 */
using CaeGlobals;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    public static class RpcSessionInfoWriter
    {
        public const string ProtocolVersion = "1.0";
        private const string ApplicationFolderName = "PrePoMax";
        private const string SessionsFolderName = "sessions";

        public static string GetSessionsDirectory()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationFolderName), SessionsFolderName);
        }

        public static string GetPipeName()
        {
            // For example, process 4321 gets "PrePoMax.4321", which is unique among running
            // processes.
            return "PrePoMax." + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
        }

        public static string Write(string modelFileName, System.DateTime startTime, string endpointUrl, int port, string accessToken)
        {
            EnsureSessionsDirectory();
            Process process = Process.GetCurrentProcess();
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("processId", process.Id);
            writer.WriteValue("pipeName", GetPipeName());
            // Null values are written as "", so the reader always finds strings.
            writer.WriteValue("url", endpointUrl == null ? "" : endpointUrl);
            writer.WriteValue("port", port);
            writer.WriteValue("token", accessToken == null ? "" : accessToken);
            writer.WriteValue("protocolVersion", ProtocolVersion);
            writer.WriteValue("applicationVersion", Application.ProductVersion);
            writer.WriteValue("modelFileName", modelFileName == null ? "" : modelFileName);
            // The "s" format with the invariant culture gives a sortable timestamp that is the
            // same on every locale.
            writer.WriteValue("startTime", startTime.ToString("s", CultureInfo.InvariantCulture));
            writer.EndObject();
            string fileName = GetFileName();
            writer.SaveToFile(fileName);
            return fileName;
        }

        public static void Remove()
        {
            try
            {
                string fileName = GetFileName();
                if (File.Exists(fileName)) File.Delete(fileName);
            }
            catch { }
        }

        private static void EnsureSessionsDirectory()
        {
            string directory = GetSessionsDirectory();
            // Mono has no directory ACLs (DirectorySecurity throws NotImplementedException).
            if (Type.GetType("Mono.Runtime") != null) { Directory.CreateDirectory(directory); return; }
            FileSystemAccessRule rule = new FileSystemAccessRule(
                WindowsIdentity.GetCurrent().User,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            if (!Directory.Exists(directory))
            {
                DirectorySecurity security = new DirectorySecurity();
                // Inherited rules are dropped and not copied, so only the current user's
                // full-control rule remains. It is passed on to the files and subfolders inside.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(rule);
                Directory.CreateDirectory(directory, security);
                return;
            }
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(directory, AccessControlSections.Access);
                // A directory whose rules are already protected is left as it is.
                if (security.AreAccessRulesProtected) return;
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(rule);
                Directory.SetAccessControl(directory, security);
            }
            catch (Exception ex)
            {
                // A failure to restrict the directory is only reported; the session file is still
                // written.
                if (MessageBoxes.WriteDataToOutput != null)
                    MessageBoxes.WriteDataToOutput("The permissions of " + directory + " could not be restricted to the current user: " + ex.Message);
            }
        }

        private static string GetFileName()
        {	// A second PrePoMax keeps its own file instead of overwriting the one already there.
            string name = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".json";
            return Path.Combine(GetSessionsDirectory(), name);
        }
    }
}

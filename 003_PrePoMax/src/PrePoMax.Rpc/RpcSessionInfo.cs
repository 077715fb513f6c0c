/*
 * Lists the automation sessions that are still running by reading the JSON files in the sessions
 * directory, one per session. GetSessions parses each file with Read and checks its process with
 * IsAlive. A file whose process has gone is deleted and skipped. A file that cannot be parsed is
 * skipped but kept. Find repeats the whole scan and picks a session by process id. RpcSessionInfo
 * holds the fields read from one file and is never changed afterwards.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PrePoMax.Rpc
{
    public static class RpcSessionInfoReader
    {	// Files left behind by sessions that did not close themselves are left out: a client
        // given one of these would connect to nothing.
        public static List<RpcSessionInfo> GetSessions()
        {
            List<RpcSessionInfo> sessions = new List<RpcSessionInfo>();
            string directory = RpcSessionInfoWriter.GetSessionsDirectory();
            // A missing directory gives an empty list, not an error.
            if (!Directory.Exists(directory)) return sessions;

            string[] fileNames;
            try { fileNames = Directory.GetFiles(directory, "*.json"); }
            catch (Exception) { return sessions; }    // the directory can be approached but not listed

            foreach (string fileName in fileNames)
            {
                // Read gives null for a file that cannot be read or parsed, or that has no
                // positive process id. Such a file is skipped but not deleted, because only a dead
                // process marks a file as stale.
                RpcSessionInfo session = Read(fileName);
                if (session == null) continue;
                // The process is checked on every scan, so a session that ended between two calls
                // drops out of the next list.
                if (!IsAlive(session.ProcessId))
                {
                    RemoveStale(fileName);
                    continue;
                }
                sessions.Add(session);
            }
            return sessions;
        }

        /// <summary>
        /// Every call rescans the directory, so it can delete stale files along the way. It returns
        /// null when no live session has this process id.
        /// </summary>
        public static RpcSessionInfo Find(int processId)
        {
            foreach (RpcSessionInfo session in GetSessions())
            {
                if (session.ProcessId == processId) return session;
            }
            return null;
        }

        private static RpcSessionInfo Read(string fileName)
        {
            try
            {
                object root;
                string error;
                // A read or parse failure returns null here or through the catch below, so one
                // broken file never stops the scan of the others.
                if (!JsonReader.TryParse(File.ReadAllText(fileName), out root, out error)) return null;
                // A missing process id reads as 0 and rejects the file, since IsAlive needs a real
                // id to look up.
                int processId = JsonReader.GetInt(root, "processId", 0);
                if (processId <= 0) return null;
                // Missing string fields become "" and a missing port becomes 0, so a session built
                // here never holds null strings.
                return new RpcSessionInfo(processId,
                    JsonReader.GetString(root, "pipeName", ""),
                    JsonReader.GetString(root, "url", ""),
                    JsonReader.GetInt(root, "port", 0),
                    JsonReader.GetString(root, "token", ""),
                    JsonReader.GetString(root, "protocolVersion", ""),
                    JsonReader.GetString(root, "applicationVersion", ""),
                    JsonReader.GetString(root, "modelFileName", ""),
                    JsonReader.GetString(root, "startTime", ""));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A live process with the same id is not enough, because ids are reused: it must also be
        /// the same program as the caller. For example, id 4321 now belonging to a process with
        /// another name gives false, and the file is removed.
        /// </summary>
        private static bool IsAlive(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                using (Process current = Process.GetCurrentProcess())
                {
                    if (process.HasExited) return false;
                    // Under Mono another process is named after the runtime (mono-sgen): its command line names the program.
                    if (Type.GetType("Mono.Runtime") != null)
                        return File.ReadAllText("/proc/" + processId + "/cmdline").Contains(current.ProcessName + ".exe");
                    // The names are compared without regard to case.
                    return string.Equals(process.ProcessName, current.ProcessName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (ArgumentException) { return false; }     // the process does not exist
            catch (Exception) { return true; }              // rights to see it are missing: it may well be there
        }

        private static void RemoveStale(string fileName)
        {	// Cleaning up is only tidiness: a stale file is left out all the same.
            try { File.Delete(fileName); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Holds the values exactly as given to the constructor. When it comes from Read, absent fields
    /// are "" or 0 rather than null.
    /// </summary>
    public class RpcSessionInfo
    {
        // Fields
        private readonly int _processId;
        private readonly string _pipeName;
        private readonly string _endpointUrl;
        private readonly int _port;
        private readonly string _accessToken;
        private readonly string _protocolVersion;
        private readonly string _applicationVersion;
        private readonly string _modelFileName;
        private readonly string _startTime;

        // Properties
        public int ProcessId { get { return _processId; } }
        public string PipeName { get { return _pipeName; } }
        public string EndpointUrl { get { return _endpointUrl; } }
        public int Port { get { return _port; } }
        public string AccessToken { get { return _accessToken; } }
        public string ProtocolVersion { get { return _protocolVersion; } }
        public string ApplicationVersion { get { return _applicationVersion; } }
        public string ModelFileName { get { return _modelFileName; } }
        public string StartTime { get { return _startTime; } }

        // Constructor
        public RpcSessionInfo(int processId, string pipeName, string endpointUrl, int port, string accessToken,
            string protocolVersion, string applicationVersion, string modelFileName, string startTime)
        {
            _processId = processId;
            _pipeName = pipeName;
            _endpointUrl = endpointUrl;
            _port = port;
            _accessToken = accessToken;
            _protocolVersion = protocolVersion;
            _applicationVersion = applicationVersion;
            _modelFileName = modelFileName;
            _startTime = startTime;
        }

        /// <summary>
        /// With an empty model file name and endpoint, process 42 reads "PrePoMax &lt;version&gt;,
        /// process 42, no file, no endpoint".
        /// </summary>
        public override string ToString()
        {
            string file = string.IsNullOrEmpty(_modelFileName) ? "no file" : _modelFileName;
            string endpoint = string.IsNullOrEmpty(_endpointUrl) ? "no endpoint" : _endpointUrl;
            return "PrePoMax " + _applicationVersion + ", process " + _processId.ToString() + ", " + file + ", " + endpoint;
        }
    }
}

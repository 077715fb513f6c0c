/*
 * Serves one pipe client: Run reads one request per line as UTF-8, hands each to the server's
 * dispatcher and writes one answer line back for each request that is not a notification. Close
 * may run on another thread, as the server's Stop does: it sets the shared volatile flag and
 * disposes the stream, which ends a blocked read and with it Run. Run's finally also disposes the
 * stream, so whichever ends first, the stream is released.
 */
using CaeGlobals;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace PrePoMax.Rpc
{
    /// <summary>One connected client of the pipe.</summary>
    public class RpcSession
    {
        private readonly RpcServer _server;
        private readonly NamedPipeServerStream _stream;
        private volatile bool _isClosed;

        public bool IsClosed
        {
            get { return _isClosed; }
        }

        public RpcSession(RpcServer server, NamedPipeServerStream stream)
        {
            _server = server;
            _stream = stream;
            _isClosed = false;
        }

        /// <summary>Reads requests until the client disconnects or the pipe is closed.</summary>
        public void Run()
        {
            try
            {
                // Without a byte order mark, so the first answer line starts with the answer
                // itself.
                Encoding encoding = new UTF8Encoding(false);
                StreamReader reader = new StreamReader(_stream, encoding);
                StreamWriter writer = new StreamWriter(_stream, encoding);
                // Each answer is sent as soon as WriteLine returns instead of waiting in the
                // buffer while the client waits for it.
                writer.AutoFlush = true;
                writer.NewLine = "\n";

                while (!_isClosed)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        break;

                    if (line.Trim().Length == 0)
                        continue;

                    if (!RpcRequest.TryParse(line, out RpcRequest request, out RpcResponse parseError))
                    {
                        // An unparsable line is answered with its error when one is produced, and
                        // reading goes on with the next line.
                        if (parseError != null)
                            writer.WriteLine(parseError.Line);
                        continue;
                    }

                    // Notifications are not dispatched, except shutdown, which must still stop the
                    // server.
                    if (request.IsNotification && request.Method != "shutdown")
                        continue;

                    RpcDispatcher dispatcher = _server.GetDispatcher();
                    bool completedNormally = false;
                    // Every dispatch is bracketed by BeginDelivery and EndDelivery;
                    // completedNormally stays false when dispatching or writing the answer throws.
                    dispatcher.BeginDelivery();
                    try
                    {
                        RpcResponse response = dispatcher.Dispatch(request);

                        if (!request.IsNotification && response != null)
                            writer.WriteLine(response.Line);
                        completedNormally = true;

                        // Answered first, then stopped, as exit is.
                        if (request.Method == "shutdown" && response != null && !response.IsError)
                            _server.RequestStop();
                    }
                    finally
                    {
                        dispatcher.EndDelivery(completedNormally);
                    }
                }
            }
            catch (Exception)
            {
                // The client disconnected, or the pipe was closed.
            }
            finally
            {
                // Reached on disconnect, on any error, and after Close disposed the stream.
                _isClosed = true;
                try { _stream.Dispose(); }
                catch { }
            }
        }

        public void Close()
        {
            _isClosed = true;
            try { _stream.Dispose(); }
            catch { }
        }
    }
}

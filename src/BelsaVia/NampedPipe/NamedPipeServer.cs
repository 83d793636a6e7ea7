/*
 * Runs the server half of the pipe exchange. It blocks until a client connects to the pipe named
 * "Viking" plus this process's id. It then repeatedly writes "Waiting", reads an action line and a
 * JSON line, and passes both to the callback. The loop ends when the client disconnects or either
 * line is missing. IO errors are swallowed, and the pipe is disposed in every case.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;

namespace BelsaVia.NampedPipe
{
    public class NamedPipeServer
    {
        private NamedPipeServerStream? pipeServer;

        /// <summary>
        /// The current process id, which a client must be given to build the same pipe name.
        /// </summary>
        public string ProcessId { get { return Process.GetCurrentProcess().Id.ToString(); } }

        public void server(Action<string,string> messageRecieved)
        {
            // Allows up to four server instances under this name.
            pipeServer = new NamedPipeServerStream("Viking" + ProcessId,
                PipeDirection.InOut, 4);

            StreamReader sr = new StreamReader(pipeServer);
            StreamWriter sw = new StreamWriter(pipeServer);

            try
            {
                pipeServer.WaitForConnection();
                while (pipeServer.IsConnected)
                {
                    sw.WriteLine("Waiting");
                    sw.Flush();
                    // Blocks until the client has read the prompt, so the reads below wait only
                    // for its reply.
                    pipeServer.WaitForPipeDrain();

                    string? action = sr.ReadLine();
                    if (action == null)
                        break;
                    string? jsonstr = sr.ReadLine();
                    if (jsonstr == null)
                        break;

                    messageRecieved(action, jsonstr);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                try
                {
                    if (pipeServer.IsConnected)
                    {
                        pipeServer.Disconnect();
                    }
                }
                catch (IOException)
                {

                }
                pipeServer.Dispose();
            }
        }
    }
}

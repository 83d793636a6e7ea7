/*
 * Client half of a line-based pipe exchange: connect opens the local pipe named "Viking" plus a
 * process id, and send waits for the server's "Waiting" prompt before writing one action line and
 * one JSON line.
 */
using System.IO.Pipes;

namespace BelsaVia.NampedPipe
{
	public class NamedPipeClient
	{
		NamedPipeClientStream? pipeClient;
		public void close()
		{
		}

		public bool connect(string processId)
		{
			pipeClient = new NamedPipeClientStream(".", "Viking" + processId, PipeDirection.InOut, PipeOptions.None);
			if (!pipeClient.IsConnected)
			{
				// Waits up to 1500 milliseconds for the server, and throws instead of returning if
				// none answers.
				pipeClient.Connect(1500);
				return true;
			}
			return false;
		}

		public void send(string action, string json)
		{
			if (this.pipeClient == null)
				return;
			StreamReader sr = new StreamReader(pipeClient);
			StreamWriter sw = new StreamWriter(pipeClient);
			try
			{
				// Any reply other than the "Waiting" prompt drops the message without an error.
				if (sr.ReadLine() == "Waiting")
				{
					sw.WriteLine(action);
					sw.WriteLine(json);
					sw.Flush();
				}
				else
				    return;
			}
			catch (Exception _)
			{
				throw;
			}
			// Actions starting with "clo" close the pipe after sending, so the server's next read
			// gets end of stream and its loop stops.
			if (action.StartsWith("clo"))
                pipeClient.Close();
		}
	}
}

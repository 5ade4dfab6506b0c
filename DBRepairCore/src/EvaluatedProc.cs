using System;
using System.IO.Pipes;
using System.Threading;
using LaunchFileDrReadMe;
using Utilities;

namespace DBRepairCore {
    /// <summary>
    /// The server end of the pipe FDNamedPipeWR. Its client, "LaunchFileDrReadMe.exe FileOP",
    /// runs un-elevated and shows the file dialog and resolves network paths for the tool.
    /// </summary>
    public class EvaluatedProc {
        private const string PIPE_NAME = "FDNamedPipeWR";
        private const int CLIENT_WAIT_MS = 30000;

        private NamedPipeServerStream m_pipe;
        private StreamString m_stream;
        private readonly ManualResetEvent m_waitDone = new ManualResetEvent(false);

        public void StartClientConnThread()
        {
            m_pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, 1);
            Thread connThread = new Thread(WaitForClient);
            connThread.IsBackground = true;
            connThread.Start(m_pipe);
        }

        private void WaitForClient(object pipe)
        {
            try
            {
                ((NamedPipeServerStream)pipe).WaitForConnection();
                m_stream = new StreamString((NamedPipeServerStream)pipe);
                Logger.WriteToLog("WIN10 client connected");
            }
            catch (Exception e)
            {
                Logger.WriteToLog("WIN10 client connection ended " + e.Message);
            }
            m_waitDone.Set();
        }

        public bool CheckAndWaitForClient()
        {
            NamedPipeServerStream pipe = m_pipe;
            return pipe != null && m_waitDone.WaitOne(CLIENT_WAIT_MS) && pipe.IsConnected;
        }

        public void Show_win10()
        {
            Ask(false, "Show_Win10");
        }

        /// <summary>
        /// Returns the file chosen in the client's dialog, or an empty string for Cancel or N/A.
        /// </summary>
        public string GetAndOpenFileDiag()
        {
            string reply = Ask(true, "FileDiag");
            return (reply == "Cancel" || reply == "N/A") ? String.Empty : reply;
        }

        /// <summary>
        /// Returns the qualified path the client finds for a path, or an empty string for N/A.
        /// </summary>
        public string GetUncPath(string path)
        {
            // The client gives no reply to an empty path.
            if (String.IsNullOrEmpty(path))
            {
                return String.Empty;
            }
            string reply = Ask(true, "UNCPATH", path);
            return reply == "N/A" ? String.Empty : reply;
        }

        /// <summary>
        /// With true, a connected client is told to exit and the pipe is closed. With false,
        /// nothing is stopped: it answers whether a client is, or comes, connected.
        /// </summary>
        public bool StopClient(bool exitClient)
        {
            if (!exitClient)
            {
                return CheckAndWaitForClient();
            }
            if (m_pipe != null && m_waitDone.WaitOne(0) && m_pipe.IsConnected)
            {
                Ask(false, "EXIT");
                CloseRunningServer();
            }
            return true;
        }

        public void CloseRunningServer()
        {
            NamedPipeServerStream pipe = m_pipe;
            m_pipe = null;
            try
            {
                if (pipe != null)
                {
                    pipe.Close();
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("WIN10 server close " + e.Message);
            }
        }

        public void Close()
        {
            StopClient(true);
            CloseRunningServer();
        }

        private string Ask(bool waitReply, params string[] messages)
        {
            try
            {
                if (!CheckAndWaitForClient())
                {
                    Logger.WriteToLog("WIN10 client not connected for " + messages[0]);
                    return String.Empty;
                }
                foreach (string message in messages)
                {
                    m_stream.WriteString(message);
                }
                return waitReply ? m_stream.ReadString() : String.Empty;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("WIN10 pipe error on " + messages[0] + " : " + e.Message);
                return String.Empty;
            }
        }
    }
}

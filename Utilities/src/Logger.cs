/*
 * Appends lines with a timestamp to a log file, by default QBFDLog.txt in the temp folder; lines
 * written by WriteToFileInfo carry a [FileInfo] prefix.
 */
using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Writes the tool's log. WriteToFileInfo lines carry what the user's file was found to have.
    /// </summary>
    public static class Logger
    {
        private static readonly object m_lock = new object();
        private static string m_logFile = Path.Combine(Path.GetTempPath(), "QBFDLog.txt");

        public static string LogFile
        {
            get { return m_logFile; }
            set { m_logFile = value; }
        }

        public static void WriteToLog(string message)
        {
            Write("", message);
        }

        public static void WriteToFileInfo(string message)
        {
            Write("[FileInfo] ", message);
        }

        private static void Write(string kind, string message)
        {
            try
            {
                // The lock keeps lines from different threads of this process from interleaving;
                // any write failure is swallowed, so logging never throws to callers.
                lock (m_lock)
                {
                    File.AppendAllText(m_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + kind + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

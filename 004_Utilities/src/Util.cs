using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Utilities
{
    public static class Util
    {
        private static readonly string[] QB_PROCESSES = { "QBW32" };
        private static readonly string[] DB_PROCESSES = { "QBDBMgrN", "QBDBMgr" };

        /// <summary>
        /// With onlyCheck, answers false while QuickBooks runs and leaves it running; otherwise
        /// ends every QuickBooks process and answers whether all of them ended.
        /// </summary>
        public static bool DeleteRunningQBProcs(bool onlyCheck)
        {
            if (onlyCheck)
            {
                return FindProcesses(QB_PROCESSES).Length == 0;
            }
            return KillProcesses(QB_PROCESSES);
        }

        public static void KillDbProc()
        {
            KillProcesses(DB_PROCESSES);
        }

        /// <summary>
        /// "Win10" on Windows 10 and later, which alone keep CurrentMajorVersionNumber in the registry.
        /// </summary>
        public static string GetWinOSFlavour()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
            {
                return os.Platform.ToString();
            }
            object major = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);
            if (major is int && (int)major >= 10)
            {
                return "Win10";
            }
            if (os.Version.Major == 6)
            {
                return os.Version.Minor >= 2 ? "Win8" : os.Version.Minor == 1 ? "Win7" : "Vista";
            }
            return "WinXP";
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to delete " + path + " : " + e.Message);
            }
        }

        /// <summary>
        /// Matches process names with or without ".exe", as Windows and Mono name them.
        /// </summary>
        private static Process[] FindProcesses(string[] names)
        {
            return Array.FindAll(Process.GetProcesses(), p =>
                Array.Exists(names, n => String.Equals(NameOf(p), n, StringComparison.OrdinalIgnoreCase)));
        }

        private static string NameOf(Process p)
        {
            try
            {
                return Path.GetFileNameWithoutExtension(p.ProcessName);
            }
            catch (Exception)
            {
                // The process ended while the list was read.
                return String.Empty;
            }
        }

        private static bool KillProcesses(string[] names)
        {
            bool allEnded = true;
            foreach (Process p in FindProcesses(names))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                    Logger.WriteToLog("Ended process " + p.ProcessName + " " + p.Id);
                }
                catch (Exception e)
                {
                    allEnded = false;
                    Logger.WriteToLog("Failed to end process " + p.ProcessName + " : " + e.Message);
                }
            }
            return allEnded;
        }
    }
}

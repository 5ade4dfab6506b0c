using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Utilities
{
    public static class Util
    {
        private static readonly string[] QB_PROCESSES = { "QBW32" };
        private static readonly string[] DB_PROCESSES = { "QBDBMgrN", "QBDBMgr" };
        private const string LAST_CF_KEY = "LastCompanyFile=";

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
        /// The last checked company file saved in the ini file, or "" when none is saved.
        /// </summary>
        public static string GetLastCF(string iniFile)
        {
            try
            {
                string line = File.ReadLines(iniFile).FirstOrDefault(l => l.StartsWith(LAST_CF_KEY));
                return line == null ? "" : line.Substring(LAST_CF_KEY.Length);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to read " + iniFile + " : " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Saves the checked company file in the ini file, written first to the temp file so that
        /// a failed write leaves the old ini file as it was.
        /// </summary>
        public static void SaveState(string lastCompanyFile, string companyFile, string iniFile, string tempFile)
        {
            if (String.IsNullOrEmpty(companyFile) || companyFile == lastCompanyFile)
            {
                return;
            }
            try
            {
                string[] lines = File.Exists(iniFile) ? File.ReadAllLines(iniFile) : new string[0];
                File.WriteAllLines(tempFile, lines.Where(l => !l.StartsWith(LAST_CF_KEY)).Concat(new[] { LAST_CF_KEY + companyFile }));
                File.Copy(tempFile, iniFile, true);
                File.Delete(tempFile);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to save the last company file: " + e.Message);
            }
        }

        /// <summary>
        /// Copies the company file and its TLG into the BackupFile folder beside them; a path is ""
        /// where there was nothing to copy.
        /// </summary>
        public static void CreateCompanyFileBackup(string companyFile, out string backupFile, out string tlgBackupFile)
        {
            backupFile = BackupCopy(companyFile);
            tlgBackupFile = BackupCopy(companyFile + ".TLG");
        }

        /// <summary>
        /// Copies a file into the BackupFile folder beside it, named with the date and time as the
        /// repair core names its backups. Returns the copy's path, or "" when nothing was copied.
        /// </summary>
        internal static string BackupCopy(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return "";
                }
                string folder = Path.Combine(Path.GetDirectoryName(file), "BackupFile");
                Directory.CreateDirectory(folder);
                string backup = Path.Combine(folder, String.Format("{0}_{1}_{2}", Path.GetFileName(file),
                    DateTime.Now.ToShortDateString().Replace('/', '_'), DateTime.Now.ToLongTimeString().Replace(':', '_')));
                File.Copy(file, backup, true);
                Logger.WriteToLog("Backup of " + file + " : " + backup);
                return backup;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to back up " + file + " : " + e.Message);
                return "";
            }
        }

        public static void OpenURL(string url)
        {
            Open(url);
        }

        public static void ViewFile(string file)
        {
            Open(file);
        }

        public static void ViewBackupFolder(string companyFile)
        {
            Open(Path.Combine(Path.GetDirectoryName(companyFile), "BackupFile"));
        }

        /// <summary>
        /// Hands a link, file or folder to the system's opener: shell execute on Windows, xdg-open
        /// elsewhere.
        /// </summary>
        private static void Open(string target)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    Process.Start(target);
                }
                else
                {
                    Process.Start("xdg-open", "\"" + target.Replace('\\', '/') + "\"");
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to open " + target + " : " + e.Message);
            }
        }

        /// <summary>
        /// Reads the edition, major version and release from the company file's first line.
        /// </summary>
        public static bool GetDataFileVersionInfo(string companyFile, ref QBFileVersionInfo versionInfo)
        {
            try
            {
                string[] header = File.ReadLines(companyFile).First().Split(' ');
                uint major, release;
                if (header.Length >= 4 && header[0] == "QBW" && uint.TryParse(header[1], out major) && uint.TryParse(header[2], out release))
                {
                    versionInfo.majorVer = major;
                    versionInfo.release = release;
                    versionInfo.flavour = header[3];
                    versionInfo.stratum = QBFileVersionInfo.StratumOf(header[3]);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to read the version of " + companyFile + " : " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Finds the installed QuickBooks of the company file's version, and with matchEdition of
        /// its edition too; exePath gets its QBW32.EXE.
        /// </summary>
        public static bool IsMatchingInstallationFound(string companyFile, bool matchEdition, ref string exePath)
        {
            QBFileVersionInfo versionInfo = new QBFileVersionInfo();
            if (!GetDataFileVersionInfo(companyFile, ref versionInfo))
            {
                return false;
            }
            foreach (QBProducts.InstalledProductElement product in new QBProducts().InstalledQBProducts)
            {
                if (product.MajorVer == versionInfo.majorVer && (!matchEdition || product.Flavour == versionInfo.flavour.ToLowerInvariant()))
                {
                    exePath = product.Path;
                    return true;
                }
            }
            return false;
        }

        public static bool IsQBRunning()
        {
            return !DeleteRunningQBProcs(true);
        }

        public static void StartProcess(string exePath, string file)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exePath, "\"" + file + "\"");
                info.UseShellExecute = false;
                Process.Start(info);
                Logger.WriteToLog("Started " + exePath + " with " + file);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to start " + exePath + " : " + e.Message);
            }
        }

        public static bool IsValidEmailAddress(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        }

        public static bool IsValidHostName(string hostName)
        {
            return Uri.CheckHostName(hostName) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Whether another process holds the file open.
        /// </summary>
        public static bool FileIsInUse(string file)
        {
            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to open " + file + " : " + e.Message);
                return false;
            }
            // Where sharing modes don't reach other processes, their open files are looked up.
            return Environment.OSVersion.Platform == PlatformID.Unix && OpenedElsewhere(Path.GetFullPath(file));
        }

        private static bool OpenedElsewhere(string file)
        {
            string self = Process.GetCurrentProcess().Id.ToString();
            foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(Char.IsDigit) && Path.GetFileName(d) != self))
            {
                try
                {
                    if (Directory.GetFiles(Path.Combine(process, "fd")).Any(fd => ReadLink(fd) == file))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The process ended, or its files can't be read.
                }
            }
            return false;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string link)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(link, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "";
        }

        /// <summary>
        /// The text between &lt;tag&gt; and &lt;/tag&gt; in an upload progress string, or "".
        /// </summary>
        public static string ParseStatusString(string message, string tag)
        {
            Match match = Regex.Match(message ?? "", "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : "";
        }

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Posts a record's public fields as a form to a service and returns its answer.
        /// </summary>
        public static string PostRecord(string url, object record)
        {
            NameValueCollection values = new NameValueCollection();
            foreach (FieldInfo field in record.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                values[field.Name] = Convert.ToString(field.GetValue(record), CultureInfo.InvariantCulture);
            }
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(url, values));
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

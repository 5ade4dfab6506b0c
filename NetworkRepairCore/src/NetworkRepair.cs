/*
 * Diagnoses and repairs network access to a QuickBooks company file. CheckNetworkAccessToFile
 * works out the host (the UNC host of FileFullName, this computer, or HostName when RemoteHosting
 * is set), resolves and pings it, and probes the database ports read from iniFile. It then checks
 * the services, the file's folder and the firewalls, and stores the result in m_lastStatus.
 * RepairNetworkAccessToFile starts the database and port services, adds a firewall exception for
 * each server from GetServerList, then runs the check again. The check fills m_closedPorts and
 * m_isIpAddressLocal, which GetBlockingPortsInfo reads, so iniFile must be set and a check run
 * before that answer means anything. Failures are logged rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Utilities;

namespace NetworkRepairCore
{
    /// <summary>
    /// Checks and repairs what QuickBooks needs to reach a company file over the network, on this
    /// computer as the server hosting the file or as a workstation, or on a host the user names.
    /// </summary>
    public class NetworkRepair
    {
        /// <summary>
        /// Each database service is named by this prefix and a major version; for example, major 22
        /// gives QuickBooksDB22.
        /// </summary>
        internal const string DB_SERVICE_PREFIX = "QuickBooksDB";
        private const string PORT_FINDER_SERVICE = "QBCFMonitorService";
        private const string DB_SERVER_EXE = "QBDBMgrN.exe";
        /// <summary>
        /// Timeout in milliseconds, used for each ping and for each port connection attempt.
        /// </summary>
        private const int TIMEOUT_MS = 2000;

        private bool m_isWorkStation;
        /// <summary>
        /// Result of the latest CheckNetworkAccessToFile; it is null until a check has run.
        /// </summary>
        private NetworkConnectivityStatus m_lastStatus;
        /// <summary>
        /// Database ports that the latest CheckDBServer could not connect to.
        /// </summary>
        private List<int> m_closedPorts = new List<int>();

        /// <summary>
        /// Set by isLocalFile and by CheckNetworkAccessToFile, and true while neither has run.
        /// CheckDBServer and the port finder test use it to choose between local and remote checks.
        /// </summary>
        public bool m_isIpAddressLocal = true;

        public NetworkRepair()
        {
            HostName = "";
            IPAddress = "";
        }

        public string iniFile { get; set; }
        public bool RemoteHosting { get; set; }
        public bool LocalHostingOnly { get; set; }
        public string FileFullName { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; private set; }

        public bool IsOSVistaHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            // Windows NT 6.0 and later, that is Vista onward.
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }

        /// <summary>
        /// Whether the user is in the Administrators group, elevated or not.
        /// </summary>
        public bool IsAdminUser()
        {
            try
            {
                if (WindowsIdentity.GetCurrent().Groups.Any(g => g.Value == "S-1-5-32-544"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Where the groups can't be read, the role check below decides.
            }
            // Reached when the group is not found or the groups can't be read.
            return IsAdminPvgUser();
        }

        /// <summary>
        /// Whether the tool runs with administrator rights.
        /// </summary>
        public bool IsAdminPvgUser()
        {
            try
            {
                // Any failure to build the principal counts as no administrator rights.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to read the user's rights: " + e.Message);
                return false;
            }
        }

        public bool IsElevatedAdminPrivilegeReq()
        {
            // Always false before Vista, whatever the rights; afterwards true whenever the process
            // lacks administrator rights.
            return IsOSVistaHigher() && !IsAdminPvgUser();
        }

        public bool IsWorkStation()
        {
            return m_isWorkStation;
        }

        public void SetIsWorkStation(bool isWorkStation)
        {
            m_isWorkStation = isWorkStation;
        }

        /// <summary>
        /// Whether the company file lies on this computer: a local path, or a UNC path whose host
        /// is this computer.
        /// </summary>
        public bool isLocalFile()
        {
            // Example: C:\Co\Acme.QBW has no UNC host and counts as local. \\srv\share\Acme.QBW is
            // local only if srv resolves to a loopback address or to one bound to an interface
            // here. An unresolvable host counts as remote.
            string host = UncHost(FileFullName);
            IPAddress address = host == null ? null : Resolve(host);
            m_isIpAddressLocal = host == null || (address != null && IsLocalAddress(address));
            return m_isIpAddressLocal;
        }

        public NetworkConnectivityStatus CheckNetworkAccessToFile()
        {
            NetworkConnectivityStatus status = new NetworkConnectivityStatus();
            try
            {
                status.IsWorkStation = m_isWorkStation;
                status.RemoteHostingServer = RemoteHosting;
                status.IsAdminUser = IsAdminUser();
                status.IsQBInstalled = new QBProducts().NumberOfQBVersions > 0;
                status.NetworkConnectivity = NetworkInterface.GetIsNetworkAvailable();
                if (!RemoteHosting)
                {
                    // For a local path there is no UNC host, so the check targets this computer's
                    // own name.
                    HostName = UncHost(FileFullName) ?? Dns.GetHostName();
                }
                IPAddress address = Resolve(HostName);
                IPAddress = address == null ? "" : address.ToString();
                // Must be set before CheckDBServer and the port finder check, both of which read
                // this flag.
                m_isIpAddressLocal = address != null && IsLocalAddress(address);
                // When the host can't be resolved, the reverse lookup and the ping are reported
                // false without being tried.
                status.ReverseIPLookup = address != null && ReverseLookup(address);
                status.HostIsReachable = address != null && Ping(address);
                CheckDBServer(status, address);
                // The port finder service is only queried when the host is this computer; for a
                // remote host it stays NotTested.
                status.PortFinderService = m_isIpAddressLocal ? ServiceStatus(PORT_FINDER_SERVICE) : ConnectivityStatus.NotTested;
                // Hosting mode needs the host to be this computer and at least one database port
                // to answer, so this line must follow CheckDBServer.
                status.HostingMode = m_isIpAddressLocal && status.DBServiceReachable;
                // Folder and file checks need a file system path, so they are skipped for remote
                // hosting or when no file is named.
                if (!RemoteHosting && !String.IsNullOrEmpty(FileFullName))
                {
                    string folder = Path.GetDirectoryName(FileFullName);
                    status.FileDirWritable = IsWritable(folder);
                    status.IsCompanyFileFolderShared = IsShared(folder);
                    status.FileOpenStatus = CanOpen(FileFullName) ? ConnectivityStatus.Success : ConnectivityStatus.Fail;
                }
                status.WindowsFirewall = GetWindowsFirewallInfo();
                status.FirewallExceptionStatus = FirewallText(status.WindowsFirewall);
                status.ThirdPartyFirewall = GetThirdPartyFirewalls();
            }
            catch (Exception e)
            {
                // Any exception ends the remaining checks; the fields filled so far are still
                // logged, stored and returned.
                Logger.WriteToLog("Network check failed: " + e);
            }
            Logger.WriteToLog("Network check of " + HostName + " (" + IPAddress + "): " + status.Result);
            m_lastStatus = status;
            return status;
        }

        /// <summary>
        /// Starts the stopped QuickBooks services, adds the firewall exceptions, and checks again.
        /// </summary>
        public NetworkConnectivityStatus RepairNetworkAccessToFile()
        {
            foreach (DictionaryEntry entry in GetServerList())
            {
                // Example: keys 22 and 23 start QuickBooksDB22 and QuickBooksDB23, each only if it
                // exists and isn't running.
                StartService(DB_SERVICE_PREFIX + entry.Key);
            }
            StartService(PORT_FINDER_SERVICE);
            AddFirewallExceptions();
            NetworkConnectivityStatus status = CheckNetworkAccessToFile();
            // The re-check builds a fresh status, so FixAttempted has to be set on it afterwards.
            status.FixAttempted = true;
            return status;
        }

        public void StopQBServices()
        {
            new QBConnectivity().StopQBDBServices();
        }

        /// <summary>
        /// The database server of each installed QuickBooks version, keyed by its major version.
        /// </summary>
        public Hashtable GetServerList()
        {
            Hashtable servers = new Hashtable();
            foreach (QBProducts.InstalledProductElement product in new QBProducts().InstalledQBProducts)
            {
                // Two flavours of one major version share a key, and the one read later replaces
                // the earlier. Example: the Path C:\QB\QBW32.EXE gives C:\QB\QBDBMgrN.exe.
                servers[(int)product.MajorVer] = Path.GetDirectoryName(product.Path) + "\\" + DB_SERVER_EXE;
            }
            return servers;
        }

        /// <summary>
        /// Answers false, with a text naming them, when the Windows firewall may block the closed
        /// database ports of the last check.
        /// </summary>
        public bool GetBlockingPortsInfo(out string errString)
        {
            errString = "";
            // True means no blocking is reported: no check has run, every port was open, or the
            // firewall is in any other state.
            if (m_lastStatus == null || m_closedPorts.Count == 0
                || (m_lastStatus.WindowsFirewall != FirewallStatus.ExceptionsNotDefined && m_lastStatus.WindowsFirewall != FirewallStatus.BlocksQB))
            {
                return true;
            }
            // Example: closed ports 1000 and 2000 give " Windows firewall may be blocking the
            // QuickBooks ports 1000, 2000."; the leading space lets the text follow another
            // message.
            errString = " Windows firewall may be blocking the QuickBooks ports " + String.Join(", ", m_closedPorts) + ".";
            return false;
        }

        /// <summary>
        /// Asks the Windows firewall whether it is on and has an exception for the QuickBooks
        /// database server; DontKnow where the firewall can't be asked.
        /// </summary>
        public FirewallStatus GetWindowsFirewallInfo()
        {
            try
            {
                dynamic profile = FirewallProfile();
                bool defined = false;
                foreach (dynamic application in profile.AuthorizedApplications)
                {
                    // OR-ing means any enabled entry whose image name ends with QBDBMgrN.exe, in
                    // any letter case, sets the flag, and later entries can't clear it.
                    defined |= ((string)application.ProcessImageFileName).EndsWith(DB_SERVER_EXE, StringComparison.OrdinalIgnoreCase) && (bool)application.Enabled;
                }
                // The exception is checked whether or not the firewall is on, which gives four
                // possible results.
                if ((bool)profile.FirewallEnabled)
                {
                    return defined ? FirewallStatus.ExceptionsDefined : FirewallStatus.ExceptionsNotDefined;
                }
                return defined ? FirewallStatus.DisabledExceptionDefined : FirewallStatus.DisabledExceptionNotDefined;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Windows firewall can't be asked: " + e.Message);
                return FirewallStatus.DontKnow;
            }
        }

        /// <summary>
        /// Shares the company file's folder under the folder's name with Windows' net share:
        /// 1 shared, 2 name taken, 3 access denied, 4 invalid name, 0 any other failure.
        /// </summary>
        public int ShareFolder(string companyFile)
        {
            string folder = Path.GetDirectoryName(companyFile);
            string output;
            // Example: the folder C:\Co\Data is shared as Data=C:\Co\Data with full access for
            // Everyone; an exit code of 0 counts as shared.
            if (RunNet("share \"" + Path.GetFileName(folder) + "=" + folder + "\" /GRANT:Everyone,FULL", out output) == 0)
            {
                return 1;
            }
            // Output holds stdout and stderr. Example: output containing "System error 5" yields
            // "5" and so returns 3; output without the pattern gives an empty group value and so
            // returns 0.
            Match error = Regex.Match(output, @"System error (\d+)");
            switch (error.Groups[1].Value)
            {
                case "2118": return 2;
                case "5": return 3;
                case "123": return 4;
                default: return 0;
            }
        }

        public void LaunchControlPanelNetworkSharingWnd()
        {
            try
            {
                // Opens the Advanced page of the Network and Sharing Center; a failure is only
                // logged.
                Process.Start("control.exe", "/name Microsoft.NetworkAndSharingCenter /page Advanced");
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to open the sharing settings: " + e.Message);
            }
        }

        private void CheckDBServer(NetworkConnectivityStatus status, IPAddress address)
        {
            // The server of a file on this computer is asked on the loopback address.
            IPAddress target = m_isIpAddressLocal ? System.Net.IPAddress.Loopback : address;
            List<int> ports = DBPorts();
            // A null target (host unresolved and not local) marks every port closed without trying
            // any.
            m_closedPorts = ports.Where(p => target == null || !CanConnect(target, p)).ToList();
            // Reachable when at least one port connected. Example: with ports 1000 and 2000, where
            // only 2000 is closed, 1 < 2 gives true. With no ports read, 0 < 0 gives false.
            status.DBServiceReachable = m_closedPorts.Count < ports.Count;
            if (m_closedPorts.Count > 0)
            {
                // When every port is open, PortsStatus is left as it was.
                status.PortsStatus = m_closedPorts.Select(p => "QuickBooks database server port " + p + " is not open on " + HostName + ".").ToArray();
            }
        }

        /// <summary>
        /// The database ports named in QBConnTool.ini (Ports=, comma separated).
        /// </summary>
        private List<int> DBPorts()
        {
            List<int> ports = new List<int>();
            try
            {
                // Takes the first trimmed line starting with Ports=, in any letter case; a null or
                // missing iniFile throws, and the catch below handles it.
                string line = File.ReadLines(iniFile).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Ports=", StringComparison.OrdinalIgnoreCase));
                // Example: "Ports=1000, 2000" becomes "1000, 2000" after Substring(6), then [1000,
                // 2000]. Without a Ports line the list stays empty.
                foreach (string port in line == null ? new string[0] : line.Substring(6).Split(','))
                {
                    // A non-numeric entry throws, and the ports parsed before it are kept; for
                    // example, "Ports=1000,x" gives [1000].
                    ports.Add(Int32.Parse(port.Trim()));
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to read the database ports from " + iniFile + " : " + e.Message);
            }
            return ports;
        }

        private static string UncHost(string path)
        {
            if (path == null || !path.StartsWith(@"\\"))
            {
                return null;
            }
            // Example: \\srv\share\Acme.QBW gives srv; a forward slash also ends the host name.
            return path.Substring(2).Split('\\', '/')[0];
        }

        private static IPAddress Resolve(string host)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                // Prefers an IPv4 address, otherwise takes the first address of any family; an
                // empty result gives null.
                return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to resolve " + host + " : " + e.Message);
                return null;
            }
        }

        private static bool IsLocalAddress(IPAddress address)
        {
            // Local means loopback, or a unicast address on any of this computer's interfaces.
            return System.Net.IPAddress.IsLoopback(address) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(address));
        }

        private static bool ReverseLookup(IPAddress address)
        {
            try
            {
                // Any lookup failure counts as false.
                return Dns.GetHostEntry(address).HostName.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Ping(IPAddress address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // Only Success counts; a timeout after TIMEOUT_MS or an exception gives false.
                    return ping.Send(address, TIMEOUT_MS).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool CanConnect(IPAddress address, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient(address.AddressFamily))
                {
                    // Wait returns false when the connection isn't made within TIMEOUT_MS; a
                    // refused connection throws from Wait and gives false.
                    return client.ConnectAsync(address, port).Wait(TIMEOUT_MS) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsWritable(string folder)
        {
            try
            {
                // Writing and then deleting a probe file tests the actual right to write; any
                // failure, including a missing folder, gives false.
                string probe = Path.Combine(folder, "qbfd_write_check.tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool CanOpen(string file)
        {
            try
            {
                // Opens for reading with FileShare.ReadWrite, so another process holding the file
                // open only makes this fail if it denies sharing.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether net share lists a share of the folder.
        /// </summary>
        private static bool IsShared(string folder)
        {
            string output;
            // Example: C:\Co\Data matches "Data   C:\Co\Data   " in the listing, with or without a
            // trailing slash, but not C:\Co\Data2, because the path must end at whitespace or at
            // the end of a line. If net fails, the folder counts as not shared.
            return RunNet("share", out output) == 0
                && Regex.IsMatch(output, @"(^|\s)" + Regex.Escape(folder) + @"[\\/]?(\s|$)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private static int RunNet(string arguments, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("net", arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process net = Process.Start(info))
                {
                    string error = net.StandardError.ReadToEndAsync().Result;
                    // Stdout comes first, then stderr, so ShareFolder finds net's error text in
                    // the same string.
                    output = net.StandardOutput.ReadToEnd() + error;
                    net.WaitForExit();
                    Logger.WriteToLog("net " + arguments + " : " + net.ExitCode + " " + output);
                    return net.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to run net " + arguments + " : " + e.Message);
                // -1 marks that net could not be run; callers treat any non-zero code as failure.
                return -1;
            }
        }

        private static ConnectivityStatus ServiceStatus(string serviceName)
        {
            // Success only when running; any state that isRunning rejects is reported as
            // NotRunning.
            return SvcMgr.isRunning(SvcMgr.GetServiceControlObject(serviceName)) ? ConnectivityStatus.Success : ConnectivityStatus.NotRunning;
        }

        private static void StartService(string serviceName)
        {
            System.ServiceProcess.ServiceController sc = SvcMgr.GetServiceControlObject(serviceName);
            // Missing services (null) and services already running are left alone; the start
            // result is only logged.
            if (sc != null && !SvcMgr.isRunning(sc))
            {
                Logger.WriteToLog("Starting " + serviceName + " : " + SvcMgr.StartService(sc, 10));
            }
        }

        private static dynamic FirewallProfile()
        {
            // Reaches the Windows firewall's COM manager late-bound through dynamic; with true,
            // GetTypeFromProgID throws when the ProgID isn't registered, and callers catch that.
            dynamic manager = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", true));
            return manager.LocalPolicy.CurrentProfile;
        }

        /// <summary>
        /// Adds a Windows firewall exception for each installed QuickBooks database server.
        /// </summary>
        private void AddFirewallExceptions()
        {
            try
            {
                dynamic profile = FirewallProfile();
                foreach (DictionaryEntry entry in GetServerList())
                {
                    dynamic application = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication", true));
                    application.ProcessImageFileName = (string)entry.Value;
                    // Example: major 22 gets an enabled entry named "QuickBooks Database Server
                    // 22". The first failure ends the loop, and entries added before it stay.
                    application.Name = "QuickBooks Database Server " + entry.Key;
                    application.Enabled = true;
                    profile.AuthorizedApplications.Add(application);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to add the firewall exceptions: " + e.Message);
            }
        }

        private static string FirewallText(FirewallStatus firewall)
        {
            switch (firewall)
            {
                case FirewallStatus.ExceptionsDefined: return "Windows firewall: the QuickBooks exceptions are defined.";
                case FirewallStatus.ExceptionsNotDefined: return "Windows firewall: the QuickBooks exceptions are missing.";
                case FirewallStatus.DisabledExceptionDefined:
                // An off firewall gets the same text whether or not an exception exists.
                case FirewallStatus.DisabledExceptionNotDefined: return "Windows firewall is off.";
                // Covers DontKnow and any other state.
                default: return "Windows firewall: the QuickBooks exceptions can't be checked.";
            }
        }

        /// <summary>
        /// The firewalls other than Windows' that the Security Center knows, or null where it
        /// can't be asked.
        /// </summary>
        private static string[] GetThirdPartyFirewalls()
        {
            try
            {
                // Kept separate so that null (Security Center not asked) differs from an empty
                // array (asked, none listed).
                return ThirdPartyFirewallNames();
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Security Center can't be asked: " + e.Message);
                return null;
            }
        }

        private static string[] ThirdPartyFirewallNames()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM FirewallProduct"))
            {
                // Takes each displayName from the WMI class FirewallProduct in
                // root\SecurityCenter2.
                return searcher.Get().Cast<ManagementObject>().Select(o => (string)o["displayName"]).ToArray();
            }
        }
    }
}

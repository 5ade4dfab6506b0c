/*
 * Holds the results of separate network checks and reduces them to one status: Result first
 * reports missing admin rights or a missing install, and otherwise NWOnlyResult grades the checks
 * as Fail, Warning or Success.
 */
namespace NetworkRepairCore
{
    /// <summary>
    /// What a network check of a company file found.
    /// </summary>
    public class NetworkConnectivityStatus
    {
        public NetworkConnectivityStatus()
        {
            // Admin and installed start true so a new object does not report NotAdmin or
            // QBNotInstalled; the other flags start false, so a new object grades as Fail until
            // the checks fill it in.
            IsAdminUser = true;
            IsQBInstalled = true;
            FirewallExceptionStatus = "";
        }

        public bool IsAdminUser { get; set; }
        public bool IsQBInstalled { get; set; }
        public bool IsWorkStation { get; set; }
        public bool RemoteHostingServer { get; set; }
        public bool NetworkConnectivity { get; set; }
        public bool ReverseIPLookup { get; set; }
        public bool HostIsReachable { get; set; }
        public bool DBServiceReachable { get; set; }
        public string[] PortsStatus { get; set; }
        public ConnectivityStatus PortFinderService { get; set; }
        public bool HostingMode { get; set; }
        public bool FileDirWritable { get; set; }
        public bool IsCompanyFileFolderShared { get; set; }
        public ConnectivityStatus FileOpenStatus { get; set; }
        public FirewallStatus WindowsFirewall { get; set; }
        public string FirewallExceptionStatus { get; set; }
        public string[] ThirdPartyFirewall { get; set; }
        public bool FixAttempted { get; set; }

        /// <summary>
        /// The network checks summed up: Fail when QuickBooks can't reach the file through the
        /// network, Warning when something may get in the way, else Success.
        /// </summary>
        public ConnectivityStatus NWOnlyResult
        {
            get
            {
                // On a remote hosting server the folder checks (writable, file open, shared) are
                // left out of the Fail test.
                bool fileChecked = !RemoteHostingServer;
                // The shared-folder test applies only off a workstation: a workstation with an
                // unshared folder passes that clause, while any other machine must have the folder
                // shared.
                if (!NetworkConnectivity || !DBServiceReachable
                    || WindowsFirewall == FirewallStatus.ExceptionsNotDefined || WindowsFirewall == FirewallStatus.BlocksQB
                    || (fileChecked && (!FileDirWritable || FileOpenStatus == ConnectivityStatus.Fail || (!IsWorkStation && !IsCompanyFileFolderShared))))
                {
                    return ConnectivityStatus.Fail;
                }
                // A null or empty ThirdPartyFirewall means no third-party firewall was found, so
                // it adds no warning.
                if (!ReverseIPLookup || !HostIsReachable || PortFinderService == ConnectivityStatus.NotRunning
                    || (ThirdPartyFirewall != null && ThirdPartyFirewall.Length > 0)
                    || WindowsFirewall == FirewallStatus.DontKnow || WindowsFirewall == FirewallStatus.Internal || WindowsFirewall == FirewallStatus.ICSEnabled)
                {
                    return ConnectivityStatus.Warning;
                }
                return ConnectivityStatus.Success;
            }
        }

        /// <summary>
        /// NWOnlyResult, unless the check could not run for want of rights or of QuickBooks.
        /// </summary>
        public ConnectivityStatus Result
        {
            get
            {
                // Rights are tested before the install, so a user lacking both sees NotAdmin.
                if (!IsAdminUser)
                {
                    return ConnectivityStatus.NotAdmin;
                }
                return IsQBInstalled ? NWOnlyResult : ConnectivityStatus.QBNotInstalled;
            }
        }
    }
}

/*
 * Defines the outcomes of the network checks: ConnectivityStatus for overall and per-check
 * results, FirewallStatus for what was found about the Windows firewall.
 */
namespace NetworkRepairCore
{
    public enum ConnectivityStatus
    {
        NotTested,
        Success,
        Warning,
        Fail,
        NotRunning,
        QBNotInstalled,
        NotAdmin
    }

    public enum FirewallStatus
    {
        Unknown,
        ICSEnabled,
        DisabledExceptionDefined,
        DisabledExceptionNotDefined,
        ExceptionsDefined,
        ExceptionsNotDefined,
        BlocksQB,
        DontKnow,
        Internal
    }
}

/*
 * Status values shared by the connectivity check and its callers: a three-color grade with admin
 * and install cases, the firewall and sharing state, and core error kinds.
 */
namespace SharedTypeForFDAndNRT
{
    public enum ConnectivityStatus
    {
        Green,
        Yellow,
        Red,
        NotAdminUser,
        QBNotInstalled
    }

    public enum FirewallStatus
    {
        Unknown,
        ICSEnabled,
        ExceptionsDefined,
        ExceptionsNotDefined,
        DisabledExceptionDefined,
        DisabledExceptionNotDefined
    }

    public enum NWCoreErrors
    {
        None,
        UnauthorizedFileAccess,
        FileException,
        ExceptionGettingHostEntry,
        InvalidNWPath
    }
}

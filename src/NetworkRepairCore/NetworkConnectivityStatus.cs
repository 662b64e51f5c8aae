/*
 * Collects the outcomes of separate network checks as settable properties and folds them into a
 * traffic-light verdict. The constructor starts most checks at false, Yellow or Unknown, so a
 * check nobody runs keeps the result from reaching Green. Result gives precedence to admin and
 * installation problems, then applies either remote-server rules or local hosting rules.
 * NWOnlyResult applies the local hosting rules without the file-open and third-party firewall
 * conditions.
 */
using System;
using SharedTypeForFDAndNRT;

namespace NetworkRepairCore
{
    public class NetworkConnectivityStatus
    {
        public NetworkConnectivityStatus()
        {
            RemoteHostingServer = false;
            LocalHostingOnly = false;
            HostingMode = false;
            NetworkConnectivity = false;
            ReverseIPLookup = false;
            // Starts at Yellow rather than Green, so a Green verdict requires a check to set it
            // explicitly.
            PortFinderService = ConnectivityStatus.Yellow;
            DBServiceReachable = false;
            FileOpenStatus = ConnectivityStatus.Yellow;
            FileDirWritable = false;
            WindowsFirewall = FirewallStatus.Unknown;
            // Null means no third-party firewall was recorded; the Green branches of Result
            // require it to remain null.
            ThirdPartyFirewall = null;
            FirewallExceptionStatus = null;
            PortsStatus = null;
            // These two start true so Result does not report NotAdminUser or QBNotInstalled unless
            // a check clears them.
            IsAdminUser = true;
            IsQBInstalled = true;
            IsCompanyFileFolderShared = false;
            Fixed = false;
            FixAttempted = false;
            EveryOneAccessForFolderShare = false;
            InstallerCall = false;
        }
        public bool EveryOneAccessForFolderShare { get; set; }
        public bool HostingMode { get; set; }

        public bool NetworkConnectivity { get; set; }

        public FirewallStatus WindowsFirewall { get; set; }

        public String[] ThirdPartyFirewall { get; set; }

        public String[] PortsStatus { get; set; }

        public String FirewallExceptionStatus { get; set; }

        public bool ReverseIPLookup { get; set; }

        public ConnectivityStatus PortFinderService { get; set; }

        public bool DBServiceReachable { get; set; }

        public ConnectivityStatus FileOpenStatus { get; set; }

        public bool FileDirWritable { get; set; }

        public bool RemoteHostingServer { get; set; }
        
        public bool LocalHostingOnly { get; set; }

        public bool IsAdminUser { get; set; }

        public bool IsQBInstalled { get; set; }

        public bool IsCompanyFileFolderShared { get; set; }

        // Non-hosting NW specific attributes

        public bool FixAttempted { get; set; }

        public bool Fixed { get; set; }

        /// <summary>
        /// When true, the sharing requirement counts as met even if IsCompanyFileFolderShared is
        /// false.
        /// </summary>
        public bool InstallerCall { get; set; }

        /// <summary>
        /// Red if any required check fails, Green only when all pass and the firewall has
        /// exceptions defined, otherwise Yellow. Example: everything passing but WindowsFirewall
        /// left at Unknown gives Yellow, since Unknown is in neither the Red nor the Green list.
        /// </summary>
        public ConnectivityStatus NWOnlyResult
        {
            get
            {
                bool bCheckISShared = InstallerCall || IsCompanyFileFolderShared;
                if (NetworkConnectivity == false || HostingMode == false ||
                    bCheckISShared == false ||
                    WindowsFirewall == FirewallStatus.ICSEnabled || WindowsFirewall == FirewallStatus.ExceptionsNotDefined ||
                    WindowsFirewall == FirewallStatus.DisabledExceptionNotDefined
                    || ReverseIPLookup == false || PortFinderService == ConnectivityStatus.Red || DBServiceReachable == false)
                {
                    return ConnectivityStatus.Red;
                }
                else if (HostingMode && (NetworkConnectivity) &&
                    ((WindowsFirewall == FirewallStatus.DisabledExceptionDefined || WindowsFirewall == FirewallStatus.ExceptionsDefined)
                    && (ReverseIPLookup && (PortFinderService == ConnectivityStatus.Green))
                    && (DBServiceReachable)) && bCheckISShared)
                {
                    return ConnectivityStatus.Green;
                }
                else
                {
                    return ConnectivityStatus.Yellow;
                }
            }
        }

        public ConnectivityStatus Result
        {
            get
            {
                bool bCheckISShared = InstallerCall || IsCompanyFileFolderShared;
                // Admin rights are checked before installation, so a non-admin user gets
                // NotAdminUser even when nothing is installed.
                if (IsAdminUser == false)
                {
                    return ConnectivityStatus.NotAdminUser;
                }
                else if (IsQBInstalled == false)
                {
                    return ConnectivityStatus.QBNotInstalled;
                }
                else
                {
                    // The remote-server rules ignore HostingMode, folder sharing and
                    // FileOpenStatus.
                    if (RemoteHostingServer)
                    {
                        if (NetworkConnectivity == false || WindowsFirewall == FirewallStatus.ICSEnabled ||
                            WindowsFirewall == FirewallStatus.ExceptionsNotDefined || WindowsFirewall == FirewallStatus.DisabledExceptionNotDefined
                            || ReverseIPLookup == false || PortFinderService == ConnectivityStatus.Red || DBServiceReachable == false)
                        {
                            return ConnectivityStatus.Red;
                        }
                        else if (NetworkConnectivity)
                        {
                            if (WindowsFirewall == FirewallStatus.DisabledExceptionDefined || WindowsFirewall == FirewallStatus.ExceptionsDefined)
                            {
                                // Any recorded third-party firewall list, even an empty array,
                                // keeps the result at Yellow.
                                if (ReverseIPLookup && PortFinderService == ConnectivityStatus.Green && DBServiceReachable &&
                                    ThirdPartyFirewall == null)
                                {
                                    return ConnectivityStatus.Green;
                                }
                            }
                        }

                        return ConnectivityStatus.Yellow;
                    }
                    else
                    {
                        // Same as NWOnlyResult's Red test plus FileOpenStatus Red; Green
                        // additionally needs FileOpenStatus Green and no third-party firewall.
                        if (NetworkConnectivity == false || HostingMode == false || bCheckISShared == false ||
                            WindowsFirewall == FirewallStatus.ICSEnabled || WindowsFirewall == FirewallStatus.ExceptionsNotDefined
                            || WindowsFirewall == FirewallStatus.DisabledExceptionNotDefined || ReverseIPLookup == false
                            || PortFinderService == ConnectivityStatus.Red || DBServiceReachable == false || FileOpenStatus == ConnectivityStatus.Red)
                        {
                            return ConnectivityStatus.Red;
                        }
                        else if (HostingMode && (NetworkConnectivity) &&
                            ((WindowsFirewall == FirewallStatus.DisabledExceptionDefined || WindowsFirewall == FirewallStatus.ExceptionsDefined)
                            && (ReverseIPLookup && (PortFinderService == ConnectivityStatus.Green))
                            && (DBServiceReachable) && FileOpenStatus == ConnectivityStatus.Green && ThirdPartyFirewall == null) && bCheckISShared)
                        {
                            return ConnectivityStatus.Green;
                        }
                        else
                        {
                            return ConnectivityStatus.Yellow;
                        }
                    }
                }
            }
        }
    }
}

/*
 * Checks how NetworkConnectivityStatus derives Result and NWOnlyResult, starting from an all-good
 * status and changing one property at a time. Each case keeps the state the earlier cases left
 * behind.
 */
using SharedTypeForFDAndNRT;
using Xunit;

namespace NetworkRepairCore.Tests
{
    public class StatusTests
    {
        [Fact]
        public void ResultsFollowTheHostingRules()
        {
            NetworkConnectivityStatus s = new NetworkConnectivityStatus
            {
                NetworkConnectivity = true,
                HostingMode = true,
                IsCompanyFileFolderShared = true,
                WindowsFirewall = FirewallStatus.ExceptionsDefined,
                ReverseIPLookup = true,
                PortFinderService = ConnectivityStatus.Green,
                DBServiceReachable = true,
                FileOpenStatus = ConnectivityStatus.Green
            };
            Assert.Equal(ConnectivityStatus.Green, s.Result);
            Assert.Equal(ConnectivityStatus.Green, s.NWOnlyResult);

            // A listed third-party firewall lowers only Result, to Yellow, and leaves NWOnlyResult
            // Green.
            s.ThirdPartyFirewall = new[] { "avp" };
            Assert.Equal(ConnectivityStatus.Yellow, s.Result);
            Assert.Equal(ConnectivityStatus.Green, s.NWOnlyResult);
            s.ThirdPartyFirewall = null;

            // With hosting mode on, a failed file open turns Result Red but leaves NWOnlyResult
            // Green.
            s.FileOpenStatus = ConnectivityStatus.Red;
            Assert.Equal(ConnectivityStatus.Red, s.Result);
            Assert.Equal(ConnectivityStatus.Green, s.NWOnlyResult);
            s.FileOpenStatus = ConnectivityStatus.Green;

            s.IsCompanyFileFolderShared = false;
            Assert.Equal(ConnectivityStatus.Red, s.Result);
            // InstallerCall stops the unshared folder from counting against Result.
            s.InstallerCall = true;
            Assert.Equal(ConnectivityStatus.Green, s.Result);

            // A remote hosting server is judged without hosting mode or the file.
            s.RemoteHostingServer = true;
            // The folder is still unshared and InstallerCall is still set from the cases above.
            s.HostingMode = false;
            s.FileOpenStatus = ConnectivityStatus.Red;
            Assert.Equal(ConnectivityStatus.Green, s.Result);
            // The roles flip here: NWOnlyResult reports the failed file open that Result ignores.
            Assert.Equal(ConnectivityStatus.Red, s.NWOnlyResult);
            s.PortFinderService = ConnectivityStatus.Yellow;
            Assert.Equal(ConnectivityStatus.Yellow, s.Result);
            s.WindowsFirewall = FirewallStatus.ICSEnabled;
            Assert.Equal(ConnectivityStatus.Red, s.Result);

            // With both set false, NotAdminUser wins over QBNotInstalled.
            s.IsQBInstalled = false;
            Assert.Equal(ConnectivityStatus.QBNotInstalled, s.Result);
            s.IsAdminUser = false;
            Assert.Equal(ConnectivityStatus.NotAdminUser, s.Result);
        }
    }
}

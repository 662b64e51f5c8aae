/*
 * Drives NetworkRepair end to end through the environment that StubTest supplies: an installed
 * program file carrying version 19, a company file, a work folder, Run for shell commands, and
 * AddRule for firewall rules. Each test sets up service and firewall state, runs
 * CheckNetworkAccessToFile or RepairNetworkAccessToFile, and then asserts on the returned status,
 * on NetworkRepair's properties and on the system state read back with Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using SharedTypeForFDAndNRT;
using Xunit;

namespace NetworkRepairCore.Tests
{
    public class NetworkRepairTests : StubTest
    {
        /// <summary>
        /// Sets FileFullName after construction, in the same order the example program uses.
        /// </summary>
        private NetworkRepair NewRepair(string file)
        {
            NetworkRepair repair = new NetworkRepair(InstalledProgram);
            repair.FileFullName = file;
            return repair;
        }

        [Fact]
        public void InstallDetectionNeedsAVersionedProgramFile()
        {
            // Only a file with a version resource counts as an installation. The company file and
            // a missing path both count as not installed.
            Assert.True(new NetworkRepair(InstalledProgram).QBInstallationFound);
            Assert.False(new NetworkRepair(CompanyFile).QBInstallationFound);

            NetworkRepair missing = new NetworkRepair(Path.Combine(Folder, "missing.exe"));
            Assert.False(missing.QBInstallationFound);
            missing.FileFullName = CompanyFile;
            // Without an installation the check still returns a status, but it never resolves a
            // host and leaves the firewall Unknown and the file Yellow.
            NetworkConnectivityStatus status = missing.CheckNetworkAccessToFile();
            Assert.Equal("", missing.HostName);
            Assert.Equal(FirewallStatus.Unknown, status.WindowsFirewall);
            Assert.Equal(ConnectivityStatus.Yellow, status.FileOpenStatus);
        }

        [Fact]
        public void CheckOfALocalCompanyFileReadsHostFirewallFileAndServices()
        {
            Run("sc start QBDBMgrN");
            Run("sc start QBCFMonitorService");
            // Only the monitor rule exists, and one of the two rules is not enough, so the
            // expected firewall state is ExceptionsNotDefined.
            AddRule("QBCFMonitorService", 8019);
            NetworkRepair repair = NewRepair(CompanyFile);

            NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
            // The host name is the first DNS label of the machine name, and a local file resolves
            // to the loopback address.
            Assert.Equal(Dns.GetHostName().Split('.')[0], repair.HostName);
            Assert.Equal("127.0.0.1", repair.IPAddress);
            Assert.Equal(FirewallStatus.ExceptionsNotDefined, status.WindowsFirewall);
            Assert.Equal(ConnectivityStatus.Green, status.FileOpenStatus);
            Assert.True(status.FileDirWritable);
            Assert.True(status.HostingMode);
            Assert.True(status.DBServiceReachable);
            // On a hosting server the check leaves the monitor running.
            Assert.Contains("RUNNING", Run("sc query QBCFMonitorService"));
            Assert.Equal(ConnectivityStatus.Green, status.PortFinderService);
            // The file, services and ports all pass, yet the overall result is Red while the
            // firewall rules are incomplete.
            Assert.Equal(ConnectivityStatus.Red, status.Result);

            AddRule("QBDBMgrN", 10180);
            // With both rules defined and the profile turned off, the expected state becomes
            // DisabledExceptionDefined. The message text follows GetExceptionsResultMessage's
            // format.
            Run("netsh advfirewall set currentprofile state off");
            status = repair.CheckNetworkAccessToFile();
            Assert.Equal(FirewallStatus.DisabledExceptionDefined, status.WindowsFirewall);
            Assert.Contains("QBDBMgrN defined", status.FirewallExceptionStatus);

            // A running SharedAccess service takes precedence over the rule and profile state.
            Run("sc start SharedAccess");
            Assert.Equal(FirewallStatus.ICSEnabled, repair.CheckNetworkAccessToFile().WindowsFirewall);
        }

        [Fact]
        public void CheckOfARemoteHostingServerResolvesItAndProbesItsPorts()
        {
            Run("sc start QBDBMgrN");
            NetworkRepair repair = NewRepair("");
            // With no file and remote hosting set, the check takes the host from HostName and
            // probes its ports.
            repair.RemoteHosting = true;
            repair.HostName = "localhost";

            NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
            Assert.Equal("127.0.0.1", repair.IPAddress);
            // Port 8019 is blocked because the monitor service was not started, while 10180
            // answers because QBDBMgrN was.
            Assert.Equal(new[] { "Port 8019 on localhost is blocked", "Port 10180 on localhost is open" }, status.PortsStatus);
            Assert.True(status.DBServiceReachable);
            Assert.Equal(ConnectivityStatus.Yellow, status.FileOpenStatus);
            Assert.Equal(ConnectivityStatus.Red, status.Result);
            // The key ends in 19 because the installed program file carries version 19.0.
            Assert.Equal("127.0.0.1:10180", repair.GetServerList()["QB_localhost_19"]);
        }

        [Fact]
        public void InstallerCheckUsesTheLocalHostWithoutAFile()
        {
            Run("sc start QBDBMgrN");
            NetworkRepair repair = NewRepair("");
            // An installer call needs no file: it checks the local host and leaves PortsStatus
            // null, because no port probe runs.
            repair.m_InstallerCall = true;

            NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
            Assert.Equal("127.0.0.1", repair.IPAddress);
            Assert.True(status.InstallerCall);
            Assert.True(status.HostingMode);
            Assert.Null(status.PortsStatus);
            Assert.Equal(ConnectivityStatus.Yellow, status.FileOpenStatus);
        }

        [Fact]
        public void CheckStopsAtAMissingCompanyFile()
        {
            NetworkRepair repair = NewRepair(Path.Combine(Folder, "missing.qbw"));
            NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
            // A missing company file stops the check before the host is resolved, so HostName
            // stays empty.
            Assert.Equal("", repair.HostName);
            Assert.Equal(FirewallStatus.Unknown, status.WindowsFirewall);
            Assert.False(status.NetworkConnectivity);
        }

        [Fact]
        public void RepairDefinesRulesStartsServicesAndFixesTheFile()
        {
            AddRule("QBCFMonitorService", 8019);
            // The .ND file starts with a FilePath that points elsewhere, so the repair must
            // rewrite it to the real path.
            File.WriteAllText(CompanyFile + ".ND", "[NetConnect]\r\nFilePath=/elsewhere/company.qbw\r\n");
            NetworkRepair repair = NewRepair(CompanyFile);
            repair.CheckNetworkAccessToFile();

            NetworkConnectivityStatus status = repair.RepairNetworkAccessToFile();
            Assert.Equal(FirewallStatus.ExceptionsDefined, status.WindowsFirewall);
            Assert.Equal(ConnectivityStatus.Green, status.PortFinderService);
            Assert.Contains("RUNNING", Run("sc query QBDBMgrN"));
            Assert.Contains("FilePath=" + CompanyFile, File.ReadAllText(CompanyFile + ".ND"));
            // The repair leaves the company file with mode 666, that is, read and write for
            // everyone.
            Assert.Equal("666", Run("stat -c %a " + CompanyFile).Trim());
            Assert.True(status.FixAttempted);
            Assert.True(status.Fixed);
        }

        [Fact]
        public void ServerManagerCallReportsEachStepAndCanBeCancelled()
        {
            // The work folder stands as the file, and the callback receives the step names in the
            // order STOP_QBCFMONITOR, FILE_CONNECTIVITY, PORT_STATUS.
            NetworkRepair repair = NewRepair(Folder);
            repair.m_ServerUtilityManagerCall = true;
            List<string> messages = new List<string>();
            repair.NetworkCallback += (sender, message) => messages.Add(message);

            repair.CheckNetworkAccessToFile();
            Assert.Equal(new[] { NetworkRepair.STOP_QBCFMONITOR, NetworkRepair.FILE_CONNECTIVITY, NetworkRepair.PORT_STATUS }, messages);

            messages.Clear();
            Run("sc start QBCFMonitorService");
            // Once cancel is set, no step is reported and the running monitor is not stopped.
            repair.m_cancelNetworkRepair = true;
            repair.CheckNetworkAccessToFile();
            Assert.Empty(messages);
            Assert.Contains("RUNNING", Run("sc query QBCFMonitorService"));
        }

        [Fact]
        public void AdminChecksFollowTheUserAndReachTheLog()
        {
            // Admin status follows whether the tests run as root, and elevation is expected to be
            // required exactly when they do not. The admin check writes its result to the shared
            // log.
            bool root = Environment.UserName == "root";
            NetworkRepair repair = new NetworkRepair(InstalledProgram);
            Assert.Equal(root, repair.IsAdminUser());
            Assert.Equal(!root, repair.IsEelevatedAdminPreviliageReq());
            Assert.Contains("IsRunningWithAdminPrivileges(" + StubsDir + ") = " + (root ? 1 : 0), File.ReadAllText(Utilities.Logger.LogFile));

            NetworkRepair notInstalled = new NetworkRepair(Path.Combine(Folder, "missing.exe"));
            // Without an installation, both admin checks report true.
            Assert.True(notInstalled.IsAdminUser());
            Assert.True(notInstalled.IsEelevatedAdminPreviliageReq());
        }

        [Fact]
        public void PortStatusIsProbedOnRemoteHostsOnly()
        {
            Run("sc start QBDBMgrN");
            NetworkRepair repair = NewRepair("");
            repair.HostName = "localhost";
            // The port probe runs for the name localhost. The blocked-ports text uses
            // TcpIpProtocolStatus's "Port N is blocked. " format.
            Assert.Equal(new[] { "Port 8019 on localhost is blocked", "Port 10180 on localhost is open" }, repair.GetPortStatusForQuickBooks());
            string blocked;
            Assert.False(repair.GetBlockingPortsInfo(out blocked));
            Assert.Equal("Port 8019 is blocked. ", blocked);

            repair.HostName = Dns.GetHostName();
            // For the machine's own name no probe runs, and the result is null.
            Assert.Null(repair.GetPortStatusForQuickBooks());
        }

        [Fact]
        public void ControlPanelOpensTheNetworkConnections()
        {
            Assert.True(NewRepair("").LaunchControlPanelNetworkSharingWnd());
            string log = Path.Combine(Folder, "state", "control.log");
            // Polls for up to 5 s, 50 × 100 ms, because the launched process may write its log
            // later.
            for (int i = 0; i < 50 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("ncpa.cpl", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void CompanyFileOnAMappedDriveIsCheckedOnItsServer()
        {
            Run("sc start QBCFMonitorService");
            using (RegistryKey drive = Registry.CurrentUser.CreateSubKey(@"Network\Q"))
            {
                // Maps drive Q to a share on the loopback host through the same registry value
                // that GetUncPathFromLocalPath reads.
                drive.SetValue("RemotePath", @"\\127.0.0.1\share");
            }
            try
            {
                // The check runs in the installed program's folder, where Mono reads the UNC path as a file name.
                File.WriteAllText(Path.Combine(StubsDir, @"\\127.0.0.1\share\Data\company.qbw"), "");
                NetworkRepair repair = NewRepair(@"Q:\Data\company.qbw");
                NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
                // The check replaces the drive path with the UNC path and resolves the server
                // part, 127.0.0.1.
                Assert.Equal(@"\\127.0.0.1\share\Data\company.qbw", repair.FileFullName);
                Assert.Equal("127.0.0.1", repair.IPAddress);
                Assert.Equal(ConnectivityStatus.Green, status.PortFinderService);
            }
            finally
            {
                // Removes the mapping and the file even when an assertion fails, so other tests do
                // not see drive Q.
                Registry.CurrentUser.DeleteSubKeyTree(@"Network\Q");
                File.Delete(Path.Combine(StubsDir, @"\\127.0.0.1\share\Data\company.qbw"));
            }
        }
    }
}

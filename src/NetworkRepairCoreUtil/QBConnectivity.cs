/*
 * Runs sc and netsh as child processes and judges their text output or exit codes, and probes TCP
 * ports with short connects. It checks the company file by opening it and by creating a scratch
 * file beside it. The firewall probes store a result for each rule in two fields that
 * GetExceptionsResultMessage reads later, so that message always reflects the latest
 * IsWindowsFirewallEnabled or DefineExceptionWindowsFirewall call. Init sets the port finder port,
 * which is 8019 until then, and the version used for polling after a service start. A successful
 * database probe is recorded in a static table that every instance shares.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Intuit.SYBEVAN.DataHelper.CFScan;
using Utilities;

namespace NetworkRepairCoreUtil
{
    /// <summary>
    /// Probes and repairs what multi-user access rests on: the port finder (QBCFMonitorService),
    /// the database server (QBDBMgrN), the firewall rules for their ports and the company file.
    /// Services and the firewall are reached through sc and netsh. Errors are logged, not thrown.
    /// </summary>
    public class QBConnectivity
    {
        /// <summary>
        /// FixPermission and CheckNDFile return ProblemFixed when they found a problem and repaired
        /// it, as opposed to Success, which means nothing needed changing.
        /// </summary>
        public enum QBConnectivityReturnCodes
        {
            Failure,
            Success,
            ProblemFixed
        }

        /// <summary>
        /// Public and static, so all instances share it. It is the port that both the database
        /// firewall rule and the database probes use.
        /// </summary>
        public static int m_DBPort = 10180;
        /// <summary>
        /// Filled by PingDBService, with keys of the form "QB_&lt;host&gt;_&lt;version&gt;" and
        /// values of the form "&lt;target&gt;:&lt;port&gt;".
        /// </summary>
        public static Hashtable m_SybaseDatabaseLists = new Hashtable();
        public string installDir;
        public string commonFilesDir;

        private const string MONITOR_SERVICE = "QBCFMonitorService";
        private const string DB_SERVICE = "QBDBMgrN";
        private const string ICS_SERVICE = "SharedAccess";
        /// <summary>
        /// Upper limit in milliseconds for each wait on an sc or netsh child process.
        /// </summary>
        private const int COMMAND_TIMEOUT = 30000;
        /// <summary>
        /// Upper limit in milliseconds for each TCP connect attempt made by CanConnect.
        /// </summary>
        private const int CONNECT_TIMEOUT = 3000;
        /// <summary>
        /// GetUncPathFromLocalPath returns this code when it finds no drive mapping.
        /// </summary>
        private const int ERROR_NOT_CONNECTED = 2250;
        // Process names of third-party firewall programs.
        private static readonly string[] m_KnownFirewalls = { "zlclient", "mpfservice", "avp", "bdagent",
            "fsdfwd", "outpost", "cmdagent", "kpf4ss", "npfmntor", "smc" };
        /// <summary>
        /// Set by Init and passed along when StartMonitorService polls the port finder.
        /// </summary>
        private int m_productVersion;
        private int m_portFinderPort = 8019;
        /// <summary>
        /// Updated on every IsWindowsFirewallEnabled call and read by GetExceptionsResultMessage.
        /// Both fields are false before the first call.
        /// </summary>
        private bool m_monitorRuleDefined;
        private bool m_dbRuleDefined;

        public QBConnectivityReturnCodes GetInstallationType(string installPath, out int productVersion,
            out int installAttrs, out string installFile)
        {
            productVersion = 0;
            installAttrs = 0;
            installFile = null;
            try
            {
                if (File.Exists(installPath))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(installPath);
                    if (!string.IsNullOrEmpty(info.FileVersion))
                    {
                        installFile = Path.GetFullPath(installPath);
                        productVersion = info.FileMajorPart;
                        installAttrs = info.FileMinorPart;
                        return QBConnectivityReturnCodes.Success;
                    }
                }
                Logger.WriteToLog("No versioned program file at " + installPath);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in GetInstallationType: " + e.Message);
            }
            return QBConnectivityReturnCodes.Failure;
        }

        /// <summary>
        /// Returns the full path of the monitor executable in the Common Program Files folder, not
        /// a folder path.
        /// </summary>
        public string GetCommonFolderPath()
        {
            return Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), MONITOR_SERVICE + ".exe"));
        }

        /// <summary>
        /// Stores the product version and the port finder port that StartMonitorService and the
        /// port probes use. Without this call the port stays 8019.
        /// </summary>
        public void Init(string serverName, int productVersion, int portFinderPort)
        {
            m_productVersion = productVersion;
            m_portFinderPort = portFinderPort;
        }

        public string RunCommand(string commandLine)
        {
            int exitCode;
            return RunCommand(commandLine, out exitCode);
        }

        /// <summary>
        /// Runs one command line and returns its standard output, with exitCode set on a normal
        /// exit. On timeout or exception it returns "" and exitCode stays -1, so callers that
        /// search the text for a word get false.
        /// </summary>
        private string RunCommand(string commandLine, out int exitCode)
        {
            exitCode = -1;
            try
            {
                // Splits only at the first space, so "sc query QBDBMgrN" runs the program "sc"
                // with the arguments "query QBDBMgrN".
                string[] words = commandLine.Split(new char[] { ' ' }, 2);
                ProcessStartInfo info = new ProcessStartInfo(words[0], words.Length > 1 ? words[1] : "");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.CreateNoWindow = true;
                using (Process process = Process.Start(info))
                {
                    // Output is read asynchronously before the wait starts, so a child that fills
                    // the pipe buffer cannot stall while WaitForExit blocks.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    // Each wait can take up to COMMAND_TIMEOUT, so one call can block for up to
                    // about 60 s.
                    if (process.WaitForExit(COMMAND_TIMEOUT) && output.Wait(COMMAND_TIMEOUT))
                    {
                        exitCode = process.ExitCode;
                        return output.Result;
                    }
                    Logger.WriteToLog("Command timed out: " + commandLine);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Unable to run " + commandLine + ": " + e.Message);
            }
            return "";
        }

        private bool IsServiceRunning(string name)
        {
            // The state is judged by searching the sc query output for the text RUNNING.
            return RunCommand("sc query " + name).Contains("RUNNING");
        }

        public bool StopService(string name)
        {
            RunCommand("sc stop " + name);
            // The query runs right after the stop request, so a service that has not yet reached
            // STOPPED makes this return false.
            return RunCommand("sc query " + name).Contains("STOPPED");
        }

        public bool StartMonitorService()
        {
            RunCommand("sc start " + MONITOR_SERVICE);
            // Tries the port finder up to 10 times with 500 ms between tries. Because each try may
            // take up to 3 s, a start that never answers takes about 35 s to give up.
            for (int i = 0; i < 10; i++)
            {
                if (PingPortFinder("127.0.0.1", m_portFinderPort, m_productVersion))
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            return false;
        }

        public void StopQBDBServices()
        {
            RunCommand("sc stop " + DB_SERVICE);
        }

        public void StartQBDBServices()
        {
            RunCommand("sc start " + DB_SERVICE);
        }

        /// <summary>
        /// Hosting mode is taken to be on exactly when the database service is running.
        /// </summary>
        public bool GetDBInHostingMode(int productVersion)
        {
            return IsServiceRunning(DB_SERVICE);
        }

        /// <summary>
        /// Internet connection sharing counts as enabled when the SharedAccess service is running.
        /// </summary>
        public bool IsICSEnabled()
        {
            return IsServiceRunning(ICS_SERVICE);
        }

        private bool FirewallRuleExists(string name)
        {
            int exitCode;
            // netsh exits with 0 only when it finds a rule with this name. The same test is used
            // for both rule names.
            RunCommand("netsh advfirewall firewall show rule name=" + name, out exitCode);
            return exitCode == 0;
        }

        public void IsWindowsFirewallEnabled(int productVersion, int port, string installDir,
            ref bool firewallOn, ref bool exceptionsDefined)
        {
            // The firewall counts as on when the current profile's output contains "State"
            // followed by whitespace and "ON".
            firewallOn = Regex.IsMatch(
                RunCommand("netsh advfirewall show currentprofile state"), @"State\s+ON");
            m_monitorRuleDefined = FirewallRuleExists(MONITOR_SERVICE);
            m_dbRuleDefined = FirewallRuleExists(DB_SERVICE);
            // Both rules have to exist; if only one exists, exceptionsDefined is false.
            exceptionsDefined = m_monitorRuleDefined && m_dbRuleDefined;
        }

        public string GetExceptionsResultMessage()
        {
            return "Firewall rule " + MONITOR_SERVICE + (m_monitorRuleDefined ? " defined" : " not defined") +
                ", " + DB_SERVICE + (m_dbRuleDefined ? " defined" : " not defined");
        }

        public bool DefineExceptionWindowsFirewall(int productVersion, int port, string installDir,
            out int retVal, out string result, out bool firewallOn)
        {
            retVal = 0;
            result = "";
            // Each row holds a rule name and its inbound TCP port: the caller's port for the
            // monitor, and m_DBPort for the database.
            string[,] rules = { { MONITOR_SERVICE, port.ToString() }, { DB_SERVICE, m_DBPort.ToString() } };
            for (int i = 0; i < rules.GetLength(0); i++)
            {
                // Rules that already exist are skipped, so repeated calls do not add duplicates.
                // result gathers the netsh output of each add.
                if (!FirewallRuleExists(rules[i, 0]))
                {
                    result += RunCommand("netsh advfirewall firewall add rule name=" + rules[i, 0] +
                        " dir=in action=allow protocol=TCP localport=" + rules[i, 1], out retVal);
                }
            }
            firewallOn = false;
            bool exceptionsDefined = false;
            // Re-reads the firewall state and both rules after adding them, which also refreshes
            // the fields that GetExceptionsResultMessage reads.
            IsWindowsFirewallEnabled(productVersion, port, installDir, ref firewallOn, ref exceptionsDefined);
            return exceptionsDefined;
        }

        public string GetThirdPartyFirewallInfo(out string firewallsLookedFor)
        {
            firewallsLookedFor = string.Join(",", m_KnownFirewalls);
            ArrayList found = new ArrayList();
            foreach (Process process in Process.GetProcesses())
            {
                // Process names are lowercased and must match an entry exactly. A program running
                // in several processes is listed once.
                string name = process.ProcessName.ToLower();
                if (Array.IndexOf(m_KnownFirewalls, name) >= 0 && !found.Contains(name))
                {
                    found.Add(name);
                }
            }
            // Returns a comma-joined list, or "" when no known firewall process is running.
            return string.Join(",", (string[])found.ToArray(typeof(string)));
        }

        public bool ReverseLookup(string host)
        {
            try
            {
                // Resolves the host forward, takes the first address and resolves that address
                // back to a name. A failed lookup or an empty address list throws, which is caught
                // and gives false.
                IPAddress address = Dns.GetHostEntry(host).AddressList[0];
                string name = Dns.GetHostEntry(address).HostName;
                // A reverse answer that only repeats the numeric address counts as a failed
                // lookup.
                return !string.IsNullOrEmpty(name) && name != address.ToString();
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Reverse lookup of " + host + " failed: " + e.Message);
            }
            return false;
        }

        private static bool CanConnect(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false when the connect does not finish within CONNECT_TIMEOUT.
                    // A connect that is refused quickly throws instead, and the catch turns that
                    // into false.
                    return client.ConnectAsync(host, port).Wait(CONNECT_TIMEOUT);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool PingPortFinder(string ipAddress, int port, int productVersion)
        {
            return CanConnect(ipAddress, port);
        }

        public bool PingDBService(string hostName, string ipAddress, string installDir, int productVersion)
        {
            // The IP address is preferred when it is given; otherwise the host name is used.
            string target = string.IsNullOrEmpty(ipAddress) ? hostName : ipAddress;
            if (CanConnect(target, m_DBPort))
            {
                m_SybaseDatabaseLists["QB_" + hostName + "_" + productVersion] = target + ":" + m_DBPort;
                return true;
            }
            Logger.WriteToFileInfo("Database server on " + target + ":" + m_DBPort + " does not answer.");
            return false;
        }

        public string[] GetPortStatusString(string host, int productVersion)
        {
            int[] ports = { m_portFinderPort, m_DBPort };
            string[] lines = new string[ports.Length];
            for (int i = 0; i < ports.Length; i++)
            {
                // Produces one line per port, for example "Port 8019 on localhost is blocked".
                lines[i] = "Port " + ports[i] + " on " + host + (CanConnect(host, ports[i]) ? " is open" : " is blocked");
            }
            return lines;
        }

        public bool TcpIpProtocolStatus(out string errString)
        {
            errString = "";
            foreach (int port in new int[] { m_portFinderPort, m_DBPort })
            {
                // Probes the loopback address, so the result describes this machine only. With
                // port 8019 closed, errString becomes "Port 8019 is blocked. ".
                if (!CanConnect("127.0.0.1", port))
                {
                    errString += "Port " + port + " is blocked. ";
                }
            }
            return errString.Length == 0;
        }

        public bool CheckQBFileConnectivity(string file, string installDir, out bool openFailed,
            out int openErr, out bool writable)
        {
            openFailed = false;
            openErr = 0;
            try
            {
                // The file is opened for read and write while allowing others to read and write,
                // and then closed at once. Only whether the open succeeds matters.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                }
            }
            catch (Exception e)
            {
                openFailed = true;
                // openErr carries the exception's HResult, and stays 0 when the open succeeds.
                openErr = e.HResult;
                Logger.WriteToFileInfo("Unable to open " + file + ": " + e.Message);
            }
            // Writability is checked separately and even when the open failed, so both results are
            // always filled.
            writable = CheckWritable(file);
            return !openFailed;
        }

        public bool CheckWritable(string file)
        {
            try
            {
                // A GUID file name cannot collide with existing files. A path with no parent
                // folder makes Combine throw, which gives false.
                string probe = Path.Combine(Path.GetDirectoryName(file), Guid.NewGuid().ToString("N") + ".tmp");
                File.Create(probe).Close();
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Folder of " + file + " is not writable: " + e.Message);
            }
            return false;
        }

        public QBConnectivityReturnCodes FixPermission(int productVersion, string file)
        {
            // Named as NWCFFinder names the service user of a database manager version.
            string serviceUser = productVersion == 16 ? "QBDataServiceUser" : "QBDataServiceUser" + productVersion;
            bool ok;
            NWCFFinder.SetPermissionsForSpecificQBDataServiceUser(file, serviceUser, out ok);
            return ok ? QBConnectivityReturnCodes.ProblemFixed : QBConnectivityReturnCodes.Failure;
        }

        public QBConnectivityReturnCodes CheckNDFile(string file)
        {
            // The scanner tests show that CreateNdFile with true rewrites an .ND file whose
            // FilePath is wrong and then reports NdFileHasProblem, which is why that case maps to
            // ProblemFixed.
            switch (new NWCFFinder().CreateNdFile(file, true))
            {
                case NWCFFinder.cfReturnCodes.Success:
                    return QBConnectivityReturnCodes.Success;
                case NWCFFinder.cfReturnCodes.NdFileHasProblem:
                    return QBConnectivityReturnCodes.ProblemFixed;
                default:
                    return QBConnectivityReturnCodes.Failure;
            }
        }

        public bool IsOSVista()
        {
            OperatingSystem os = Environment.OSVersion;
            // True for any NT version with a major version of 6 or higher, not only the first one.
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }

        public static int GetUncPathFromLocalPath(string localPath, StringBuilder unc)
        {
            try
            {
                // Only paths that start with a drive letter and a colon are looked up. UNC paths,
                // relative paths and null, which throws and is caught, all return
                // ERROR_NOT_CONNECTED.
                if (localPath.Length >= 2 && localPath[1] == ':')
                {
                    // The drive's mapping is read from HKCU\Network\<letter>, value RemotePath.
                    using (RegistryKey drive = Registry.CurrentUser.OpenSubKey(@"Network\" + localPath[0]))
                    {
                        object remotePath = drive == null ? null : drive.GetValue("RemotePath");
                        if (remotePath != null)
                        {
                            unc.Append(remotePath.ToString()).Append(localPath.Substring(2));
                            return 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in GetUncPathFromLocalPath: " + e.Message);
            }
            return ERROR_NOT_CONNECTED;
        }

        public static bool IsIPAddressString(string s, out IPAddress address)
        {
            // address is null when the text does not parse as an IPv4 or IPv6 address.
            return IPAddress.TryParse(s, out address);
        }
    }
}

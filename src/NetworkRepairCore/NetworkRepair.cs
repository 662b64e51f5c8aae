/*
 * Diagnoses and repairs network access to a company file on Windows, delegating probes and fixes
 * to a QBConnectivity object and recording the results in one shared NetworkConnectivityStatus.
 * The constructor locates the installation, sets the working and common-files directories and
 * registers a native logging delegate. CheckNetworkAccessToFile resolves the host name and IP
 * address from the chosen file or the local machine, then fills the status with DNS, firewall,
 * port, share, database and file results. RepairNetworkAccessToFile reads those same status fields
 * to choose its fixes, so it relies on a prior check. Both methods report progress through
 * UpdateStatusMessage, which in utility-manager mode can also cancel them and return the status
 * gathered so far.
 */
using System;
using System.Runtime.InteropServices;
using NetworkRepairCoreUtil;
using System.Net.NetworkInformation;
using SharedTypeForFDAndNRT;
using System.Collections;
using System.Net;
using System.IO;
using System.Text;


namespace NetworkRepairCore
{
    public class NetworkRepair
    {
        //delegate void for catlogger
        public delegate void CATLOGGER(string logMsg);

		/// <summary>
		/// The native helper receives the managed logging delegate; m_delegate holds it in a static
		/// field, so it stays reachable for as long as the native side may call back.
		/// </summary>
		[DllImport("NetworkRepairUtil.dll")]
		public static extern bool InitializeCatLogger(CATLOGGER catLogFunction);

		/// <summary>
		/// Both privilege queries take the install directory; IsAdminUser and
		/// IsEelevatedAdminPreviliageReq wrap them and skip the call while m_installDir is null.
		/// </summary>
		[DllImport("NetworkRepairUtil.dll")]
		public static extern bool IsRunningWithAdminPrivileges(string installPath);

		[DllImport("NetworkRepairUtil.dll")]
		public static extern bool IsElevatedPrivilegesRequiredForAdminAccess(string installPath);

        /// <summary>
        /// One delegate instance is shared by every NetworkRepair object, and all native log
        /// messages are routed through logMethod.
        /// </summary>
        public static CATLOGGER m_delegate = new CATLOGGER(logMethod);

        /// <summary>
        /// The constructor sets this; when it is false, CheckNetworkAccessToFile skips every probe
        /// and returns the status unchanged.
        /// </summary>
        public bool QBInstallationFound
        {
            set;
            get;
        }

        /// <summary>
        /// The caller sets this before a check, as a local path, a mapped drive or a UNC path.
        /// ExtractInfoFromChosenFile may rewrite a mapped-drive path to UNC form. In
        /// utility-manager mode the value is treated as a folder rather than a file.
        /// </summary>
        public string FileFullName
        {
            set;
            get;
        }

        /// <summary>
        /// Filled during a check, either from the file's server or from the local machine; when the
        /// name cannot be pinged, it can end up holding the IP address instead.
        /// </summary>
        public string HostName
        {
            set;
            get;
        }

        public string IPAddress
        {
            set;
            get;
        }

        /// <summary>
        /// When true, share and file checks are skipped, and with no file chosen the host comes
        /// from HostName instead.
        /// </summary>
        public bool RemoteHosting
        {
            set;
            get;
        }

        public bool LocalHostingOnly
        {
            set;
            get;
        }

        /// <summary>
        /// Enables progress callbacks and cancellation, skips the database ping in checks and the
        /// database restart in repairs, and makes FileFullName count as a directory.
        /// </summary>
        public bool m_ServerUtilityManagerCall
        {
            set;
            get;
        }

        /// <summary>
        /// Stored inside m_ConnStatus, so it is only usable after the constructor has created that
        /// object; the constructor assigns it after that point.
        /// </summary>
        public bool m_InstallerCall
        {
            set
            {
                m_ConnStatus.InstallerCall = value;
            }
            get
            {
                return m_ConnStatus.InstallerCall;
            }
        }

        /// <summary>
        /// Read only by UpdateStatusMessage, so it cancels work only when a callback is attached
        /// and utility-manager mode is on.
        /// </summary>
        public bool m_cancelNetworkRepair
        {
            set;
            get;
        }

        public static void logMethod(string logMsg)
        {
            Utilities.Logger.WriteToLog(logMsg);
        }

        /// <summary>
        /// Any exception in the steps below is logged and swallowed, which can leave fields such as
        /// m_installDir null; later methods treat a null install directory as unknown.
        /// </summary>
        public NetworkRepair(string currQBInstallPath)
        {
            try
            {
                this.FileFullName = string.Empty;
                this.HostName = string.Empty;
                this.IPAddress = string.Empty;
                this.LocalHostingOnly = false;
                // to show / hide message box when utility runs from ServerManageInfo tool
                this.m_ServerUtilityManagerCall = false;
                this.m_cancelNetworkRepair = false;

				// Register catlogger during initialization of NR library (done once per NR loading into memory)
				InitializeCatLogger(m_delegate);

                m_QBConn = new QBConnectivity();
                m_ConnStatus = new NetworkConnectivityStatus();
                this.m_InstallerCall = false;
                this.m_DBPort = QBConnectivity.m_DBPort;
                int productVersion = 0;
                string installFile = null;
                int installAttrs = 0;
                this.m_installDir = null;

				// Only a Failure code marks the installation as missing; every other return code
				// counts as found.
				QBConnectivity.QBConnectivityReturnCodes returnStatus = 
					m_QBConn.GetInstallationType(currQBInstallPath, out productVersion, 
					out installAttrs, out installFile);
				if (returnStatus == QBConnectivity.QBConnectivityReturnCodes.Failure)
				{
					this.QBInstallationFound = false;
					Utilities.Logger.WriteToFileInfo("No valid QB installation found in the machine." + 
						"hence no network connectivity check");
				}
				else
				{
					this.QBInstallationFound = true;
				}
				
				// A null installFile makes the FileInfo constructor throw; the exception is caught
				// and m_installDir stays null.
				try
				{
					FileInfo fileInfo = new FileInfo(installFile);
					m_installDir = fileInfo.Directory.FullName;
					m_QBConn.installDir = m_installDir;
					Utilities.Logger.WriteToLog("Setting current directory to " + m_installDir);
					// Changes the process-wide working directory, so every later relative path in
					// the process resolves from the install folder.
					Directory.SetCurrentDirectory(m_installDir);
				}
				catch(Exception e)
				{
					Utilities.Logger.WriteToLog("Exception while setting current directory: " + e);
				}

				Utilities.Logger.WriteToLog("Install Directory :" + m_installDir);
	    
				// Only the directory part of the returned path is kept and handed to m_QBConn as
				// its common-files folder.
				string commonFilesPath = m_QBConn.GetCommonFolderPath();
				try
				{
					FileInfo fileInfo = new FileInfo(commonFilesPath);
					this.m_commonFoldersDir = fileInfo.DirectoryName;
					m_QBConn.commonFilesDir = this.m_commonFoldersDir;
					Utilities.Logger.WriteToLog("Common Files Directory :" + this.m_commonFoldersDir);
				}
				catch(Exception e)
				{
					Utilities.Logger.WriteToLog("Exception while getting Common files Directory: " + e);
				}
				
				// The version gates later checks: 19 or above runs file-open and port-finder
				// probes, anything lower reports Yellow for both.
				m_productVersion = productVersion;
				m_releaseNumber = installAttrs;
			}
            catch (Exception e)
            {
                Utilities.Logger.WriteToLog("NetworkRepair: " + e.ToString());
            }
        }

        public const string SHARE_NAME = "QuickBooks CompanyFiles";
        public const string SHARE_DESCRIPTION = "Shared this folder to access QuickBooks files OverNetwork ";
        /// <summary>
        /// Progress texts passed to NetworkCallback; each call through UpdateStatusMessage is also
        /// a point where a pending cancel stops the operation.
        /// </summary>
        public const string PING_DBSERVER = "Pinging DBServer to check Response...";
        public const string PORT_STATUS = "Checking ports for connectivity...";
        public const string FILE_CONNECTIVITY = "Checking for File and Folder permissions...";
        public const string DEFINE_EXCEPTIONS = "Defining exceptions for the Windows Firewall...";
        public const string START_QBCFMONITOR = "Starting MonitorService...";
        public const string START_QBDBMgr = "Starting Database Manager service...";
		public const string COMPFILE_NONHOSTING = "The Company File is not set to hosting mode...";
        public const string REP_NET_CON = "Repairing network connectivity...";
        public const string FOLDER_SHARE = "Sharing the folder for network access...";
        public const string VISTAWIN7_FOLDERSETTING = "Setting advanced network permissions For Vista/Win7 or higher";
        public const string STOP_QBCFMONITOR = "Stopping MonitorService...";
        public const string STOP_QBDBMgr = "Stopping Database Manager service...";
		/// <summary>
		/// The same port is passed to Init, every port-finder ping and the firewall exception
		/// calls.
		/// </summary>
		private int m_portFinderPort = 8019;
        /// <summary>
        /// True when the resolved host name is found within the local machine name; a repair only
        /// touches services when this is set.
        /// </summary>
        public bool m_isIpAddressLocal;
        public delegate void NetWorkRepairCallBack(NetworkRepair n, string displayMsg);
        private QBConnectivity m_QBConn;
        private NetworkConnectivityStatus m_ConnStatus;
        private int m_DBPort;
        /// <summary>
        /// Set by the caller; a workstation stops the monitor service during checks and skips the
        /// service repairs, while a server keeps or starts it.
        /// </summary>
        private bool _IsWorkStation;
        public event NetWorkRepairCallBack NetworkCallback;
        private int m_productVersion;
        private int m_releaseNumber;
        private string m_installDir;
		private string m_commonFoldersDir;
		private string LOCALHOST_IP = "127.0.0.1";

        public bool IsWorkStation()
        {
            return _IsWorkStation;
        }

        public void SetIsWorkStation(bool bIsWorkStation)
        {
            _IsWorkStation = bIsWorkStation;
        }

		/// <summary>
		/// Copies the hosting flags into the status, resolves the host, then runs the probes in a
		/// fixed order. Any cancel returns early with the fields filled so far. If host resolution
		/// fails, no probe runs and the status keeps its earlier values.
		/// </summary>
		public NetworkConnectivityStatus CheckNetworkAccessToFile()
		{
			m_ConnStatus.RemoteHostingServer = this.RemoteHosting;
			m_ConnStatus.LocalHostingOnly = this.LocalHostingOnly;

			// Re-initialises the connectivity helper on every check with the stored version and
			// port-finder port.
			m_QBConn.Init("", m_productVersion, m_portFinderPort);

			if (this.QBInstallationFound == true)
			{
				NWCoreErrors ret = NWCoreErrors.None;
    
				// An installer call has no company file, so the local machine is used as the host.
				if (this.m_InstallerCall == false)
				{
					ret = ExtractInfoFromChosenFile(); // get Host name or IP address
				}
				else
				{
					ret = GetLocalHostInfo();
				}
				
				if (ret == NWCoreErrors.None)
				{
					m_ConnStatus.HostingMode = GetHostingMode();

					// Get Win Firewall and firewall exception status
					m_ConnStatus.WindowsFirewall = GetWindowsFirewallInfo();
					m_ConnStatus.ThirdPartyFirewall = GetThirdPartyFirewallInfo();
					m_ConnStatus.PortsStatus = GetPortStatusForQuickBooks();
					m_ConnStatus.NetworkConnectivity = NetworkInterface.GetIsNetworkAvailable();
				
					if (this.RemoteHosting == false && this.m_InstallerCall == false)
					{
						// check if the file path chosen is UNC. If it is local path there is no point in doing
						// checks for sharing. No need to share the server.
						if (FileFullName.StartsWith("\\"))
						{
							m_ConnStatus.IsCompanyFileFolderShared = true;
						}
						else
						{
							string fileFullDirectoryName = string.Empty;
							// In utility-manager mode FileFullName is a folder, so a trailing
							// separator is added before the share query.
							if (m_ServerUtilityManagerCall == true)
							{
								fileFullDirectoryName = FileFullName + "\\";
							}
							else
							{
								fileFullDirectoryName = FileFullName;
							}
							m_ConnStatus.IsCompanyFileFolderShared = NetworkFolderShareSettings.IsFolderSharedOverNetwork(fileFullDirectoryName);
							m_ConnStatus.EveryOneAccessForFolderShare = NetworkFolderShareSettings.IsEveryOneShareAccess;
						}
					}

					
					
					// Reverse DNS check
					if (HostName.Length > 0)
					{
						bool bReverseLookupSucceeded = m_QBConn.ReverseLookup(HostName);
						if (bReverseLookupSucceeded == false)
						{
							bReverseLookupSucceeded = IsLocalMachine(HostName);
						}
						m_ConnStatus.ReverseIPLookup = bReverseLookupSucceeded;
					}
					
					if (UpdateStatusMessage(STOP_QBCFMONITOR)) return m_ConnStatus;
					// On a workstation the monitor service is stopped before the database and port
					// probes; a hosting server keeps it running for the port finder probe below.
					if (IsWorkStation()) m_QBConn.StopService("QBCFMonitorService");

					// In utility-manager mode no database ping runs, and DBServiceReachable keeps
					// whatever value it held before.
					if (m_ServerUtilityManagerCall == false)
					{
						if (UpdateStatusMessage(PING_DBSERVER)) return m_ConnStatus;
						m_ConnStatus.DBServiceReachable = m_QBConn.PingDBService(this.HostName,
							this.IPAddress, m_installDir, m_productVersion);
					}
					
					if (m_productVersion >= 19)
					{												
						bool bOpenFailed=false,bWritable=false;
						// The file-open check needs a local, non-installer run with a file chosen;
						// otherwise FileOpenStatus and FileDirWritable are left as they were.
						if (this.RemoteHosting == false && this.m_InstallerCall == false && FileFullName.Length > 0)
						{
							if (UpdateStatusMessage(FILE_CONNECTIVITY)) return m_ConnStatus; 
							int openErr=0;			
					        if (m_QBConn.CheckQBFileConnectivity(FileFullName, m_installDir, out bOpenFailed, out openErr, out bWritable))
							{
								m_ConnStatus.FileOpenStatus = ConnectivityStatus.Green;
							}
							else
							{
							m_ConnStatus.FileOpenStatus = ConnectivityStatus.Red;
							}
							m_ConnStatus.FileDirWritable = bWritable;
						}
						
						if (UpdateStatusMessage(PORT_STATUS)) return m_ConnStatus;
						// On a workstation a responding port finder leads to stopping the monitor
						// service: a successful stop records Red, and a failed stop only logs and
						// leaves the field unchanged. A server records Green, and no response
						// records Red.
						if (m_QBConn.PingPortFinder(IPAddress, m_portFinderPort, m_productVersion))
						{
							if (IsWorkStation())
							{
								if (m_QBConn.StopService("QBCFMonitorService") == true)
								{
									m_ConnStatus.PortFinderService = ConnectivityStatus.Red;
								}
								else
								{
									Utilities.Logger.WriteToLog(" Unable to stop QBCFMonitorService ");
								}
							}
							else
							{
								m_ConnStatus.PortFinderService = ConnectivityStatus.Green;
							}
						}
						else
						{
							m_ConnStatus.PortFinderService = ConnectivityStatus.Red;
						}
					}
					else
					{
						m_ConnStatus.PortFinderService = ConnectivityStatus.Yellow;
						m_ConnStatus.FileOpenStatus = ConnectivityStatus.Yellow;
						if (this.m_InstallerCall == false)
						{
							// The writable check also runs for versions below 19, except for
							// installer calls, which have no file.
							m_ConnStatus.FileDirWritable = m_QBConn.CheckWritable(FileFullName);
						}
					}
				}
			}
			return m_ConnStatus;
		}

		/// <summary>
		/// Returns true only when a callback is attached, utility-manager mode is on and the cancel
		/// flag is set. When the callback is attached in that mode and no cancel is pending, it
		/// sends the message and returns false; in every other case it does nothing and returns
		/// false.
		/// </summary>
		private bool UpdateStatusMessage(string Message)
		{
			bool cancelled = false;
			if (NetworkCallback != null && m_ServerUtilityManagerCall == true)
			{
				if (m_cancelNetworkRepair)
				{
					cancelled = true;
				}
				else
				{
					NetworkCallback(this, Message);
				}
			}
			return cancelled;
		}

		/// <summary>
		/// A substring test against the machine name: a machine named "OFFICE-PC1" matches a
		/// HostName of "OFFICE-PC". A DNS exception yields false.
		/// </summary>
		private bool IsLocalMachine(string hostName)
		{
			try
			{
				return Dns.GetHostName().Contains(HostName);
			}
			catch(Exception)
			{}
			return false;
		}

		/// <summary>
		/// Opens the Network and Sharing Center when IsOSVista is true and the network connections
		/// applet otherwise; it returns false only when Process.Start throws.
		/// </summary>
		public bool LaunchControlPanelNetworkSharingWnd()
		{
			try
			{
				
					if(m_QBConn.IsOSVista())
						System.Diagnostics.Process.Start("control.exe", "/name Microsoft.NetworkAndSharingCenter");
					else
						System.Diagnostics.Process.Start("control.exe", "ncpa.cpl"); 
					Utilities.Logger.WriteToLog("successfully launched the control panel network settings window");

			}
			catch(Exception e)
			{
				Utilities.Logger.WriteToLog("Coundn't launch the network sharing window "+e.ToString());
				return false;
			}
			return true;
		}

        /// <summary>
        /// Example: "C:\Data\Co\f.qbw" becomes folder "C:\Data\Co" with share name "Co". In
        /// utility-manager mode the input is already the folder. A path with no backslash makes
        /// Substring throw, which is caught and gives Failure.
        /// </summary>
        public int ShareFolder(string filename)
        {
            NetworkFolderShareSettings.SharingFolderErr ret = NetworkFolderShareSettings.SharingFolderErr.Failure;
            try
            {
                string folderPath = filename;
                int marker = 0;
                if (m_ServerUtilityManagerCall == false)
                {
                    marker = folderPath.LastIndexOf('\\');
                    folderPath = folderPath.Substring(0, marker);
                }
                marker = folderPath.LastIndexOf('\\');
                string shareName = folderPath.Substring(marker + 1);

                bool isOSVista = m_QBConn.IsOSVista();

                // A cancel returns Failure without sharing anything.
                if (UpdateStatusMessage(FOLDER_SHARE)) return (int)ret;
                ret = NetworkFolderShareSettings.ShareFolder(folderPath, shareName, SHARE_DESCRIPTION, isOSVista, true);
            }
            catch (Exception e)
            {
                Utilities.Logger.WriteToLog("Exception in sharing folder " + e.ToString());
            }
            return (int)ret;
        }

		/// <summary>
		/// The share name is the last path segment, or the whole string when there is no backslash.
		/// This returns true only when IsOSVista is true and the special permissions succeed. It
		/// does not catch exceptions; SetAdvancedNetworkPermissionsForVistaWin7 does.
		/// </summary>
		public bool SetAdvancedNetworkPermissionsForVistaWin7Ex(string companyFileDir)
		{
			int marker = companyFileDir.LastIndexOf('\\');
			string shareName = companyFileDir.Substring(marker+1); 

			if(m_QBConn.IsOSVista() && NetworkFolderShareSettings.SpecialPermissionsForVistaAndHigherVersions(companyFileDir, shareName, SHARE_DESCRIPTION)) 
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Strips the file name unless in utility-manager mode, then delegates; any exception is
		/// logged and gives false.
		/// </summary>
		public bool SetAdvancedNetworkPermissionsForVistaWin7(string filename)
		{
			try
			{
				string folderPath = filename;
				if (m_ServerUtilityManagerCall == false)
				{
					int marker = folderPath.LastIndexOf('\\');
					folderPath = folderPath.Substring(0, marker);

				}
				return SetAdvancedNetworkPermissionsForVistaWin7Ex(folderPath);

			}
			catch (Exception e)
			{
				Utilities.Logger.WriteToLog("Exception in sharing folder " + e.ToString());
			}
			return false;
		}

		/// <summary>
		/// Fixes are chosen from the firewall and share fields that an earlier check left in
		/// m_ConnStatus, applied in this order: firewall exceptions, share permissions, folder ACL,
		/// then the services on a local server. Any exception ends the repair and returns the
		/// status as it stands.
		/// </summary>
		public NetworkConnectivityStatus RepairNetworkAccessToFile()
		{
			try
			{
			Utilities.Logger.WriteToLog("Repairing network connectivity.");
			if (UpdateStatusMessage(REP_NET_CON))
				return m_ConnStatus;
	
			try
			{
				// Recomputed from the current HostName; if the DNS call throws, the value set
				// during the check is kept.
				m_isIpAddressLocal = Dns.GetHostName().Contains(HostName);
			}
			catch(Exception) {}

                // The two flags differ only in the OS test, so together they are true whenever the
                // firewall status is either of the two exceptions-not-defined states.
                bool bEnableAndExceptionDefinitionsAreNeeded =
                    (IsOSVistaHigher() &&
                        (m_ConnStatus.WindowsFirewall == FirewallStatus.ExceptionsNotDefined ||
                            m_ConnStatus.WindowsFirewall == FirewallStatus.DisabledExceptionNotDefined)
                    );
                bool bEnableAndExceptionDefinitionsAreNeeded4Xp =
                    (!IsOSVistaHigher() &&
                        (
                            m_ConnStatus.WindowsFirewall == FirewallStatus.ExceptionsNotDefined ||
                            m_ConnStatus.WindowsFirewall == FirewallStatus.DisabledExceptionNotDefined
                        )
                    );

                if (bEnableAndExceptionDefinitionsAreNeeded | bEnableAndExceptionDefinitionsAreNeeded4Xp)
			{
	            string result = string.Empty;
				bool testExceptionStatus = false;
				m_ConnStatus.FixAttempted = true;
				if (UpdateStatusMessage(DEFINE_EXCEPTIONS)) return m_ConnStatus;
                int retVal = 0;
                // On success the firewall status is read again, so the returned status shows the
                // new state; on failure only a message is stored.
                if (m_QBConn.DefineExceptionWindowsFirewall(m_productVersion,
                    m_portFinderPort, m_installDir, out retVal, out result, out testExceptionStatus))
				{
					Utilities.Logger.WriteToFileInfo("Windows firewall exceptions defined for QuickBooks.");
					m_ConnStatus.Fixed = true;
					m_ConnStatus.WindowsFirewall = GetWindowsFirewallInfo();
				}
				else
				{
					m_ConnStatus.FirewallExceptionStatus = "Failed to define Windows firewall" +
						" exceptions for QuickBooks.";
					Utilities.Logger.WriteToFileInfo(
						"Failed to define Windows firewall exceptions for QuickBooks.");
				}

			}
			else
			{
				// Even with no fix needed, the firewall status is refreshed before returning.
				m_ConnStatus.WindowsFirewall = GetWindowsFirewallInfo();
			}

			// Try to fix file/folder share, if it is a Vista computer
			if( m_QBConn.IsOSVista() && m_ConnStatus.IsCompanyFileFolderShared)
			{
				if (UpdateStatusMessage(VISTAWIN7_FOLDERSETTING)) return m_ConnStatus;
				if(SetAdvancedNetworkPermissionsForVistaWin7(FileFullName))
				{
					m_ConnStatus.Fixed = true;
				}
				else
				{
					Utilities.Logger.WriteToFileInfo("Failed to SetAdvancedNetworkPermissions"
						+ " for Vista/Win7");
				}
			}

			// Sets the ACL on the folder that holds the file: "C:\Data\Co\f.qbw" gives
			// "C:\Data\Co". Installer calls have no file and are skipped.
			if ((m_ConnStatus.IsCompanyFileFolderShared==true) && (m_ConnStatus.EveryOneAccessForFolderShare==false) && (m_InstallerCall == false))
			{
				string filepathName = FileFullName;
				int marker = filepathName.LastIndexOf('\\');
				NetworkFolderShareSettings.SetAccessControl4Fodler( filepathName.Substring(0,marker));
			}

			// Start QBCFMonitor and register port finder
			if (m_isIpAddressLocal)
			{
					if (!IsWorkStation())
					{
						if (UpdateStatusMessage(PORT_STATUS)) return m_ConnStatus;
						// The local port finder is pinged over loopback. If it does not answer,
						// the monitor service is started; if that fails, it is set to start
						// automatically through sc, started, and pinged again.
						bool bPingPortFinder =  m_QBConn.PingPortFinder(LOCALHOST_IP
							,m_portFinderPort, m_productVersion);
						if (bPingPortFinder == false)
						{
							if (UpdateStatusMessage(START_QBCFMONITOR)) return m_ConnStatus;
							bPingPortFinder = m_QBConn.StartMonitorService();
							if (bPingPortFinder == false)
							{
								Utilities.Logger.WriteToLog(" Starting QBCFMonitorService ");
								m_QBConn.RunCommand("sc config QBCFMonitorService start= auto");
								m_QBConn.RunCommand("sc start QBCFMonitorService");
								bPingPortFinder = m_QBConn.PingPortFinder(LOCALHOST_IP
									,m_portFinderPort, m_productVersion);
							}

							// FixAttempted is set here only when the first ping failed; a port
							// finder that already answered leaves it untouched.
							m_ConnStatus.FixAttempted = true;
							if (bPingPortFinder == true)
							{
								m_ConnStatus.PortFinderService = ConnectivityStatus.Green;
								
							}
							else
							{
								m_ConnStatus.PortFinderService = ConnectivityStatus.Red;
							}
							if (bPingPortFinder == false)
							{
								Utilities.Logger.WriteToFileInfo("Unable to start QBCFMonitorService. Cannot repair.");
							}

						}

	                    // ok stays false in utility-manager mode, so the file fixes below never
	                    // run there and the failure line is logged.
	                    bool ok = false;
						if (m_ServerUtilityManagerCall == false)
						{


							if (UpdateStatusMessage(STOP_QBDBMgr)) return m_ConnStatus;
							// The database services are stopped and then started, and the ping
							// that follows checks whether they came back.
							m_QBConn.StopQBDBServices();
							m_QBConn.StartQBDBServices();

							if (UpdateStatusMessage(PING_DBSERVER)) return m_ConnStatus;
							ok = m_QBConn.PingDBService(this.HostName, this.IPAddress, m_installDir, m_productVersion);
						}
						// If network pings fine, try corrective action only if the port finder can be contacted.
						if (ok && bPingPortFinder)
						{
							QBConnectivity.QBConnectivityReturnCodes permissionStatus, fileStatus;
							FixOpenFileStatus(out permissionStatus, out fileStatus);
							if (permissionStatus == QBConnectivity.QBConnectivityReturnCodes.ProblemFixed ||
								fileStatus == QBConnectivity.QBConnectivityReturnCodes.ProblemFixed)
							{
								m_ConnStatus.Fixed = true;
								m_ConnStatus.FixAttempted = true;
							}
						}
						if (ok == false)
						{
							Utilities.Logger.WriteToFileInfo("Unable to start QBDBMgrN. Cannot repair.");
						}
					}	        
			}
			else
			{
				Utilities.Logger.WriteToFileInfo("Tool cannot start QBDBMgrN,  QBCFMonitorService for remote machine.");
			}
		}
		catch (Exception e)
		{
			Utilities.Logger.WriteToLog("Exception when trying to repair file open status: " + e.ToString());
		}
		return m_ConnStatus;
	}

		/// <summary>
		/// Fills HostName and IPAddress from FileFullName, or from HostName or the local machine
		/// when no file is set. It returns None on success or an error code, and an error makes the
		/// caller skip all probes.
		/// </summary>
		private NWCoreErrors ExtractInfoFromChosenFile()
		{
			NWCoreErrors nwCoreErrRetVal = NWCoreErrors.None;
			if (FileFullName.Length > 0 )
			{
				if (FileFullName.StartsWith("\\\\") == false)
				{
					// Must be mapped drive if file name not starting with \\
					StringBuilder unc = new StringBuilder("");
					// Converts a mapped drive to its UNC form only when the call returns 0 and
					// fills the buffer; a plain local path stays unchanged.
					if (QBConnectivity.GetUncPathFromLocalPath(FileFullName, unc) == 0 && unc.Length > 0)
					{
					    FileFullName = unc.ToString();
					    Utilities.Logger.WriteToLog("UNC Conversion for mapped drive is " + FileFullName);
					}
				}
				// A missing file is classified through GetAccessControl: an access denial gives
				// UnauthorizedFileAccess and any other exception gives FileException. If the call
				// succeeds, None is returned without resolving a host.
				if (this.m_ServerUtilityManagerCall == false && File.Exists(FileFullName) == false)
				{					
					try 
					{ 
						File.GetAccessControl(FileFullName);
					}
					catch (UnauthorizedAccessException)
					{
						nwCoreErrRetVal = NWCoreErrors.UnauthorizedFileAccess;
						Utilities.Logger.WriteToFileInfo("You don’t have permission to" + 
							" access " + FileFullName + ". Ask your administrator for assistance.");
					}
					catch // any other exception
					{
						nwCoreErrRetVal = NWCoreErrors.FileException;
						Utilities.Logger.WriteToFileInfo("Could not find the company file "
							 + FileFullName + ". Check the name and try again.");
					}
					return nwCoreErrRetVal;
				}
				// Process the server name from the file name
				
				if (FileFullName.StartsWith("\\\\"))
				{
					if (FileFullName.Length > 2)
					{
						try
						{
							// "\\\\srv\\share\\f.qbw" gives unc[0] = "srv". For an IP literal no
							// DNS lookup is done, ipHostEntry stays null and the IP becomes
							// HostName and IPAddress.
							string[] unc = FileFullName.Substring(2).Split(new char[]{'\\'});
							IPHostEntry ipHostEntry = null;
							IPAddress ipAddr;
	                        if ((QBConnectivity.IsIPAddressString(unc[0], out ipAddr)==false))
								ipHostEntry = Dns.GetHostEntry(unc[0]);
							if (ipHostEntry != null)
							{
								// A fully qualified name keeps only its first label:
								// "srv.corp.local" becomes "srv".
								if (ipHostEntry.HostName.Contains("."))
								{
									string[] str = ipHostEntry.HostName.Split(new char[]{'.'});
									this.HostName = str[0];
								}
								else
								{
									this.HostName = ipHostEntry.HostName;
								}
								// Takes the first resolved address, which may be IPv6.
								this.IPAddress = ipHostEntry.AddressList[0].ToString();
								m_isIpAddressLocal = System.Net.Dns.GetHostName().Contains(HostName);
								//try to resolve the host name to an ip address
								if (false == Utilities.Util.PingHost(HostName))
								{
									//unable to ping the host name so use the ip address.
									HostName = IPAddress;
								}
							}
							else // reverse DNS did not work use the IP address as HostName
							{
								this.HostName = ipAddr.ToString();
								this.IPAddress = this.HostName;
							}
						}
						catch (Exception)
						{
							string[] unc = FileFullName.Substring(2).Split(new char[]{'\\'});
							Utilities.Logger.WriteToLog("Exception while getting Host entry for " + unc[0]);
							nwCoreErrRetVal = NWCoreErrors.ExceptionGettingHostEntry;
						}						
					}
					else
					{
						Utilities.Logger.WriteToLog("Invalid network path.");
						nwCoreErrRetVal = NWCoreErrors.InvalidNWPath;
					}

				}
				else
				{
					// A local path means this machine, so the host comes from GetLocalHostInfo and
					// the IP becomes loopback.
					nwCoreErrRetVal = GetLocalHostInfo();
				}
			}
			else if (this.RemoteHosting == true)
			{
				if (HostName.Length == 0)
				{
					// try to get local host name
					nwCoreErrRetVal = GetLocalHostInfo();
				}
				else
				{
					try
					{
						IPHostEntry ipHostEntry = Dns.GetHostEntry(HostName);
						// Each non-link-local address overwrites the previous one, so the last
						// such address wins; if every address is link-local, IPAddress keeps its
						// previous value.
						for (int i = 0; i <= ipHostEntry.AddressList.Length - 1; i++)
						{
							if (!(ipHostEntry.AddressList[i].IsIPv6LinkLocal)) 
								this.IPAddress = ipHostEntry.AddressList[i].ToString();
						}
						string[] str = ipHostEntry.HostName.Split(new char[]{'.'});
						//try to resolve the host name to an ip address
						if (true == Utilities.Util.PingHost(str[0]))
						{
							HostName = str[0];
						}
						else
						{
							//unable to ping the host name so use the ip address.
							HostName = IPAddress;
						}
					}
					catch (Exception ex)
					{
						Utilities.Logger.WriteToLog("Exception getting host info for " + HostName + " : " + ex.Message);
						nwCoreErrRetVal = NWCoreErrors.ExceptionGettingHostEntry;
					}
				}
			}
		
			return nwCoreErrRetVal;
		}

        /// <summary>
        /// Uses the short machine name ("pc.corp.local" becomes "pc") and always sets the IP to
        /// loopback; a DNS exception returns ExceptionGettingHostEntry.
        /// </summary>
        private NWCoreErrors GetLocalHostInfo()
        {
            try
            {
                IPHostEntry h = Dns.GetHostEntry(Dns.GetHostName());
                if (h.HostName.Contains(@"."))
                {
                    string[] str = h.HostName.Split(new char[] { '.' });
                    HostName = str[0];
                }
                else
                {
                    HostName = h.HostName;
                }
                this.IPAddress = LOCALHOST_IP;
            }
            catch (Exception ex)
            {
                Utilities.Logger.WriteToLog("Exception in GetLocalHostInfo: " + ex.Message);
                return NWCoreErrors.ExceptionGettingHostEntry;
            }
            return NWCoreErrors.None;
        }

        private bool GetHostingMode()
        {
            return m_QBConn.GetDBInHostingMode(m_productVersion);
        }


        /// <summary>
        /// An enabled ICS overrides the firewall query. Otherwise the two flags map to four states:
        /// true/true ExceptionsDefined, true/false ExceptionsNotDefined, false/true
        /// DisabledExceptionDefined, false/false DisabledExceptionNotDefined. Unknown remains if
        /// the query throws.
        /// </summary>
        private FirewallStatus GetWindowsFirewallInfo()
        {
            FirewallStatus status = FirewallStatus.Unknown;

            try
            {
                if (m_QBConn.IsICSEnabled())
                {
                    status = FirewallStatus.ICSEnabled;
                }
                else
                {
                    bool testExceptionStatus = false;
                    bool exceptionStatus = false;
                    m_QBConn.IsWindowsFirewallEnabled(m_productVersion, m_portFinderPort,
                        m_installDir, ref testExceptionStatus, ref exceptionStatus);

                    if (testExceptionStatus && exceptionStatus)
                    {
                        status = FirewallStatus.ExceptionsDefined;
                    }
                    else if (testExceptionStatus && !exceptionStatus)
                    {
                        status = FirewallStatus.ExceptionsNotDefined;
                    }
                    else if (!testExceptionStatus && exceptionStatus)
                    {
                        status = FirewallStatus.DisabledExceptionDefined;
                    }
                    else if (!testExceptionStatus && !exceptionStatus)
                    {
                        status = FirewallStatus.DisabledExceptionNotDefined;
                    }

                    // The helper's result message is stored only when exceptions are defined.
                    if (status == FirewallStatus.ExceptionsDefined || status == FirewallStatus.DisabledExceptionDefined)
                    {
                        m_ConnStatus.FirewallExceptionStatus = m_QBConn.GetExceptionsResultMessage();
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.WriteToLog("Exception in GetWindowsFirewallStatus: " + e.ToString());
            }
            finally
            {
                Utilities.Logger.WriteToFileInfo("Windows firewall status: " + status.ToString());
            }
            return status;
        }

        /// <summary>
        /// The helper returns a comma-separated list, so "A,B" becomes ["A","B"]. The result is
        /// null when the list is empty or the call throws.
        /// </summary>
        private string[] GetThirdPartyFirewallInfo()
        {
            string lstFirewall = "";
            string[] ThirdPartyFirewall = null;
            try
            {
                string procList = m_QBConn.GetThirdPartyFirewallInfo(out lstFirewall);
                if (procList.Equals(""))
                {
                    Utilities.Logger.WriteToFileInfo("No third party firewall detected.");
                }
                else
                {
                    Utilities.Logger.WriteToFileInfo("Third Party Firewalls detected :" + procList);
                    ThirdPartyFirewall = procList.Split(new char[] { ',' });
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.WriteToLog("Exception in GetThirdPartyFirewallInfo: " +
                                     e.ToString());
            }

            return ThirdPartyFirewall;
        }


		/// <summary>
		/// Both outputs start as Failure. If FixPermission throws, CheckNDFile is never called and
		/// fileStatus stays Failure.
		/// </summary>
		private void FixOpenFileStatus(
			out QBConnectivity.QBConnectivityReturnCodes permissionStatus,
			out QBConnectivity.QBConnectivityReturnCodes fileStatus)
		{
			Utilities.Logger.WriteToLog("FixOpenFileStatus Method parameters: filePath = " + FileFullName);
			permissionStatus = QBConnectivity.QBConnectivityReturnCodes.Failure;
			fileStatus = QBConnectivity.QBConnectivityReturnCodes.Failure;
			try
			{	
					permissionStatus = m_QBConn.FixPermission(m_productVersion, FileFullName);
					Utilities.Logger.WriteToLog("FixFileOpenStatus - File permission Status : " +
										 permissionStatus);

				
					fileStatus = m_QBConn.CheckNDFile(FileFullName);
					Utilities.Logger.WriteToFileInfo("FixFileOpenStatus - ND file Status : " +
										 fileStatus);			
			}
			catch (Exception e)
			{
				Utilities.Logger.WriteToLog("Exception trying to fix file open status : " +
									 e.ToString());
			}
		}
        
		// The function IsRunningWithAdminPrivileges is imported from NetworkRepairUtil.dll.
		// Instead of checking if user is the Admin user to perform networkrepair operations,
		// check if the user is running with admin privileges before allowing
		// Advanced network type repair operations.
        public bool IsAdminUser()
        {
            bool ret = true;
            try
            {
                if (m_installDir != null)
                {
                    ret = IsRunningWithAdminPrivileges(m_installDir);
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.WriteToLog("exception in networkcore:Isadminuser" + e.ToString());
            }
            return ret;
        }

		// Function to check whether elevated admin privileges are necessary
		public bool IsEelevatedAdminPreviliageReq()
		{
			// Defaults to true when the install directory is unknown.
			bool ret = true;
			if (m_installDir != null)
			{
				ret = IsElevatedPrivilegesRequiredForAdminAccess(m_installDir);
			}
			return ret;
		}

		public bool IsOSVistaHigher()
        {
            return m_QBConn.IsOSVista();
        }

        public bool GetBlockingPortsInfo(out string Errstring)
        {
           return m_QBConn.TcpIpProtocolStatus(out Errstring);
        }

		/// <summary>
		/// Probes the ports on HostName, or on IPAddress when there is no name, and returns null
		/// when IsLocalMachine reports this machine.
		/// </summary>
		public string[] GetPortStatusForQuickBooks()
		{
			string hostName = "";
			if (HostName.Length > 0)
			{
				hostName = HostName;
			}
			else if (IPAddress.Length > 0)
			{
				hostName = IPAddress;
			}
			if (IsLocalMachine(hostName) == false)
			{
				return m_QBConn.GetPortStatusString(hostName, m_productVersion);
			}
			return null;
		}
		/// <summary>
		/// Returns the static table held by QBConnectivity, so every caller shares the same
		/// instance.
		/// </summary>
		public Hashtable GetServerList()
		{
			return QBConnectivity.m_SybaseDatabaseLists;
		}
    }
}

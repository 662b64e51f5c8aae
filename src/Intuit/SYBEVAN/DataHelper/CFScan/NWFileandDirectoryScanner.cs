/*
 * Walks a directory tree for files with the given extensions, writes or rewrites a companion ".ND"
 * file beside each match, and grants read/write on the file to each service user listed in the
 * registry. FindFiles does the walk and can be called directly, or StartScanning runs it on a
 * background thread with the constructor's path, extensions and recursion flag. The shared
 * _ContinueScanning flag lets StopScanning end the walk early. FindFiles checks it between
 * extensions and before recursing, and StopScanning waits until the thread exits. Matches collect
 * in _qbFileList and _ndFileList. The service-user list is read once and cached statically for
 * every instance.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;
using Utilities;

namespace Intuit.SYBEVAN.DataHelper.CFScan
{
    /// <summary>
    /// Signature for ScannerFolderChange; folderName is the directory FindFiles has accepted and is
    /// about to search.
    /// </summary>
    public delegate void ScannerFolderChangeHandler(object sender, string folderName);

    public class NWCFFinder
    {
        [DllImport("PermissionMgr.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        public static extern bool ValidateUserRPermission(String filePath, ref String ownerName, int nameBufLen, bool checkGuestUser, ref bool errorOccurred);

        /// <summary>
        /// Used by both SetPermissionsForSpecificQBDataServiceUser overloads to grant read/write on
        /// a path to a named service user; its bool result is what those overloads treat as the
        /// outcome.
        /// </summary>
        [DllImport("PermissionMgr.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        static extern bool SetServiceUserRWPermission(String filePath, string serviceUsername, ref String ownerName, int bufLen, ref bool errorOccurred);

        /// <summary>
        /// Returns 0 on failure, which ReWriteNDFileWithNotification uses to fall back to the path
        /// exactly as given.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath, int longPathLength);

        /// <summary>
        /// Raised through OnFolderChange from whatever thread runs FindFiles, so during a
        /// background scan handlers run on the scanner thread.
        /// </summary>
        public event ScannerFolderChangeHandler ScannerFolderChange;

        /// <summary>
        /// Null for an instance made with the parameterless constructor, which never sets
        /// _baseDirectory.
        /// </summary>
        public string GetScannerPath() { return _baseDirectory; }

        /// <summary>
        /// GeneralFailure is 0, so it is also the default value of this enum and the starting value
        /// of every method's result.
        /// </summary>
        public enum cfReturnCodes
        {
            GeneralFailure = 0,
            Success,
            InvalidDirectory,
            NotAuthorized,
            IOError,
            NdAlreadyExists,
            NdFileHasProblem,
            NdFileDoesNotExists
        }

        /// <summary>
        /// Only a starting capacity; the lists grow past it as needed.
        /// </summary>
        private const int k_FileListInitCapacity = 100;
        /// <summary>
        /// Extensions are given without the dot because FindFiles builds its pattern as "*." plus
        /// the type.
        /// </summary>
        public static string[] qbFileTypes = { "qbw", "qba" };
        /// <summary>
        /// Appended to the full company file name, so "a.qbw" gets "a.qbw.ND" rather than having
        /// its extension replaced.
        /// </summary>
        public const string kNDFileExt = ".ND";
        /// <summary>
        /// Key of the one line the rewrite methods change; every other line of an .ND file is
        /// copied as read.
        /// </summary>
        private const string kFilePathTag = "FilePath";
        /// <summary>
        /// FindFiles only appends to this list and never clears it, so scanning the same tree twice
        /// adds each file twice.
        /// </summary>
        public System.Collections.ArrayList _qbFileList;
        /// <summary>
        /// Gets an entry only when CreateNdFile returned Success, i.e. a new .ND file was written;
        /// files whose .ND already existed are left out.
        /// </summary>
        public System.Collections.ArrayList _ndFileList;
        /// <summary>
        /// Cooperative stop flag, read by FindFiles and cleared by StopScanning; the scanning
        /// constructor leaves it false until StartScanning sets it.
        /// </summary>
        private bool _ContinueScanning;
        private string _baseDirectory;
        private string[] _fileTypes;
        private bool _recurseSubFolders;
        /// <summary>
        /// Created unstarted by the scanning constructor and null after the parameterless one, so
        /// StartScanning, StopScanning and ScanAlive need the scanning constructor.
        /// </summary>
        private Thread _scanThread;
        /// <summary>
        /// Only stored and returned through SetStartTime/GetStartTime; nothing in this class reads
        /// it otherwise.
        /// </summary>
        private DateTime _start;
        private bool _isDone;

        //Denali Compitable changes
        private const string QB_DBMGR_REGISTRY_LOCATION = @"SOFTWARE\Intuit\DBMgr\";
        /// <summary>
        /// Format for per-version service user names; {0} receives the registry subkey name.
        /// </summary>
        private const string QB_DATASERVICE_USER = "QBDataServiceUser{0}";
        /// <summary>
        /// Used instead of the formatted name when the subkey number equals DENALI_DBMGR_VERSION.
        /// </summary>
        private const string QB_DATASERVICE_USER_DENALI = "QBDataServiceUser";
        private static int DENALI_DBMGR_VERSION = 16;
        /// <summary>
        /// Filled on the first SetCompanyFilePermission call and reused afterwards, so registry
        /// changes made later in the process are not seen.
        /// </summary>
        private static System.Collections.ArrayList s_QBDataServiceUserList = null;



        /// <summary>
        /// For direct calls to FindFiles or CreateNdFile: _ContinueScanning starts true so a direct
        /// FindFiles is not cut short, and no thread or base directory is set.
        /// </summary>
        public NWCFFinder()
        {
            _qbFileList = new System.Collections.ArrayList(k_FileListInitCapacity);
            _ndFileList = new System.Collections.ArrayList(k_FileListInitCapacity);
            _ContinueScanning = true;
        }
        public bool WeAreScanning()
        {
            return _ContinueScanning;
        }

        /// <summary>
        /// Stores the scan parameters and builds an unstarted thread; nothing runs until
        /// StartScanning.
        /// </summary>
        public NWCFFinder(string baseDirectory, string[] fileTypes, bool recurseSubFolders)
        {
            _qbFileList = new System.Collections.ArrayList(k_FileListInitCapacity);
            _ndFileList = new System.Collections.ArrayList(k_FileListInitCapacity);
            _ContinueScanning = false;

            _baseDirectory = baseDirectory;
            _fileTypes = fileTypes;
            _recurseSubFolders = recurseSubFolders;

            _scanThread = new Thread(new ThreadStart(this.FindThreadProc));
            _scanThread.Name = "Scanner Thread";
            _isDone = false;
        }

        /// <summary>
        /// Thread entry point; FindFiles' return code is discarded, so a background scan reports
        /// results only through the lists and the event.
        /// </summary>
        private void FindThreadProc()
        {
            FindFiles(_baseDirectory, _fileTypes, _recurseSubFolders);
        }

        public string GetBaseDirectory()
        {
            return _baseDirectory;
        }

        public void SetDone()
        {
            _isDone = true;
        }
        public bool GetDone()
        {
            return _isDone;
        }

        public void SetStartTime(DateTime start)
        {
            _start = start;
        }
        public DateTime GetStartTime()
        {
            return _start;
        }


        /// <summary>
        /// Searches one directory per extension, then recurses. The result reflects only this
        /// directory: an accepted directory returns Success even when nested searches fail, because
        /// the recursive calls' return codes are ignored and their exceptions are logged.
        /// </summary>
        public cfReturnCodes FindFiles(string baseDirectory, string[] fileTypes, bool recurseSubFolders)
        {
            cfReturnCodes retcode = cfReturnCodes.GeneralFailure;
            bool filesFound = false;

            //probably dont have to do this on the first entry 
            DirectoryInfo tempdir = new DirectoryInfo(baseDirectory);
            // A drive root is accepted as is; any other directory must exist and not be Hidden, so
            // a hidden folder and its whole subtree are skipped. Example: for "C:\" GetPathRoot
            // returns "C:\", so the first test passes.
            if (Path.GetPathRoot(baseDirectory) == baseDirectory || (Directory.Exists(baseDirectory) && ((tempdir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)))
            {
                OnFolderChange(baseDirectory);
                retcode = cfReturnCodes.Success;

                foreach (string fileType in fileTypes)
                {
                    // Example: "qbw" gives "*.qbw". With a three-character extension
                    // Directory.GetFiles also matches longer extensions that begin with it, such
                    // as "a.qbwx".
                    string strSearch = "*." + fileType;

                    // An exception from GetFiles or from handling one file skips the rest of this
                    // extension's files and is logged; the next extension is still searched.
                    try
                    {
                        string[] fullPathFileNames = Directory.GetFiles(baseDirectory, strSearch);

                        foreach (string companyFileName in fullPathFileNames)
                        {
                            // Only a newly created .ND file counts; an existing one is rewritten
                            // and returns NdAlreadyExists, so it is not added to _ndFileList.
                            if (cfReturnCodes.Success == CreateNdFile(companyFileName))
                            {
                                _ndFileList.Add(companyFileName + kNDFileExt);
                            }
                            _qbFileList.Add(companyFileName);
                            SetCompanyFilePermission(companyFileName);
                            filesFound = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("Exception handled: " + e.Message);
                    }
                    // The stop flag is checked between extensions, not between files, so all files
                    // of the current extension are handled first.
                    if (!_ContinueScanning)
                    {
                        break;
                    }
                }
                // The directory itself gets service-user permissions only if it held at least one
                // match and the scan has not been stopped.
                if (filesFound && true == _ContinueScanning)
                {
                    // Drive roots are left alone; only subfolders get their permissions changed.
                    if (System.IO.Directory.GetDirectoryRoot(baseDirectory) != baseDirectory)
                    {
                        try
                        {
                            SetCompanyFilePermission(baseDirectory);
                        }
                        catch (Exception e)
                        {
                            Logger.WriteToLog("Exception handled: " + e.Message);
                        }
                    }
                }
                if ((true == recurseSubFolders) && (true == _ContinueScanning))
                {
                    // An exception escaping a nested call ends this loop, so the remaining sibling
                    // folders are not searched.
                    try
                    {
                        string[] directories = Directory.GetDirectories(baseDirectory);
                        foreach (string directory in directories)
                        {
                            FindFiles(directory, fileTypes, recurseSubFolders);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("Exception handled: " + e.Message);
                    }
                }
            }
            else if (!tempdir.Exists || (tempdir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                // A missing directory yields InvalidDirectory; an existing hidden one falls
                // through and returns GeneralFailure.
                retcode = cfReturnCodes.InvalidDirectory;
            }

            return retcode;
        }

        /// <summary>
        /// Does nothing while a scan is running. The return value is IsAlive read after the start,
        /// which can already be false if the scan finished very quickly.
        /// </summary>
        public bool StartScanning()
        {
            if (false == _scanThread.IsAlive)
            {
                _ContinueScanning = true;
                // A thread runs once: a finished scan gets a new one.
                _scanThread = new Thread(new ThreadStart(this.FindThreadProc));
                _scanThread.Name = "Scanner Thread";
                _scanThread.Priority = ThreadPriority.Highest;
                _scanThread.Start();
            }

            return _scanThread.IsAlive;
        }
        /// <summary>
        /// Blocks, polling every 500 ms, until the thread exits. The scan only sees the flag at its
        /// checkpoints, so files of the current extension are still processed before this returns.
        /// </summary>
        public bool StopScanning()
        {
            _ContinueScanning = false;
            while (true == _scanThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            return true;
        }
        public bool ScanAlive()
        {
            return _scanThread.IsAlive;
        }

        /// <summary>
        /// Creates the .ND file if missing; otherwise it rewrites the file's FilePath line to
        /// theCompanyFileName and reports NdAlreadyExists. Exceptions from the rewrite are not
        /// caught here.
        /// </summary>
        public cfReturnCodes CreateNdFile(string theCompanyFileName)
        {
            cfReturnCodes ret = cfReturnCodes.GeneralFailure;
            string fullNdFileName = theCompanyFileName + kNDFileExt;
            if (!File.Exists(fullNdFileName))
            {
                ret = CreateNewNDFile(fullNdFileName, theCompanyFileName);
            }
            else
            {
                 ReWriteNdFile(theCompanyFileName);
                 ret = cfReturnCodes.NdAlreadyExists;
            }
            return ret;
        }

        /// <summary>
        /// Behaves like the one-argument overload except when the .ND file exists and
        /// needNotification is set. The result then comes from ReWriteNDFileWithNotification:
        /// Success or NdFileHasProblem, depending on whether the recorded path matched.
        /// </summary>
        public cfReturnCodes CreateNdFile(string theCompanyFileName, bool needNotification)
        {
            cfReturnCodes ret = cfReturnCodes.GeneralFailure;
            string fullNdFileName = theCompanyFileName + kNDFileExt;
            if (!File.Exists(fullNdFileName))
            {
                ret = CreateNewNDFile(fullNdFileName, theCompanyFileName);
            }
            else
            {
                if (needNotification)
                {
                    ret = ReWriteNDFileWithNotification(theCompanyFileName, true);
                }
                else
                {
                    ReWriteNdFile(theCompanyFileName);
                    ret = cfReturnCodes.NdAlreadyExists;
                }
            }

            return ret;
        }
        /// <summary>
        /// Reads every line into memory, then rewrites the file with CRLF line endings. With
        /// shouldFixProblem the FilePath value becomes the long form of theCompanyFileName;
        /// otherwise the stored value is kept. The file is rewritten whether or not a mismatch was
        /// found.
        /// </summary>
        public cfReturnCodes ReWriteNDFileWithNotification(string theCompanyFileName, bool shouldFixProblem)
        {
            cfReturnCodes ret = cfReturnCodes.Success;
            string fullNdFileName = theCompanyFileName + kNDFileExt;

            ArrayList contents = new ArrayList();

            if (File.Exists(fullNdFileName))
            {

                using (StreamReader sr = File.OpenText(fullNdFileName))
                {
                    string inputLine = "";
                    while ((inputLine = sr.ReadLine()) != null)
                    {
                        contents.Add(inputLine);
                    }
                    sr.Close();
                }
            }
            else
            {
                ret = cfReturnCodes.NdFileDoesNotExists;
            }

            // A missing or empty file is never reopened for writing.
            if (0 != contents.Count)
            {

                // The whole file was read before this point because Truncate empties it on open.
                using (FileStream fs = new FileStream(fullNdFileName, FileMode.Truncate, FileAccess.Write, FileShare.Read, 8, false))
                {
                    byte[] newLine = null;

                    foreach (string line in contents)
                    {
                        string[] items = line.Split('=');

                        // Lines without '=', such as the comment header and "[NetConnect]", are
                        // copied unchanged.
                        if (1 < items.Length)
                        {
                            if (kFilePathTag == items[0])
                            {
                                StringBuilder outputFile = new StringBuilder(1024);
                                StringBuilder outputNdFile = new StringBuilder(1024);

                                // Both paths are expanded so a short 8.3 name and its long name
                                // compare equal; when expansion fails, for example because the
                                // path does not exist, the text is used as given.
                                if (GetLongPathName(theCompanyFileName, outputFile, outputFile.Capacity) == 0)
                                {
                                    outputFile.Append(theCompanyFileName);
                                }
                                if (GetLongPathName(items[1], outputNdFile, outputNdFile.Capacity) == 0)
                                {
                                    outputNdFile.Append(items[1]);
                                }
                                string companyFileName = outputFile.ToString();
                                string ndFileName = outputNdFile.ToString();

                                // Case-insensitive comparison, so "C:\DATA\A.QBW" and
                                // "c:\data\a.qbw" count as the same path.
                                if (!companyFileName.ToUpper().Equals(ndFileName.ToUpper()))
                                {
                                    ret = cfReturnCodes.NdFileHasProblem;
                                }
                                if (shouldFixProblem)
                                {
                                    newLine = new UTF8Encoding(true).GetBytes(("FilePath=" + companyFileName + "\r\n"));
                                }
                                else
                                {
                                    newLine = new UTF8Encoding(true).GetBytes(("FilePath=" + items[1] + "\r\n"));
                                }
                            }
                            else
                            {
                                newLine = new UTF8Encoding(true).GetBytes(line + "\r\n");
                            }
                        }
                        else
                        {
                            newLine = new UTF8Encoding(true).GetBytes(line + "\r\n");
                        }
                        // Every line, including the last, is written with a trailing CRLF whatever
                        // the original line ending was.
                        fs.Write(newLine, 0, newLine.Length);
                    }
                }
            }

            return ret;
        }
        //
        // if there is a problem with the nd file rewrite it with the current filename
        // leave other entries intact
        //

        // Sets the read/write permissions on local path for the device association user
        public static void SetCompanyFilePermission(string localPath)
        {
            //Denali Compatible changes
            if (s_QBDataServiceUserList == null)
            {
                // An empty result, from a missing key or a read failure, is cached too, so no
                // permissions are set on this or any later call.
                s_QBDataServiceUserList = GetQBDataServiceUserListInstalled();
            }

            // Set permissions for service user on single company file path
            foreach (string serviceUser in s_QBDataServiceUserList)
            {
                // Each user is handled independently; a failure for one is logged and the loop
                // continues.
                SetPermissionsForSpecificQBDataServiceUser(localPath, serviceUser);
            }
        }

        // Sets the read/write permission on local path for single QBDataServiceUser. pass empty string for non-Denali systems.
        public static void SetPermissionsForSpecificQBDataServiceUser(string localPath, string serviceUser)
        {
            bool errorOccurred = false;
            string ownerName = null;
            int bufSize = 0;
            // Exceptions from the native call, such as a missing PermissionMgr.dll, are logged and
            // not rethrown.
            try
            {
                errorOccurred = SetServiceUserRWPermission(localPath, serviceUser, ref ownerName, bufSize, ref errorOccurred);
                if (!errorOccurred)
                {
                    Logger.WriteToFileInfo(string.Format("Unable to set permissions for service user: {0} on {1}", serviceUser, localPath));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToFileInfo(string.Format("Unable to set permissions for service user: {0} {1}", serviceUser, ex));
            }
            
        }

        /// <summary>
        /// Sets the read/write permission on local path for single QBDataServiceUser. pass empty string for non-Denali systems.
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="serviceUser"></param>
        /// <param name="errorOccurred"> Result of the permission call </param>
        public static void SetPermissionsForSpecificQBDataServiceUser(string localPath, string serviceUser,out bool errorOccurred)
        {
            // Same call as the overload above, but the native result is handed back to the caller;
            // it stays false if the call throws.
            errorOccurred = false;
            string ownerName = null;
            int bufSize = 0;
            try
            {
                errorOccurred = SetServiceUserRWPermission(localPath, serviceUser, ref ownerName, bufSize, ref errorOccurred);
                if (!errorOccurred)
                {
                    Logger.WriteToFileInfo(string.Format("Unable to set permissions for service user: {0} on {1}", serviceUser, localPath));
                
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToFileInfo(string.Format("Unable to set permissions for service user: {0} {1} ", serviceUser, ex));
            }
        }
        //For Denali
        //<summary>
        //  Get the list of QBDataServiceUser[n] for all installed versions of
        //  QB.
        //</summary>
        private static System.Collections.ArrayList GetQBDataServiceUserListInstalled()
        {
            // Returned empty on any failure before the first subkey is processed.
            System.Collections.ArrayList QBDataServiceUserList = new System.Collections.ArrayList();

            //Get all QB versions installed
            try
            {
                // Each subkey name under this key is treated as a version number.
                RegistryKey QBVersionRegKey = Registry.LocalMachine.OpenSubKey(QB_DBMGR_REGISTRY_LOCATION);

                if (QBVersionRegKey != null)
                {
                    string[] QBVersions = QBVersionRegKey.GetSubKeyNames();

                    foreach (string QBVersion in QBVersions)
                    {
                        string QBDataServiceUser = "";
                        // Example: subkeys "15", "16", "17" give "QBDataServiceUser15",
                        // "QBDataServiceUser", "QBDataServiceUser17". A non-numeric name makes
                        // Convert.ToInt32 throw, and the catch returns only the names gathered
                        // before it.
                        if (Convert.ToInt32(QBVersion) != DENALI_DBMGR_VERSION)
                        {
                            QBDataServiceUser = String.Format(QB_DATASERVICE_USER, QBVersion);
                        }
                        else
                        {
                            QBDataServiceUser = QB_DATASERVICE_USER_DENALI;
                        }

                        QBDataServiceUserList.Add(QBDataServiceUser);
                    }
                    QBVersionRegKey.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Unable to retrieve QBDataServiceUser list: " + ex);
            }

            return QBDataServiceUserList;
        }

        /// <summary>
        /// The null check skips raising the event when no handler is attached.
        /// </summary>
        private void OnFolderChange(string folderName)
        {
            if (ScannerFolderChange != null)
            {
                ScannerFolderChange(this, folderName);
            }
        }

        /// <summary>
        /// Writes a fresh .ND file describing this machine and the company file path. File-system
        /// exceptions map to NotAuthorized, InvalidDirectory or IOError and are logged. Any other
        /// exception, including from the DNS lookup or an empty address list, gives GeneralFailure
        /// without logging.
        /// </summary>
        private cfReturnCodes CreateNewNDFile(string ndFileName, string theCompanyFileName)
        {
            cfReturnCodes ret = cfReturnCodes.Success;
            try
            {
                using (FileStream fs = System.IO.File.Create(ndFileName))
                {
                    // ServerIp is the first address DNS returns for this host name, in whatever
                    // order the resolver gives.
                    string hostName = System.Net.Dns.GetHostName();
                    System.Net.IPHostEntry ipHost = System.Net.Dns.GetHostEntry(hostName);

                    System.Net.IPAddress[] ipAddresses = ipHost.AddressList;
                    string[] aliases = ipHost.Aliases;

                    string header = "// This is QuickBooks configuration File. It exists while users are connected\r\n";
                    header += "// to a company file. Do not delete this file yourself. QuickBooks may not\r\n";
                    header += "// operate correctly if you manually delete this file. \r\n";
                    header += "[NetConnect]\r\n";
                    header += "ServerIp=" + ipAddresses[0] + "\r\n";
                    // Example: host name "PC1" gives "EngineName=QB_PC1_18".
                    header += "EngineName=QB_" + hostName + "_18" + "\r\n";
                    header += "ServerPort=10180" + "\r\n";
                    header += "FilePath=" + theCompanyFileName + "\r\n";
                    header += "ServerMode=1" + "\r\n";

                    // GetBytes emits no byte order mark, so the file starts directly with the
                    // header text.
                    Byte[] txtBuffer = new UTF8Encoding(true).GetBytes(header);
                    fs.Write(txtBuffer, 0, txtBuffer.Length);

                    fs.Close();
                    ret = cfReturnCodes.Success;
                }
            }
            catch (UnauthorizedAccessException ua)
            {
                Logger.WriteToLog("Error: " + ua.Message);
                ret = cfReturnCodes.NotAuthorized;
            }
            catch (DirectoryNotFoundException daNot)
            {
                Logger.WriteToLog("Error: " + daNot.Message);
                ret = cfReturnCodes.InvalidDirectory;
            }
            catch (IOException e)
            {
                Logger.WriteToLog("Error: " + e.Message);
                ret = cfReturnCodes.IOError;
            }
            catch (Exception)
            {
                ret = cfReturnCodes.GeneralFailure;
            }

            return ret;
        }

        /// <summary>
        /// Replaces the FilePath value with fileName exactly as given and copies every other line.
        /// Unlike ReWriteNDFileWithNotification it does no long-path expansion or comparison.
        /// OpenText throws if the .ND file is missing; the callers shown only reach it after a
        /// File.Exists check.
        /// </summary>
        private void ReWriteNdFile(string fileName)
        {
            string fullNdFileName = fileName + kNDFileExt;

            ArrayList contents = new ArrayList();

            using (StreamReader sr = System.IO.File.OpenText(fullNdFileName))
            {
                string inputLine = "";
                while ((inputLine = sr.ReadLine()) != null)
                {
                    contents.Add(inputLine);
                }
                sr.Close();
            }

            if (0 != contents.Count)
            {

                // Other processes may read the file but not write it while it is rewritten.
                using (FileStream fs = new FileStream(fullNdFileName, FileMode.Truncate, FileAccess.Write, FileShare.Read, 8, false))
                {
                    byte[] newLine = null;

                    foreach (string line in contents)
                    {
                        string[] items = line.Split('=');
                        if (1 < items.Length)
                        {
                            if (kFilePathTag == items[0])
                            {
                                newLine = new UTF8Encoding(true).GetBytes(("FilePath=" + fileName + "\r\n"));
                            }
                            else
                            {
                                newLine = new UTF8Encoding(true).GetBytes(line + "\r\n");
                            }
                        }
                        else
                        {
                            newLine = new UTF8Encoding(true).GetBytes(line + "\r\n");
                        }
                        fs.Write(newLine, 0, newLine.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see entries still being added by a running
        /// scan.
        /// </summary>
        public ArrayList GetQBAlteredFiles()
        {
            return _qbFileList;
        }
    }

}

using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;
using Utilities;

namespace NetworkRepairCore
{
    /// <summary>
    /// Creates Windows shares through WMI Win32_Share and grants Everyone access on both the folder
    /// ACL and the share.
    /// </summary>
    public class NetworkFolderShareSettings
    {
        #region Variables

        public enum SharingFolderErr
        {
            Failure = 0,
            Success,
            /// <summary>
            /// Fodler is already being shared. 
            /// </summary>
            DuplicateShare,
            /// <summary>
            /// User doesnt have sufficient access rights to share the folder
            /// </summary>
            AccessDenied,
            /// <summary>
            /// Name is invalid
            /// </summary>
            InvalidName
            
        };

        /// <summary>
        /// Static, shared by every caller, and written only by IsFolderSharedOverNetwork. It keeps
        /// its previous value when the folder is not shared, has no rules, or the check throws.
        /// </summary>
        public static bool IsEveryOneShareAccess { get; set; }
        #endregion

        #region folder sharing

        /// <summary>
        /// This function shares the specified folder with the given sharename and desciption for share folder
        /// 
        /// Login user should have view/change permission of share folder.
        /// 
        /// Access Settings:- http://msdn.microsoft.com/en-us/library/windows/desktop/aa390438(v=vs.85).aspx
        /// 
        /// Access Rights:- http://msdn.microsoft.com/en-us/library/windows/desktop/aa394063(v=vs.85).aspx
        /// 
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa394063(v=vs.85).aspx#Read
        /// http://www.microsoft.com/downloadS/details.aspx?familyid=3aae6d51-68f4-4315-b503-b9c5c9103255&displaylang=en
        /// </summary>
        /// <param name="folderPath">Folder pat which needs to be shared</param>
        /// <param name="ShareName">Name which need to share</param>
        /// <param name="desForShareFodler">description for the nname</param>
        /// <returns>returns success as true and failure as else</returns>
        public static SharingFolderErr ShareFolder(string folderPath, string ShareName, string desForShareFodler, bool bWin7_Vista,bool bEveryOne)
        {

            SharingFolderErr ret = SharingFolderErr.Failure;
            try
            {
                //The folder whole parent to need grant EveryOne permission 
                if (bEveryOne == true)
                {
                    if (SetAccessControl4Fodler(folderPath) == false)
                    {
                        return ret;
                    }
                }
                ManagementClass SharingSharedFolder = new ManagementClass("win32_share");
                ManagementBaseObject SharedInputParameter = SharingSharedFolder.GetMethodParameters("Create");

                SharedInputParameter["Description"] = desForShareFodler;
                SharedInputParameter.SetPropertyValue("Name", ShareName);
                SharedInputParameter.SetPropertyValue("Path", folderPath);
                // Type 0 is a disk-drive share.
                SharedInputParameter.SetPropertyValue("Type", 0x0);
                SharedInputParameter.SetPropertyValue("MaximumAllowed", null);
                SharedInputParameter.SetPropertyValue("Password", null);
                SharedInputParameter.SetPropertyValue("Access", null);

                ManagementBaseObject SharedOutputParameter;
                SharedOutputParameter = SharingSharedFolder.InvokeMethod("Create", SharedInputParameter, null);

                // ReturnValue arrives boxed as uint, so the unboxing cast must use exactly uint.
                uint ReturnValue = (uint)(SharedOutputParameter.Properties["ReturnValue"].Value);
                string msg = null;
                switch (ReturnValue)
                {

                    case 0:
                        break;

                    case 2:
                        msg = "Access denied";
                        ret = SharingFolderErr.AccessDenied;
                        break;

                    case 8:
                        msg = "Unknown failure";
                        ret = SharingFolderErr.Failure;
                        break;

                    case 9:
                        msg = "Invalid name ";
                        ret = SharingFolderErr.InvalidName;
                        break;

                    case 10:
                        msg = "Invalid level ";
                        ret = SharingFolderErr.Failure;
                        break;

                    case 21:
                        msg = "Invalid parameter ";
                        ret = SharingFolderErr.Failure;
                        break;

                    case 22:
                        msg = "Duplicate share";
                        ret = SharingFolderErr.DuplicateShare;
                        break;

                    case 23:
                        msg = "Redirected path";
                        ret = SharingFolderErr.Failure;
                        break;

                    case 24:
                        msg = "Unknown device or directory";
                        ret = SharingFolderErr.Failure;
                        break;

                    case 25:
                        msg = "Net name not found";
                        ret = SharingFolderErr.Failure;
                        break;

                }
                if (ReturnValue == 0)
                {
                    Logger.WriteToFileInfo("Successfully Shared the Folder "+folderPath);
                    Logger.WriteToLog("setting required special permissions for windows7 and Vista");
                    // Grants Special Folder Permissins for Share Folder for Win 7 & Vista
                    if (!bWin7_Vista || SpecialPermissionsForVistaAndHigherVersions(folderPath, ShareName, desForShareFodler))
                    {
                        ret = SharingFolderErr.Success;
                    }
                }
                else
                {
                    Logger.WriteToLog("Error in trying to share the folder "+ msg + folderPath);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in Share Folder " + e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// This function checks the persence of windwos 32 object for the given folder path
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa394435(v=vs.85).aspx
        /// </summary>
        /// <param name="folderPath">Fodler path whole sharing status needs to be checked </param>
        /// <returns>true if folder has win32 shared object or false</returns>
        public static bool IsFolderShared(string folderPath)
        {
            try
            {

                ManagementObjectSearcher objCheckFolderIsShared = new ManagementObjectSearcher("select * from win32_share");
                foreach (ManagementBaseObject objShare in objCheckFolderIsShared.Get() )
                {
                    // Win32 object has Path property and has full path of shared folder.
                    if (folderPath.Equals(objShare["Path"] as string, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception in checking IsFolderShared() " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// This function checks whole given file parent has everyone access
        /// 1. Everyone share permission
        /// 2. Everyone file permissions
        /// 
        /// @Note :Sharing FOlder will remove the Everyone permission from the parent folders with win32 api.Need to find the revett permission setting
        /// </summary>
        /// <param name="filePath">File path whole permission needs to be checked</param>
        /// <returns>retruns true if file path has Everyone acces or returns else</returns>

        public static bool IsFolderSharedOverNetwork(string filePath)
        {
            bool bRetVal = false;
            try
            {
                string sDirectory = filePath;
                int iPosIndex = sDirectory.LastIndexOf('\\');
                string folderPath = sDirectory.Substring(0, iPosIndex);//full qb folder path

                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                AuthorizationRuleCollection dirAcl = dirInfo.GetAccessControl(AccessControlSections.All).GetAccessRules(true, true, typeof(SecurityIdentifier));

                if (IsFolderShared(folderPath))
                {
                    foreach (FileSystemAccessRule rule in dirAcl)
                    {
                        bRetVal = true;
                        if (rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.WorldSid, null)))
                        {
                            if ((rule.FileSystemRights & FileSystemRights.FullControl) != 0)
                            {
                                IsEveryOneShareAccess = true;
                                break;
                            }
                        }
                        else
                        {
                            IsEveryOneShareAccess = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception in checking for folder permissions " + ex.ToString());
            }
            return bRetVal;
        }

        /// <summary>
        /// This function sets the special permissions for the share folder for the OS win7 and Vista. 
        /// Sharing Folder should be have following permissions:- change/change and read/FullControl 
        /// 
        /// </summary>
        /// <param name="folderPath">  folder path need to be shared  </param>
        /// <param name="ShareName">   Share name </param>
        /// <returns></returns>
        public static bool SpecialPermissionsForVistaAndHigherVersions(string folderPath, string ShareName, string desForShare)
        {
            SecurityIdentifier EveryoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Win32_Trustee takes the SID as a byte array, not as a string.
            byte[] EveryoneSIDBytes = new byte[EveryoneSID.BinaryLength];
            EveryoneSID.GetBinaryForm(EveryoneSIDBytes, 0);


            ManagementObject Trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
            Trustee["Name"] = "Everyone";
            Trustee["SID"] = EveryoneSIDBytes;

            //Create ACE(Access Control Entry)
            ManagementObject ACE = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            ACE["AccessMask"] = (int)FileSystemRights.FullControl;
            ACE["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
            ACE["AceType"] = AceType.AccessAllowed;
            ACE["Trustee"] = Trustee;

            //Create the security descriptor with the above ACE 
            ManagementObject SecurityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
            // Marks the DACL as present so the ACE list above is applied.
            SecurityDescriptor["ControlFlags"] = (int)ControlFlags.DiscretionaryAclPresent;
            SecurityDescriptor["DACL"] = new object[] { ACE };

            //Setting the new security descriptor to the share(folder)
            ManagementClass objSharingClass = new ManagementClass("Win32_Share");
            // Escapes the name for the WMI object path, e.g. "Bob's" becomes "Bob\'s" inside the
            // quotes.
            string escapedShareName = ShareName == null ? null : ShareName.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObject objShareObject = new ManagementObject(objSharingClass.Path + ".Name='" + escapedShareName + "'");
            // The arguments are MaximumAllowed, Description and Access, in that order.
            uint ReturnValue = (uint)objShareObject.InvokeMethod("SetShareInfo", new object[] { Int32.MaxValue, desForShare, SecurityDescriptor });

            string msg = "";
            switch (ReturnValue)
            {

                case 0:
                    break;

                case 2:
                    msg = "Access denied";
                    break;

                case 8:
                    msg = "Unknown failure ";
                    break;

                case 9:
                    msg = "Privilege missing";
                    break;


                case 21:
                    msg = "Invalid parameter ";
                    break;
            }

            if (ReturnValue == 0)
            {
                Logger.WriteToLog("Successful in  setting security permissions for Folder");
                return true;
            }
            else
            {
                Logger.WriteToLog("Failed in setting security  permissions for Folder" + msg);
            }

            return false;
        }
        #endregion

        #region privilige settings

        /// <summary>
        /// This function sets the  access control to the specified folder with  World security permission to the given folder path
        /// This function grants Everyone permission with full control
        /// </summary>
        /// <param name="folderPath">Folder path which need to have everyone acess permissions</param>
        /// <returns></returns>
        public static bool SetAccessControl4Fodler(String folderPath)
        {
            try
            {

                DirectorySecurity dirSecurity = System.IO.Directory.GetAccessControl(folderPath);
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                dirSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
                                                               InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                               PropagationFlags.None,
                                                               AccessControlType.Allow));
                System.IO.Directory.SetAccessControl(folderPath, dirSecurity);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception in setting Access control to folder" + folderPath + ex.ToString());
                return false;
            }
            return true;
        }


        #endregion
    }
}

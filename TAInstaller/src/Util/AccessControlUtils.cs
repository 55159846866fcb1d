/*
 * Gives a folder an Administrators-only access list: BUILTIN\Administrators becomes owner,
 * LocalSystem rules and rules that are not full control are removed, and an inheritable
 * full-control rule for Administrators is added; the path can also be marked hidden.
 * ApplyACLToFolder edits the current descriptor and passes it to AddACLtoFolder only when some
 * rule was removed. Both public methods catch and log their own errors and report success as a
 * bool.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TAInstaller.Util
{
    class AccessControlUtils
    {
        /// <summary>
        /// Both SIDs are resolved once here, with no domain, so every call compares against the
        /// same local identities.
        /// </summary>
        public AccessControlUtils(string path)
        {
            _path = path;
            _builtinAdministrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            _systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }

        /// <summary>
        /// Returns true when the ACL pass completes without an exception, and false otherwise.
        /// </summary>
        public bool ApplyACLToFolder()
        {
            bool isSuccess = false;

            try
            {
                var directoryInfo = new DirectoryInfo(_path);
                directoryInfo.Refresh();

                var fileACL = File.GetAccessControl(directoryInfo.FullName);
                bool removeAccessToGetReloaded = false;

                // Explicit and inherited rules are both read, as SIDs, so they compare directly
                // with the SID fields.
                AuthorizationRuleCollection accessRules = fileACL.GetAccessRules(true, true, typeof(SecurityIdentifier));
                // The new owner is written only through AddACLtoFolder; since an owner change
                // removes every rule below, a folder with no rules at all keeps its old owner on
                // disk.
                if (fileACL.GetOwner(typeof(SecurityIdentifier)) != _builtinAdministrators)
                {
                    removeAccessToGetReloaded = true;
                    fileACL.SetOwner(_builtinAdministrators);
                }

                bool removeAclToReload = false;
                foreach (FileSystemAccessRule fileSystemRule in accessRules)
                {
                    // A rule is removed when the owner changed, when it names LocalSystem, or when
                    // its rights are anything but exactly FullControl; an Administrators
                    // FullControl rule under the right owner is kept.
                    if (removeAccessToGetReloaded || fileSystemRule.IdentityReference == _systemSID || fileSystemRule.FileSystemRights != FileSystemRights.FullControl)
                    {
                        removeAclToReload = true;
                        fileACL.RemoveAccessRule(fileSystemRule);
                    }
                }

                if (removeAclToReload)
                {
                    AddACLtoFolder(fileACL, directoryInfo);
                }

                isSuccess = true;
            }
            catch (FileNotFoundException fnfEx)
            {
                Log.Warning($"File not found at path '{_path}'.\nException : '{fnfEx}'");
            }
            catch (DirectoryNotFoundException dnfEx)
            {
                Log.Warning($"Folder not found at path '{_path}'.\nException : {dnfEx}");
            }
            catch (Exception ex)
            {
                Log.Warning($"Error while Apply ACL on File/Folder.\nException : {ex}");
            }

            return isSuccess;
        }

        private void AddACLtoFolder(FileSecurity fileACL, DirectoryInfo directoryInfo)
        {
            fileACL.AddAccessRule(new FileSystemAccessRule(_builtinAdministrators, FileSystemRights.FullControl, AccessControlType.Allow));
            // Turns off inheritance and drops the inherited rules, so parent rules do not stay
            // on the folder.
            fileACL.SetAccessRuleProtection(true, false);
            // The protected FileSecurity is written first, and the directory's security is read
            // back so the inheritable rule is added on top of that list rather than the old one.
            File.SetAccessControl(directoryInfo.FullName, fileACL);
            DirectorySecurity sec = directoryInfo.GetAccessControl();
            // ContainerInherit with ObjectInherit makes subfolders and files inherit
            // Administrators full control.
            sec.AddAccessRule(new FileSystemAccessRule(_builtinAdministrators, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                PropagationFlags.None, AccessControlType.Allow));
            directoryInfo.SetAccessControl(sec);
        }

        public bool HideFileandFolder()
        {
            bool isSuccess = false;
            try
            {
                var directoryInfo = new DirectoryInfo(_path);
                // Assignment replaces the existing attribute flags instead of adding Hidden to
                // them.
                directoryInfo.Attributes = FileAttributes.Hidden;
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Log.Warning("Error while Hide File/Folder at path '" + ex.Message + "'");
            }

            return isSuccess;
        }

        private readonly IdentityReference _builtinAdministrators;
        private readonly IdentityReference _systemSID;
        private readonly string _path = string.Empty;
    }
}

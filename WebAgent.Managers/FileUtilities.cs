/*
 * Decides whether a file or folder should be listed, based on whether it exists, its attributes
 * and the current Windows user's read access. ShouldShow routes a path to a file check or a
 * directory check. Both combine a visibility test on the hidden, system and reparse-point flags
 * with an ACL check that matches allow and deny rules against the user and its groups. The checks
 * that catch exceptions log them and answer false, so unreadable or missing paths are hidden
 * rather than raising.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;

namespace WebAgent.Managers
{
    public static class FileUtilities
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileUtilities));
        public static bool IsDirectory(string path)
        {
            try
            {
                // A path that does not exist throws from GetAttributes, which lands in the catch
                // and returns false.
                return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
            }
            catch (Exception ex)
            {
                Log.Warn("Exception in IsDirectory", ex);
                return false;
            }
        }

        public static bool IsDirectory(this FileSystemInfo fi)
        {
            return (fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        public static bool ShouldShow(string path)
        {
            // A missing path is treated as a file here, then fails the existence check in
            // IsVisible, so it comes back false.
            return !IsDirectory(path) ? ShouldShowFile(new FileInfo(path)) : ShouldShowDirectory(new DirectoryInfo(path));
        }

        public static bool ShouldShowFile(FileInfo fi)
        {
            try
            {
                return IsVisible(fi) && HasRight(fi, FileSystemRights.Read);
            }
            catch (Exception ex)
            {
                Log.Warn("Exception in ShouldShowFile", ex);
                return false;
            }
        }

        public static bool ShouldShowDirectory(DirectoryInfo di)
        {
            try
            {
                // A drive or volume root skips the visibility test and needs only read access.
                return (IsRoot(di) || IsVisible(di)) && HasRight(di, FileSystemRights.Read);
            }
            catch (Exception ex)
            {
                Log.Warn("Exception in ShouldShowDirectory", ex);
                return false;
            }
        }

        private static bool IsRoot(DirectoryInfo di)
        {
            try
            {
                return di.Exists && (di.Root.FullName == di.FullName);
            }
            catch (Exception ex)
            {        
                Log.Warn("Exception in IsRoot", ex);
                return false;
            }
        }

        private static bool IsVisible(FileSystemInfo di)
        {
            try
            {
                // Reparse points, such as junctions and symbolic links, count as not visible, just
                // like hidden and system entries.
                return di.Exists
                    && (di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden
                    && (di.Attributes & FileAttributes.System) != FileAttributes.System
                    && (di.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint;
            }
            catch (Exception ex)
            {
                Log.Warn("Exception in IsVisible", ex);
                return false;
            }
        }

        /// <summary>
        /// A null ACL means no access. Exceptions from GetAccessControl, other than the platform
        /// having no ACLs, reach the caller.
        /// </summary>
        public static bool HasRight(this DirectoryInfo di, FileSystemRights rights)
        {
            DirectorySecurity acl;
            try
            {
                // Throws if the directory is missing or its ACL cannot be read;
                // ShouldShowDirectory catches that and answers false.
                acl = di.GetAccessControl();
            }
            catch (PlatformNotSupportedException)
            {
                // Where the platform keeps no ACLs (Mono), the file system's own permissions
                // decide when the folder is read.
                return true;
            }
            if (acl == null)
                return false;

            return IsAccessAllowed(acl, rights);
        }

        public static bool HasRight(this FileInfo fi, FileSystemRights rights)
        {
            FileSecurity acl;
            try
            {
                acl = fi.GetAccessControl();
            }
            catch (PlatformNotSupportedException)
            {
                return true;
            }
            if (acl == null)
                return false;

            return IsAccessAllowed(acl, rights);
        }

        /// <summary>
        /// Inherited and explicit rules both count, for the current user and its groups only. One
        /// matching Deny overrides any number of matching Allows.
        /// </summary>
        private static bool IsAccessAllowed(FileSystemSecurity acl, FileSystemRights rights)
        {
            var allow = false;
            var deny = false;

            // Identities come back as SecurityIdentifier values, so they can be compared directly
            // with the SIDs of the current user and its groups.
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            using (var identity = WindowsIdentity.GetCurrent())
            {
                foreach (FileSystemAccessRule rule in rules)
                {
                    // Rules for other accounts and groups say nothing about this process.
                    if (!rule.IdentityReference.Equals(identity.User) && !identity.Groups.Contains(rule.IdentityReference))
                        continue;

                    // A rule counts only if it covers every requested bit. When Read is requested,
                    // a rule granting ReadAndExecute matches because it contains all of Read,
                    // while a rule granting only ReadData does not.
                    if ((rights & rule.FileSystemRights) != rights)
                        continue;

                    if (rule.AccessControlType == AccessControlType.Allow)
                        allow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        deny = true;
                }
            }

            // With no matching rule at all, allow stays false and access is refused.
            return allow && !deny;
        }
    }
}

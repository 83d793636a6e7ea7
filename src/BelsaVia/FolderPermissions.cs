/*
 * Adds an allow rule that gives the Authenticated Users group full control of a directory, and
 * reports the outcome as a bool rather than throwing.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BelsaVia
{
    public static class FolderPermissions
    {
        public static bool set(string fullPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // The object and container inherit flags carry the rule to files and subfolders.
                // NoPropagateInherit means only the immediate children inherit it, not deeper
                // levels.
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                                 FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                                 PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                return true;
            }
            catch(Exception ex)
            {
                // Any failure, such as a missing path or lacking rights, is logged as fatal with a
                // message box and becomes a false return.
                BelsaVia.log.fatal(BelsaVia.log.eApp.Ins, "Could not set permissions on :" + fullPath + " Error:" + ex.Message, true);
                return false;
            }
        }
    }
}

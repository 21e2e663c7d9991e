/*
 * Provides two Windows system operations: granting the Everyone group Modify rights on a file or
 * directory, and rebooting the machine. Both AddModifyRightForEveryone overloads read the ACL, put
 * its DACL into canonical order with CanonicalizeDacl, add an allow rule for the well-known World
 * SID, and write the ACL back. Any failure in them is logged and returned as false. Reboot enables
 * the shutdown privilege on the current process token through P/Invoke calls and then asks Windows
 * to restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Utils
{
    static class SystemService
    {
        #region ModifyFileAccessRights

        internal static bool AddModifyRightForEveryone(FileInfo fi)
        {
            bool success = false;
            try
            {
                FileSecurity fs = fi.GetAccessControl();
                // Canonical order is needed first because AddAccessRule throws when the existing
                // rules are not in canonical form.
                CanonicalizeDacl(fs);

                // Everyone:
                SecurityIdentifier allUsers = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // The World SID is translated to its local account name, which varies with the
                // system language, so no fixed name is written into the code.
                NTAccount account = allUsers.Translate(typeof(NTAccount)) as NTAccount;
                string accountName = account.ToString();
                fs.AddAccessRule(new FileSystemAccessRule(accountName, FileSystemRights.Modify, AccessControlType.Allow));
                // Nothing changes on disk until SetAccessControl writes the modified security
                // object, and that requires the right to change permissions.
                fi.SetAccessControl(fs);
                success = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to modify file access rights to everyone: '{0}'", fi.FullName), ex, true);
            }

            return success;
        }

        internal static bool AddModifyRightForEveryone(DirectoryInfo di)
        {
            bool result = false;
            try
            {
                DirectorySecurity ds = di.GetAccessControl();
                CanonicalizeDacl(ds);

                // Everyone:
                SecurityIdentifier allUsers = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount account = allUsers.Translate(typeof(NTAccount)) as NTAccount;
                string accountName = account.ToString();
                // No inheritance or propagation flags are given, so the rule covers the directory
                // itself and is not inherited by files or subfolders in it.
                FileSystemAccessRule rule = new FileSystemAccessRule(accountName, FileSystemRights.Modify, AccessControlType.Allow);
                ds.AddAccessRule(rule);

                di.SetAccessControl(ds);
                result = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to modify directory access rights to everyone: '{0}'", di.FullName), ex, true);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the DACL in canonical Windows order: explicit deny, explicit deny-object,
        /// explicit allow, explicit allow-object, then inherited entries. Does nothing if the rules
        /// are already canonical, and throws only for a null argument, which the callers' catch
        /// blocks log.
        /// </summary>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            if (objectSecurity == null)
            {
                throw new ArgumentNullException("objectSecurity");
            }
            if (objectSecurity.AreAccessRulesCanonical)
            {
                return;
            }

            // The DACL is round-tripped through its SDDL text so it can be edited as a raw ACL.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

            List<CommonAce> implicitDenyDacl = new List<CommonAce>();
            List<CommonAce> implicitDenyObjectDacl = new List<CommonAce>();
            List<CommonAce> inheritedDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowObjectDacl = new List<CommonAce>();

            foreach (CommonAce ace in descriptor.DiscretionaryAcl)
            {
                // Inherited entries stay together whatever their type, and their relative order is
                // preserved.
                if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inheritedDacl.Add(ace);
                }
                else
                {
                    switch (ace.AceType)
                    {
                        case AceType.AccessAllowed:
                            implicitAllowDacl.Add(ace);
                            break;
                        case AceType.AccessDenied:
                            implicitDenyDacl.Add(ace);
                            break;
                        case AceType.AccessAllowedObject:
                            implicitAllowObjectDacl.Add(ace);
                            break;
                        case AceType.AccessDeniedObject:
                            implicitDenyObjectDacl.Add(ace);
                            break;
                        default:
                            // Explicit entries of any other type are not collected.
                            break;
                    }
                }
            }

            int aceIndex = 0;
            RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);
            implicitDenyDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            implicitDenyObjectDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            implicitAllowDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            implicitAllowObjectDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            inheritedDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));

            // If any entry was not copied, the method returns early and the security object keeps
            // its original DACL, so no entries are lost. For example, five entries with one of
            // another type give aceIndex 4 and an early return.
            if (aceIndex != descriptor.DiscretionaryAcl.Count)
            {
                return;
            }

            descriptor.DiscretionaryAcl = newDacl;
            // This updates objectSecurity in memory only; the caller persists it with
            // SetAccessControl.
            objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
        }

        #endregion ModifyFileAccessRights

        #region REBOOT_SYSTEM

        [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [System.Runtime.InteropServices.DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        /// <summary>
        /// Sequential packed layout with a count, one LUID and its attributes. It matches
        /// TOKEN_PRIVILEGES holding a single privilege, so it can be passed by reference to
        /// AdjustTokenPrivileges.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        /// <summary>
        /// Standard Win32 privilege and token-access flag values; the token access flags are
        /// combined with | when the token is opened.
        /// </summary>
        internal static int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal static int TOKEN_QUERY = 0x00000008;
        internal static int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal static string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        [System.Runtime.InteropServices.DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// ExitWindowsEx flag values; Reboot passes EWX_REBOOT alone, without a force flag.
        /// </summary>
        internal static int EWX_LOGOFF = 0x00000000;
        internal static int EWX_SHUTDOWN = 0x00000001;
        internal static int EWX_REBOOT = 0x00000002;
        internal static int EWX_FORCE = 0x00000004;
        internal static int EWX_POWEROFF = 0x00000008;
        internal static int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// Returns true whenever no managed exception escapes. The Boolean results of the native
        /// calls are not examined, so a refused restart still returns true.
        /// </summary>
        internal static bool Reboot()
        {
            try
            {
                DoExitWin(EWX_REBOOT);
                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Internal: rebooting the system failed.", ex, false);
                return false;
            }
        }

        /// <summary>
        /// The privilege has to be enabled on the process token first, because ExitWindowsEx
        /// refuses to restart the system without SeShutdownPrivilege.
        /// </summary>
        private static void DoExitWin(int flg)
        {
            TokPriv1Luid tkp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tkp.Count = 1;
            tkp.Luid = 0;
            tkp.Attr = SE_PRIVILEGE_ENABLED;
            // Looks up the LUID of the shutdown privilege by name; a null host means the local
            // system.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tkp.Luid);
            // Passing false for disall leaves the other privileges as they are. A zero length with
            // null pointers asks for no copy of the previous state.
            AdjustTokenPrivileges(htok, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);
            // Closing the handle does not undo the change; the privilege stays enabled on the
            // process token for the following ExitWindowsEx call.
            CloseHandle(htok);
            ExitWindowsEx(flg, 0);
        }

        #endregion REBOOT_SYSTEM
    }
}

/*
 * Grants the built-in Users group modify rights on ICONParameters.txt, located beside the
 * installed assembly, during installation. Install derives the folder from the assemblyPath
 * parameter, then AddFileSecurity reads, extends and writes back the file's access control list.
 * Any failure is rethrown as an InstallException. Commit, Rollback and Uninstall only defer to the
 * base installer.
 */
using System;
using System.Configuration.Install;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;

namespace CustomActionLibrary
{
    [RunInstaller(true)]
    public class PermissionManager : Installer
    {
        public PermissionManager()
        {
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(System.Collections.IDictionary savedState)
        {
            base.Install(savedState);

            try
            {
                // The parameter holds a full file path, so GetDirectoryName trims it to its
                // folder, e.g. C:\App\Lib.dll becomes C:\App.
                string directoryName = Context.Parameters["assemblyPath"];
                directoryName = Path.GetDirectoryName(directoryName);

                AddFileSecurity(directoryName);
            }
            catch (Exception e)
            {
                // A missing parameter, missing file or denied access all surface here, with the
                // cause kept as the inner exception.
                throw new InstallException("The permissions of ICONParameters.txt could not be set.", e);
            }
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }
        
        [SecurityPermission(SecurityAction.Demand)]
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }
        
        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        private void AddFileSecurity(string path)
        {
            string parameterPath = path + "\\ICONParameters.txt";
            FileSecurity fileSecurity = File.GetAccessControl(parameterPath);
            // The group is resolved from its well-known SID, so its account name follows the
            // machine's language.
            SecurityIdentifier allUserSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var allUser = allUserSid.Translate(typeof(NTAccount));
            // The Allow rule is added beside the existing rules; nothing changes on disk until
            // SetAccessControl.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(allUser, FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(parameterPath, fileSecurity);
        }

        private void writeLog(string message)
        {
            string errorDir = @"\customactionlib_error.log";

            // With HOMEDRIVE as C: the log is C:\customactionlib_error.log, and each call replaces
            // its previous contents.
            string logPath = Environment.GetEnvironmentVariable("HOMEDRIVE")
                + errorDir;
            File.WriteAllText(logPath
                , string.Format("{0} - {1}", DateTime.Now.ToString(), message)
                , System.Text.Encoding.UTF8);
        }

        private void ClearRegistry()
        {
            RegistryKey currentUser = Registry.CurrentUser;
            // Passing false means a missing key raises no exception.
            currentUser.DeleteSubKeyTree(@"Software\ICON\",false);
        }
    }
}

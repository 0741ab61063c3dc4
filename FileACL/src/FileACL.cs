/*
 * Grants the Windows Everyone account a full-control allow rule on a directory, or on a whole
 * directory tree. Each item goes through a read-modify-write cycle: read its ACL, change it, write
 * it back. When checkOwner is true, any item whose owner SID differs from the current user's is
 * left unchanged. Two rules are built once in the constructor and reused by every call: an
 * inheriting one for directories and a plain one for files.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Threading;

namespace FileACL
{
    public class FileACL
    {
        private FileSystemAccessRule directoryEveryoneFullControlAccessRule;
        private FileSystemAccessRule fileEveryoneFullControlAccessRule;

        public FileACL()
        {
            // ContainerInherit plus ObjectInherit with PropagationFlags.None applies the rule to
            // the directory itself and lets it flow down to child folders and files.
            directoryEveryoneFullControlAccessRule = new FileSystemAccessRule(
              new NTAccount("everyone")
              , FileSystemRights.FullControl
              , InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
              , PropagationFlags.None
              , AccessControlType.Allow);

            fileEveryoneFullControlAccessRule = new FileSystemAccessRule(
              new NTAccount("everyone")
              , FileSystemRights.FullControl
              , AccessControlType.Allow);
        }
        public static bool IsAdministratorsMember()
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                UserPrincipal user = UserPrincipal.Current;
                // S-1-5-32-544 is the well-known SID of the built-in Administrators group, so the
                // lookup does not depend on the localized group name.
                GroupPrincipal group = GroupPrincipal.FindByIdentity(context,
                       "S-1-5-32-544");
                return user.IsMemberOf(group);
            }
        }
        public void setDirectoryPermissionEveryoneFullControl(String path,bool checkOwner)
        {
            DirectorySecurity security = Directory.GetAccessControl(path);
            // Ownership is read only when checkOwner is true, because the && short-circuits.
            if (checkOwner && IsOwnerDirectory(security) == false)
            {
                return;
            }
            // SetAccessRule replaces existing allow rules for the same identity rather than adding
            // another entry.
            security.SetAccessRule(directoryEveryoneFullControlAccessRule);
            Directory.SetAccessControl(path, security);
        }
        static bool IsOwnerDirectory(DirectorySecurity security)
        {
            SecurityIdentifier si = WindowsIdentity.GetCurrent().User;
            // Compares SIDs, so the result does not depend on account display names.
            return security.GetOwner(typeof(SecurityIdentifier)).Equals(si);

        }
        bool IsOwnerFile(FileSecurity security)
        {
            SecurityIdentifier si = WindowsIdentity.GetCurrent().User;
            return security.GetOwner(typeof(SecurityIdentifier)).Equals(si);

        }
        public void setFilePermissionEveryoneFullControl(String path,bool checkOwner)
        {
            FileSecurity security = File.GetAccessControl(path);
            if (checkOwner && IsOwnerFile(security) == false)
            {
                return;
            }
            // Both explicit and inherited rules are included, with identities translated to
            // account names for the string comparison below.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
            bool found = false;

            foreach(FileSystemAccessRule rule in rules)
            {
                if(rule.IdentityReference.Value =="everyone")
                {
                    found = true;
                }
            }
            // If a matching rule was seen, SetAccessRule replaces it; otherwise AddAccessRule
            // appends a new one.
            if(found)
            {
                security.SetAccessRule(fileEveryoneFullControlAccessRule);
            }
            else
            {
                security.AddAccessRule(fileEveryoneFullControlAccessRule);
            }
            File.SetAccessControl(path, security);
        }
        public void SetPermissionEveryoneFullControlRecursive(String dir, bool checkOwner)
        {
            setDirectoryPermissionEveryoneFullControl(dir,checkOwner);
            // AllDirectories lists the entire subtree before the loop starts, and every directory
            // is handled before any file.
            foreach (string directory in Directory.GetDirectories(dir, "*", System.IO.SearchOption.AllDirectories))
            {
                setDirectoryPermissionEveryoneFullControl(directory,checkOwner);
            }
            foreach (String file in Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories))
            {
                setFilePermissionEveryoneFullControl(file,checkOwner);
            }
        }
        static void test()
        {
            // This policy makes Thread.CurrentPrincipal a WindowsPrincipal, so the cast on the
            // next line succeeds.
            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            var principal = (WindowsPrincipal)Thread.CurrentPrincipal;
            Console.WriteLine("ユーザー名：{0}", principal.Identity.Name);
            Console.WriteLine("Administratorsのグループ:{0}", IsAdministratorsMember());
            Console.WriteLine("Administrators権限の有無:{0}",
                principal.IsInRole(WindowsBuiltInRole.Administrator));
            Console.WriteLine("Users権限の有無：{0}",
                principal.IsInRole(WindowsBuiltInRole.User));
            Console.WriteLine("Admin権限の有無：{0}",
                principal.IsInRole(WindowsBuiltInRole.Administrator));
        }

    }
}

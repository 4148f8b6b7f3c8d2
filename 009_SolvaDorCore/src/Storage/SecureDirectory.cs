using System.Security.AccessControl;
using System.Security.Principal;

namespace SolvaDor.Core.Storage;

/// <summary>
/// A directory only the machine's administrators and services can open, because it holds
/// protected keys and the state the services trust.
/// </summary>
public static class SecureDirectory
{
    /// <summary>
    /// Creates the directory, or tightens an existing one. On Windows its ACL is replaced by
    /// full control for SYSTEM and Administrators with inheritance from the parent cut; elsewhere
    /// it is made readable by its owner only.
    /// </summary>
    public static void Ensure(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            var directory = new DirectoryInfo(path);
            if (directory.Exists)
            {
                directory.SetAccessControl(security);
            }
            else
            {
                // The parents are made plainly first; only the directory itself gets the ACL.
                Directory.CreateDirectory(directory.Parent!.FullName);
                directory.Create(security);
            }
            return;
        }

        const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(path, OwnerOnly);
        File.SetUnixFileMode(path, OwnerOnly);
    }
}

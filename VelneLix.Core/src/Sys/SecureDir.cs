using System.Security.AccessControl;
using System.Security.Principal;

namespace VelneLix.Core.Sys;

/// <summary>
/// The per-machine data folder holds the backups every revert trusts, so only administrators and SYSTEM
/// may change it; users may read it.
/// </summary>
public static class SecureDir
{
    private const InheritanceFlags All = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
    private const FileSystemRights Write = FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null),
        LocalSystem = new(WellKnownSidType.LocalSystemSid, null), Users = new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>Says what it did: "already locked down" when no one else may write, else "locked down".</summary>
    public static string Lockdown(string dir)
    {
        var info = new DirectoryInfo(dir);
        var open = info.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Any(r => r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & Write) != 0
                      && !r.IdentityReference.Equals(Admins) && !r.IdentityReference.Equals(LocalSystem));
        if (!open) return "already locked down";

        // Protected, so nothing inherited from the parent (where users may write) applies any more.
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, All, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, All, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, All, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(sec);
        return "locked down (administrators and SYSTEM write, users read)";
    }
}

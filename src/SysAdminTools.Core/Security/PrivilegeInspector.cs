/*
 * Classifies the current process's Windows identity into one of three privilege levels and reports
 * its account name. Each call gets and disposes its own identity.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace SysAdminTools.Core.Security;

/// <summary>
/// Reports whether the current process is running with LocalSystem or local-Administrator rights.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PrivilegeInspector
{
    public static PrivilegeLevel Current()
    {
        using var id = WindowsIdentity.GetCurrent();
        // LocalSystem is checked first, so it wins over the Administrator role check.
        if (id.IsSystem) return PrivilegeLevel.LocalSystem;
        var principal = new WindowsPrincipal(id);
        return principal.IsInRole(WindowsBuiltInRole.Administrator)
            ? PrivilegeLevel.LocalAdmin
            : PrivilegeLevel.Standard;
    }

    public static string CurrentAccountName()
    {
        using var id = WindowsIdentity.GetCurrent();
        return id.Name;
    }
}

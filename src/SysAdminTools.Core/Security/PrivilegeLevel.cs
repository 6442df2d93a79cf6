namespace SysAdminTools.Core.Security;

/// <summary>The rights the current process runs with.</summary>
public enum PrivilegeLevel
{
    Standard,
    LocalAdmin,
    LocalSystem,
}

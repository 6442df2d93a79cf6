namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// The account as Active Directory holds it: whether it is enabled, whether it is locked out and
/// since when, its bad-password count and last bad-password time, and when its password was set.
/// </summary>
public sealed record AccountStatus(
    string SamAccountName,
    bool Enabled,
    bool LockedOut,
    DateTime? LockoutTimeUtc,
    int BadPasswordCount,
    DateTime? LastBadPasswordUtc,
    DateTime? PasswordLastSetUtc);

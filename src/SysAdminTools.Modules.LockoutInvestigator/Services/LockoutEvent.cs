namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// One account lockout (4740) as a domain controller logged it; CallerComputer names the computer
/// the failing logons came from, when the DC knew it.
/// </summary>
public sealed record LockoutEvent(DateTime TimeUtc, string Dc, string? CallerComputer);

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// Aggregated view: which computers generated failed logons and how many.
/// </summary>
public sealed record SourceSummary(string Computer, int Count, bool IsDomainController);

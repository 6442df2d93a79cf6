namespace SysAdminTools.Modules.EventLogAnalyzer.Services;

/// <summary>
/// One rule = "this (log, EventID) is a known problem". Rules are matched by log name +
/// EventID (+ optionally the provider for generic IDs such as 1000/1001/7001). EventIDs repeat
/// across providers, which is exactly why the provider check matters for the generic ones.
/// </summary>
public sealed record EventRule(
    string Log,                 // "System" | "Application" | "Security"
    int[] EventIds,             // any of these IDs in this log counts as this problem
    string? ProviderContains,   // null = any provider; otherwise case-insensitive contains
    Severity Severity,
    string Title,
    string Advice);

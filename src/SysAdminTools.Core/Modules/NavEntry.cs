namespace SysAdminTools.Core.Modules;

/// <summary>One nav-tile or nav-card surfaced for a module. UI layers read these to build
/// menus; the value is pure data so the same descriptor can drive different front ends.</summary>
public sealed record NavEntry(
    string ModuleId,
    string Label,
    string Route,
    string Icon,
    ModuleCategory Category,
    int Order = 100);

using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// OldestUtc is nullable, so callers must handle a log with no oldest entry; SpanHours is a plain
/// double with no null case. Enabled is null when the log could not be read.
/// </summary>
public sealed record SecurityLogHealth(
    string LogMode,
    double CurrentMB,
    double MaxMB,
    long RecordCount,
    bool? Enabled,
    DateTime? OldestUtc,
    double SpanHours);

public sealed record DiagnosticsResult(
    string Dc,
    int HoursBack,
    IReadOnlyList<AuditSubcategory> Subcategories,
    IReadOnlyList<EventCount> Counts,
    SecurityLogHealth Health,
    IReadOnlyList<string> Verdict,
    IReadOnlyList<string> Notes);

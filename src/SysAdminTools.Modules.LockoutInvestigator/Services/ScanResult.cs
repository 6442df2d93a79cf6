/*
 * Immutable records hold one machine-and-user scan: findings that each carry a remediation kind
 * and target, plus manual checks, notes, and the success flag and message of a remediation
 * attempt.
 */
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// RunAsUser is optional and stays null when a caller omits it.
/// </summary>
public sealed record ScanFinding(
    string Id,
    string Category,
    string Title,
    string Detail,
    RemediationKind Kind,
    string Target,
    string? RunAsUser = null);

public sealed record ScanResult(
    string MachineName,
    string User,
    IReadOnlyList<ScanFinding> Findings,
    IReadOnlyList<string> ManualChecks,
    IReadOnlyList<string> Notes);

public sealed record RemediationOutcome(bool Success, string Message);

using System;
using System.Collections.Generic;

namespace SysAdminTools.Modules.AdReporter.Services;

/// <summary>
/// One member of a privileged AD group.
/// </summary>
public sealed record PrivilegedMember(
    string GroupName,
    string SamAccountName,
    string DisplayName,
    string DistinguishedName,
    bool Enabled);

/// <summary>
/// Privileged-group membership result.
/// </summary>
public sealed record AdReportResult(
    string Domain,
    string BaseDn,
    IReadOnlyList<PrivilegedMember> Members);

/// <summary>
/// One stale user account.
/// </summary>
public sealed record InactiveUser(
    string SamAccountName,
    string DisplayName,
    string DistinguishedName,
    DateTime? LastLogonUtc,
    DateTime? WhenCreatedUtc,
    int DaysInactive);

/// <summary>
/// Stale-users result.
/// </summary>
public sealed record InactiveUsersResult(
    string Domain,
    string BaseDn,
    int ThresholdDays,
    IReadOnlyList<InactiveUser> Users);

/// <summary>
/// One column of the UI-friendly table view-model.
/// </summary>
public sealed record AdColumn(string Header, bool Numeric = false);

/// <summary>
/// A complete table of columns and rows with a summary.
/// </summary>
public sealed record AdTable(
    string Domain,
    string BaseDn,
    string Summary,
    IReadOnlyList<AdColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

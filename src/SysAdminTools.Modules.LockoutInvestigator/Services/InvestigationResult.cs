/*
 * Immutable record holding the outcome of one lockout investigation: domain, search window in
 * hours, servers searched, account status, lockout events, sources, failed logons, advice and
 * notes.
 */
using System.Collections.Generic;

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

public sealed record InvestigationResult(
    string Domain,
    int HoursBack,
    IReadOnlyList<string> DcsSearched,
    AccountStatus Account,
    IReadOnlyList<LockoutEvent> Lockouts,
    IReadOnlyList<SourceSummary> Sources,
    IReadOnlyList<FailedLogon> FailedLogons,
    bool SourceIncludesDc,
    IReadOnlyList<string> Advice,
    IReadOnlyList<string> Notes);

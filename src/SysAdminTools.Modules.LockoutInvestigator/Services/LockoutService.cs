/*
 * Investigates account lockouts in an Active Directory domain and checks whether domain
 * controllers record enough to investigate them. Investigate, GetLockoutPolicy and
 * GetDomainControllers first require a domain-joined machine. Each then opens its own
 * Negotiate-bound LDAP connection to read the account, the domain object or the controller list,
 * and disposes it before any event log is touched. Investigate queries each controller's Security
 * log remotely with one XPath filter, keeps only the events whose TargetUserName matches the
 * account, and parses them into lockouts and failed logons for SumSources and BuildAdvice.
 * Diagnose counts each relevant event ID separately, reads the log's configuration and, only on
 * the controller itself, the audit policy through auditpol, and then passes these to BuildVerdict.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SysAdminTools.Core.Machine;

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// Finds why an account locks out: reads the account and the domain's lockout policy over LDAP
/// (Negotiate as the signed-in user, as the AD reporter does), then the lockout and failed-logon
/// events in each domain controller's Security log, and sums them per source computer.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LockoutService
{
    /// <summary>
    /// Supplies the domain-join state and the domain name; they are read through IsDomainJoined and
    /// Domain each time those are used.
    /// </summary>
    private readonly MachineEnvironment _env;
    private readonly ILogger<LockoutService> _log;

    /// <summary>
    /// The XML namespace of Windows event records; every element lookup on event XML is qualified
    /// with it, since unqualified names would match nothing.
    /// </summary>
    private static readonly XNamespace EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>The events that tell of a lockout or a failed logon, with what each means.</summary>
    private static readonly (int Id, string Description)[] RelevantEvents =
    {
        (4740, "A user account was locked out"),
        (4625, "An account failed to log on"),
        (4771, "Kerberos pre-authentication failed"),
        (4776, "NTLM credential validation (failures carry a status)"),
    };

    /// <summary>The advanced audit subcategories that log these events, with their audit policy GUIDs.</summary>
    private static readonly (string Name, string Guid, int[] Ids, string Logs)[] AuditSubcategories =
    {
        ("User Account Management", "{0CCE9235-69AE-11D9-BED3-505054503030}", new[] { 4740 }, "4740 account locked out"),
        ("Logon", "{0CCE9215-69AE-11D9-BED3-505054503030}", new[] { 4625 }, "4625 failed logon"),
        ("Account Lockout", "{0CCE9217-69AE-11D9-BED3-505054503030}", new[] { 4625 }, "4625 logon to a locked-out account (0xC0000234)"),
        ("Kerberos Authentication Service", "{0CCE9242-69AE-11D9-BED3-505054503030}", new[] { 4771 }, "4771 Kerberos pre-authentication failed"),
        ("Credential Validation", "{0CCE923F-69AE-11D9-BED3-505054503030}", new[] { 4776 }, "4776 NTLM credential validation"),
    };

    /// <summary>The message for an empty user name, which is not queried.</summary>
    internal const string EnterUserName = "Enter the user's account name (sAMAccountName).";

    public LockoutService(MachineEnvironment env, ILogger<LockoutService> log)
    {
        _env = env;
        _log = log;
    }

    /// <summary>
    /// Both conditions are required, because a joined machine with an empty domain name would leave
    /// RequireDomain nothing to connect to.
    /// </summary>
    public bool IsDomainJoined =>
        _env.IsDomainJoined && !string.IsNullOrEmpty(_env.DomainOrWorkgroup);

    public string? Domain => _env.DomainOrWorkgroup;

    /// <summary>
    /// Investigates <paramref name="samAccountName"/> over the last <paramref name="hoursBack"/>
    /// hours: the account, the domain controllers, their lockout and failed-logon events, the
    /// sources summed per computer and the advice drawn from them. A DC whose Security log can't be
    /// read gets a note and the others are still searched.
    /// </summary>
    public InvestigationResult Investigate(string samAccountName, int hoursBack, CancellationToken ct = default)
    {
        // Checked before RequireDomain, so a blank name is reported even on a machine outside a
        // domain.
        if (string.IsNullOrWhiteSpace(samAccountName))
            throw new InvalidOperationException(EnterUserName);
        var domain = RequireDomain();
        // Zero or negative windows are raised to one hour, so the query always looks back at least
        // an hour.
        hoursBack = Math.Max(1, hoursBack);

        AccountStatus account;
        List<string> dcs;
        // The LDAP connection is disposed when this block ends, so it is not held open while the
        // controllers' logs are read.
        using (var conn = Connect(domain, out var baseDn))
        {
            // The name is trimmed for the search; the returned SamAccountName comes from AD when
            // the attribute is present, and that is the value the events are matched against.
            account = ReadAccount(conn, baseDn, samAccountName.Trim())
                ?? throw new InvalidOperationException($"No user '{samAccountName.Trim()}' in {domain}.");
            // Controllers are found once here and reused both for the log queries and for flagging
            // controllers among the sources.
            dcs = FindDomainControllers(conn, baseDn);
        }

        // The window starts from the current UTC time, matching the UTC SystemTime that the XPath
        // compares against.
        var since = DateTime.UtcNow.AddHours(-hoursBack);
        var lockouts = new List<LockoutEvent>();
        var failures = new List<FailedLogon>();
        var notes = new List<string>();
        // An empty controller list is not an error: the loop below does nothing and the result
        // carries this note.
        if (dcs.Count == 0) notes.Add("No domain controllers were found in the directory.");

        // Builds one XPath over all relevant IDs; with the four listed it reads
        // "*[System[(EventID=4740 or EventID=4625 or EventID=4771 or EventID=4776) and
        // TimeCreated[@SystemTime>='...']]]".
        var ids = string.Join(" or ", RelevantEvents.Select(e => $"EventID={e.Id}"));
        var xpath = $"*[System[({ids}) and TimeCreated[@SystemTime>='{FormatSystemTime(since)}']]]";
        foreach (var dc in dcs)
        {
            // Cancellation is checked per controller and again per event, so a long log read stops
            // between records.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The user filter runs below, not in the XPath, so every event in the window is
                // fetched and those naming another user are skipped; the reverse direction returns
                // the newest first.
                foreach (var ev in ReadEvents(dc, xpath, reverse: true))
                {
                    ct.ThrowIfCancellationRequested();
                    // The comparison ignores case because event data may case the name differently
                    // from AD.
                    if (!string.Equals(DataValue(ev, "TargetUserName"), account.SamAccountName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A 4740 always becomes a lockout; other IDs go to ParseFailedLogon, which
                    // returns null for successful NTLM validations and unknown IDs, and those are
                    // dropped.
                    if (EventId(ev) == 4740)
                        lockouts.Add(ParseLockout(ev, dc));
                    else if (ParseFailedLogon(ev, dc) is { } failure)
                        failures.Add(failure);
                }
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
            {
                // Only these two exception types are caught per controller, so one unreadable log
                // still leaves the others searched. Events gathered from that controller before
                // the failure stay in the lists, and any other exception ends the whole
                // investigation.
                notes.Add($"{dc}: its Security log could not be read — {ex.Message}");
            }
        }

        // Failures from all controllers are summed together; the name set holds both full and
        // short controller names, so either form in an event's workstation flags it.
        var sources = SumSources(failures, DomainControllerNames(dcs));
        var sourceIncludesDc = sources.Any(s => s.IsDomainController);
        var advice = BuildAdvice(account, lockouts, sources, failures, hoursBack);

        _log.LogInformation("Lockout investigation of {User} ({Hours}h): {Lockouts} lockouts, {Failures} failed logons on {Dcs} DCs",
            account.SamAccountName, hoursBack, lockouts.Count, failures.Count, dcs.Count);

        // Lockouts and failures were collected controller by controller, so they are sorted again
        // here across all controllers, newest first.
        return new InvestigationResult(domain, hoursBack, dcs, account,
            lockouts.OrderByDescending(l => l.TimeUtc).ToList(), sources,
            failures.OrderByDescending(f => f.TimeUtc).ToList(), sourceIncludesDc, advice, notes);
    }

    /// <summary>The domain's lockout and password settings, read from the domain object.</summary>
    public LockoutPolicy GetLockoutPolicy()
    {
        // Opens its own connection; nothing is shared with Investigate.
        var domain = RequireDomain();
        using var conn = Connect(domain, out var baseDn);
        // A base-scope search on the naming context returns just the domain object with its policy
        // attributes.
        var resp = (SearchResponse)conn.SendRequest(new SearchRequest(baseDn, "(objectClass=domain)", SearchScope.Base,
            "lockoutThreshold", "lockoutDuration", "lockOutObservationWindow", "minPwdLength",
            "pwdHistoryLength", "maxPwdAge", "minPwdAge", "pwdProperties"));
        if (resp.Entries.Count == 0)
            throw new InvalidOperationException($"The domain object {baseDn} could not be read.");

        var e = resp.Entries[0];
        const int DOMAIN_PASSWORD_COMPLEX = 0x1;
        const int DOMAIN_PASSWORD_STORE_CLEARTEXT = 0x10;
        // Missing attributes read as 0 through GetLong, so an absent pwdProperties gives false for
        // both flags and an absent threshold gives 0.
        var properties = (int)GetLong(e, "pwdProperties");
        // Intervals use FormatInterval's fallback text for 0 or never; for example, a
        // lockoutDuration of -18000000000 gives "30 minutes", while 0 gives "Until an
        // administrator unlocks it".
        return new LockoutPolicy(
            (int)GetLong(e, "lockoutThreshold"),
            FormatInterval(GetLong(e, "lockoutDuration"), "Until an administrator unlocks it"),
            FormatInterval(GetLong(e, "lockOutObservationWindow"), "None"),
            (int)GetLong(e, "minPwdLength"),
            (int)GetLong(e, "pwdHistoryLength"),
            FormatInterval(GetLong(e, "maxPwdAge"), "Never expires"),
            FormatInterval(GetLong(e, "minPwdAge"), "None"),
            (properties & DOMAIN_PASSWORD_COMPLEX) != 0,
            (properties & DOMAIN_PASSWORD_STORE_CLEARTEXT) != 0);
    }

    /// <summary>The domain's controllers (their DNS names), as the computer objects in AD list them.</summary>
    public IReadOnlyList<string> GetDomainControllers()
    {
        var domain = RequireDomain();
        using var conn = Connect(domain, out var baseDn);
        // Runs the same query Investigate uses, so the names come back in the same
        // case-insensitive order.
        return FindDomainControllers(conn, baseDn);
    }

    /// <summary>
    /// Checks that <paramref name="dc"/> logs what an investigation needs: the audit subcategories'
    /// state, the count of each relevant event in the window, the Security log's size and span, and
    /// a verdict on them.
    /// </summary>
    public DiagnosticsResult Diagnose(string dc, int hoursBack, CancellationToken ct = default)
    {
        // As in Investigate, the window is at least one hour.
        hoursBack = Math.Max(1, hoursBack);
        dc = dc.Trim();
        var notes = new List<string>();
        var since = FormatSystemTime(DateTime.UtcNow.AddHours(-hoursBack));

        var counts = new List<EventCount>();
        // There is one query per event ID, unlike Investigate's combined query, so an error or a
        // zero count belongs to that specific ID.
        foreach (var (id, description) in RelevantEvents)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The selector returns the ID without reading the record, so counting only
                // enumerates the records; ReadRecords disposes each one.
                var count = ReadRecords(dc, $"*[System[(EventID={id}) and TimeCreated[@SystemTime>='{since}']]]", false, _ => id).Count();
                counts.Add(new EventCount(id, description, count, null));
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
            {
                // A failed query is stored as count 0 with its error text; BuildVerdict and the
                // subcategory states below leave such entries out.
                counts.Add(new EventCount(id, description, 0, ex.Message));
            }
        }

        // auditpol reports only the local policy, so it is run only when the DC's first name label
        // equals this machine's name.
        var policy = IsThisMachine(dc) ? ReadLocalAuditPolicy(notes) : null;
        if (policy is null)
            notes.Add("The audit policy can be read only on the DC itself (auditpol /get /category:*); the states shown are judged by the events found in the window.");
        // Each subcategory takes auditpol's setting when auditpol returned its GUID; otherwise any
        // readable non-zero count for one of its IDs marks it as logging. Logon and Account
        // Lockout both cover 4625, so one 4625 count confirms both.
        var subcategories = AuditSubcategories.Select(s => new AuditSubcategory(s.Name,
            policy is not null && policy.TryGetValue(s.Guid, out var state) ? state
            : counts.Any(c => s.Ids.Contains(c.Id) && c.Error is null && c.Count > 0) ? "Logging (events found)"
            : "Unconfirmed (no events in the window)", s.Logs)).ToList();

        // If the log health can't be read, a note is added and an Unknown state with Enabled null
        // is returned instead.
        var health = ReadLogHealth(dc, notes);
        var verdict = BuildVerdict(counts, health, hoursBack);

        _log.LogInformation("Lockout diagnostics of {Dc} ({Hours}h): {Verdict}", dc, hoursBack, string.Join(" ", verdict));
        return new DiagnosticsResult(dc, hoursBack, subcategories, counts, health, verdict, notes);
    }

    // ── Events ───────────────────────────────────────────────────────────────

    /// <summary>The Security log's events on <paramref name="dc"/> that match <paramref name="xpath"/>, as event XML.</summary>
    private static IEnumerable<XElement> ReadEvents(string dc, string xpath, bool reverse) =>
        ReadRecords(dc, xpath, reverse, rec => XElement.Parse(rec.ToXml()));

    /// <summary>What <paramref name="read"/> takes from each event of the Security log on <paramref name="dc"/> that matches <paramref name="xpath"/>.</summary>
    private static IEnumerable<T> ReadRecords<T>(string dc, string xpath, bool reverse, Func<EventRecord, T> read)
    {
        // A remote session to the named computer; the session and reader live as long as the
        // enumeration, so callers must finish or dispose the enumerator to release them.
        using var session = new EventLogSession(dc);
        var query = new EventLogQuery("Security", PathType.LogName, xpath) { Session = session, ReverseDirection = reverse };
        using var reader = new EventLogReader(query);
        // ReadEvent returns null at the end of the results; each record is disposed right after
        // read has taken its value, so read must not keep the record.
        for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
        {
            using (rec)
                yield return read(rec);
        }
    }

    /// <summary>Reads a 4740 event into a <see cref="LockoutEvent"/>; its caller computer is TargetDomainName.</summary>
    internal static LockoutEvent ParseLockout(XElement ev, string dc) =>
        new(EventTime(ev), dc, NullIfBlank(DataValue(ev, "TargetDomainName")));

    /// <summary>
    /// Reads a 4625, 4771 or 4776 event into a <see cref="FailedLogon"/>; a 4776 that succeeded
    /// (status 0x0) is no failure and gives null.
    /// </summary>
    internal static FailedLogon? ParseFailedLogon(XElement ev, string dc)
    {
        // The event time is read first for every ID, including those that then return null.
        var time = EventTime(ev);
        switch (EventId(ev))
        {
            // For 4625 the SubStatus is the more specific code; when it is absent or 0x0 the
            // Status is used instead. For example, Status 0xC000006D with SubStatus 0xC000006A
            // gives "Wrong password".
            case 4625:
            {
                var subStatus = NormalizeStatus(DataValue(ev, "SubStatus"));
                if (subStatus is null or "0x0") subStatus = NormalizeStatus(DataValue(ev, "Status"));
                // An unparsable LogonType becomes 0, which LogonTypeName shows as "Type 0" and
                // which matches none of the advice checks.
                var logonType = int.TryParse(DataValue(ev, "LogonType"), out var t) ? t : 0;
                return new FailedLogon(time, NullIfBlank(DataValue(ev, "WorkstationName")), CleanAddress(DataValue(ev, "IpAddress")),
                    logonType, LogonTypeName(logonType), subStatus, FailureReason(subStatus), dc);
            }
            // 4771 carries no workstation name, only the client address, so its failures are
            // grouped by IP; its Status is a Kerberos code such as 0x18.
            case 4771:
            {
                var status = NormalizeStatus(DataValue(ev, "Status"));
                return new FailedLogon(time, null, CleanAddress(DataValue(ev, "IpAddress")),
                    0, "Kerberos pre-authentication", status, FailureReason(status), dc);
            }
            // 4776 is logged for successes too, so a status of 0x0, or none at all, returns null
            // rather than a failure.
            case 4776:
            {
                var status = NormalizeStatus(DataValue(ev, "Status"));
                if (status is null or "0x0") return null;
                // The workstation may be written with leading backslashes; they are stripped so it
                // groups with the same computer's name from 4625.
                return new FailedLogon(time, NullIfBlank(DataValue(ev, "Workstation")?.TrimStart('\\')), null,
                    0, "NTLM credential validation", status, FailureReason(status), dc);
            }
            // Any other ID yields null, and the caller skips it.
            default:
                return null;
        }
    }

    /// <summary>The names Windows gives the logon types of 4625.</summary>
    internal static string LogonTypeName(int logonType) => logonType switch
    {
        2 => "Interactive",
        3 => "Network",
        4 => "Batch (scheduled task)",
        5 => "Service",
        7 => "Unlock",
        8 => "Network cleartext",
        9 => "New credentials (RunAs /netonly)",
        10 => "Remote interactive (RDP)",
        11 => "Cached interactive",
        12 => "Cached remote interactive",
        13 => "Cached unlock",
        _ => $"Type {logonType}",
    };

    /// <summary>What a 4625 sub-status, a 4776 NTSTATUS or a 4771 Kerberos failure code stands for.</summary>
    internal static string? FailureReason(string? status) => status switch
    {
        null => null,
        "0xC000006A" => "Wrong password",
        "0xC0000064" => "No such user name",
        "0xC0000234" => "Account locked out",
        "0xC0000072" => "Account disabled",
        "0xC0000193" => "Account expired",
        "0xC0000071" => "Password expired",
        "0xC0000224" => "Password must be changed at next logon",
        "0xC000006F" => "Outside the allowed logon hours",
        "0xC0000070" => "Workstation not allowed for this account",
        "0xC000015B" => "Logon type not granted on this computer",
        "0xC000006D" => "Bad user name or authentication information",
        "0xC0000133" => "Clock out of sync with the DC",
        "0x6" => "No such user name (Kerberos)",
        "0x12" => "Account disabled, expired or locked out (Kerberos)",
        "0x17" => "Password expired (Kerberos)",
        "0x18" => "Wrong password (Kerberos)",
        "0x25" => "Clock out of sync with the DC (Kerberos)",
        _ => "Unknown status " + status,
    };

    /// <summary>
    /// Sums the failed logons per computer (workstation name, else IP address), most first, and
    /// flags the computers that are domain controllers.
    /// </summary>
    internal static IReadOnlyList<SourceSummary> SumSources(IEnumerable<FailedLogon> failures, ISet<string> dcNames) =>
        failures
            .GroupBy(f => f.Workstation ?? f.IpAddress ?? "(unknown)", StringComparer.OrdinalIgnoreCase)
            .Select(g => new SourceSummary(g.Key, g.Count(), dcNames.Contains(g.Key)))
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Computer, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The advice lines drawn from what an investigation found.</summary>
    internal static IReadOnlyList<string> BuildAdvice(AccountStatus account, IReadOnlyList<LockoutEvent> lockouts,
        IReadOnlyList<SourceSummary> sources, IReadOnlyList<FailedLogon> failures, int hoursBack)
    {
        // Each check adds its own line independently, so several can apply at once, and the lines
        // follow the order of the checks.
        var advice = new List<string>();
        // With no events at all, the advice points to widening the window or checking auditing;
        // the account checks below still run.
        if (lockouts.Count == 0 && failures.Count == 0)
        {
            advice.Add($"No lockout or failed-logon events for this user in the last {hoursBack} hours: widen the window, or run the diagnostics to check the DCs' auditing.");
        }
        // Locked-out and disabled come from the LDAP read, not from events, so they are reported
        // even when no events were found.
        if (account.LockedOut)
            advice.Add("The account is locked out now: fix the source before unlocking it, or it locks out again.");
        if (!account.Enabled)
            advice.Add("The account is disabled: its failed logons come from something still configured to use it.");

        // Caller computers come only from 4740 events; blank ones are already null and dropped by
        // OfType, and the same name from several controllers collapses case-insensitively.
        var callers = lockouts.Select(l => l.CallerComputer).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (callers.Count > 0)
            advice.Add($"The DCs name the caller computer(s) {string.Join(", ", callers)}: run the source scan on them.");

        // Sources are sorted by count, so the first non-controller is the busiest client; for
        // example, sources DC1 (12) and PC7 (5) give PC7 here plus the controller line below.
        var top = sources.FirstOrDefault(s => !s.IsDomainController);
        if (top is not null)
            advice.Add($"Most failed logons come from {top.Computer} ({top.Count}): look there for stored credentials, mapped drives, services and scheduled tasks that use an old password.");
        if (sources.Any(s => s.IsDomainController))
            advice.Add("A domain controller is among the sources: the logons reach it through a service on it (mail, VPN/RADIUS, web sign-in) — follow the IP addresses in its 4625 events.");

        // Logon types are 0 for 4771 and 4776, so only 4625 events can trigger the type-based
        // lines.
        var types = failures.Select(f => f.LogonType).ToHashSet();
        if (types.Contains(5))
            advice.Add("Failed logons of type Service: a Windows service runs as this user with an old password.");
        if (types.Contains(4))
            advice.Add("Failed logons of type Batch: a scheduled task runs as this user with an old password.");
        // Per LogonTypeName, these are Interactive, Unlock, Remote interactive and Cached
        // interactive.
        if (types.Overlaps(new[] { 2, 7, 10, 11 }))
            advice.Add("Interactive, unlock or RDP failures: a session left signed in (often a disconnected RDP session) holds the old password; sign it out.");
        // A 4771 failure never has a workstation, so any Kerberos failure that carries an address
        // triggers this line.
        if (failures.Any(f => f.Workstation is null && f.IpAddress is not null))
            advice.Add("Some failures name only an IP address: find the device behind it in DNS or the DHCP leases — phones and tablets syncing mail are common.");
        // Only failures whose reason starts with "Wrong password" count, which covers both the
        // 0xC000006A text and the Kerberos 0x18 text; the change time is shown in local time.
        if (account.PasswordLastSetUtc is { } set && failures.Any(f => f.TimeUtc > set && f.FailureReason?.StartsWith("Wrong password") == true))
            advice.Add($"Wrong passwords after the password change of {set.ToLocalTime():yyyy-MM-dd HH:mm}: a device or program still holds the old one.");
        return advice;
    }

    // ── Diagnostics ──────────────────────────────────────────────────────────

    /// <summary>The verdict on a DC's auditing and Security log for a window of <paramref name="hoursBack"/> hours.</summary>
    internal static IReadOnlyList<string> BuildVerdict(IReadOnlyList<EventCount> counts, SecurityLogHealth health, int hoursBack)
    {
        // Lines come from independent checks, and only when none of them fires is the "sufficient"
        // line added.
        var verdict = new List<string>();
        // Enabled is null only when ReadLogHealth failed, so in that case the zero sizes are not
        // judged as real values.
        if (health.Enabled is null)
            verdict.Add("The Security log could not be read: its state can't be judged.");
        else if (health.Enabled == false)
            verdict.Add("The Security log is disabled: nothing is being recorded.");
        // Counts that failed to read are ignored; if all of them failed, neither event check below
        // fires.
        var readable = counts.Where(c => c.Error is null).ToList();
        // The second branch needs a readable zero for 4740 and some non-zero count; for example,
        // 4740=0 and 4625=14 give the 4740 warning.
        if (readable.Count > 0 && readable.All(c => c.Count == 0))
            verdict.Add("No lockout or failed-logon events at all in the window: auditing of these subcategories looks off.");
        else if (readable.Any(c => c.Id == 4740 && c.Count == 0) && readable.Any(c => c.Count > 0))
            verdict.Add("No 4740 events while logon failures are logged: lockouts happen unseen if 'User Account Management' auditing is off.");
        // Skipped when no oldest event was found; for example, a log whose oldest event is 30
        // hours old fails a 72-hour window.
        if (health.OldestUtc is not null && health.SpanHours < hoursBack)
            verdict.Add($"The Security log holds only {health.SpanHours:0.#} hours of events, less than the {hoursBack}-hour window: raise its maximum size ({health.MaxMB:0.#} MB now).");
        if (verdict.Count == 0)
            verdict.Add($"Auditing and the Security log look sufficient for a {hoursBack}-hour investigation.");
        return verdict;
    }

    /// <summary>The Security log's mode, size, record count, state and oldest event on <paramref name="dc"/>.</summary>
    private static SecurityLogHealth ReadLogHealth(string dc, List<string> notes)
    {
        try
        {
            // The session, the configuration and the log information all target the same remote
            // computer.
            using var session = new EventLogSession(dc);
            using var config = new EventLogConfiguration("Security", session);
            var info = session.GetLogInformation("Security", PathType.LogName);
            // Reading forward with "*" makes the first record the oldest; FirstOrDefault stops the
            // enumeration there, which disposes the reader.
            var oldest = ReadRecords(dc, "*", false, rec => rec.TimeCreated?.ToUniversalTime()).FirstOrDefault();
            // The span is measured back from now, so it is the number of hours the log covers up
            // to the present; an empty log gives 0.
            var span = oldest is null ? 0 : (DateTime.UtcNow - oldest.Value).TotalHours;
            // Sizes are converted from bytes to MB by dividing by 1048576 (1024 × 1024); a missing
            // file size or record count counts as 0.
            return new SecurityLogHealth(config.LogMode.ToString(), (info.FileSize ?? 0) / 1048576.0,
                config.MaximumSizeInBytes / 1048576.0, info.RecordCount ?? 0, config.IsEnabled, oldest, span);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            notes.Add($"The Security log's configuration could not be read: {ex.Message}");
            // Enabled and OldestUtc are null here, and BuildVerdict reads that as an unreadable
            // log.
            return new SecurityLogHealth("Unknown", 0, 0, 0, null, null, 0);
        }
    }

    /// <summary>
    /// Compares only the DC's first DNS label with Environment.MachineName, ignoring case, so a DC
    /// given by its full DNS name matches the machine it runs on.
    /// </summary>
    private static bool IsThisMachine(string dc) =>
        OperatingSystem.IsWindows() &&
        string.Equals(dc.Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On the DC itself: each subcategory's inclusion setting as <c>auditpol /get /subcategory:GUID /r</c>
    /// reports it, keyed by GUID; null when auditpol can't be run.
    /// </summary>
    private static Dictionary<string, string>? ReadLocalAuditPolicy(List<string> notes)
    {
        // All five GUIDs go to a single auditpol call as a comma-separated list.
        var guids = string.Join(",", AuditSubcategories.Select(s => s.Guid));
        try
        {
            // UseShellExecute must be false for RedirectStandardOutput to take effect.
            using var process = Process.Start(new ProcessStartInfo("auditpol", $"/get /subcategory:{guids} /r")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // The output is read in full before WaitForExit, so the child can't stall on a full
            // output pipe while it is being waited for.
            var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            process.WaitForExit();
            // Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting
            var states = lines.Skip(1).Select(l => l.Split(',')).Where(f => f.Length >= 5)
                .ToDictionary(f => f[3], f => f[4], StringComparer.OrdinalIgnoreCase);
            // The first line is the CSV header and is skipped; rows are keyed by the GUID column
            // (index 3) with the inclusion setting (index 4). An empty result is treated like a
            // failed run, so the caller falls back to judging by events.
            if (states.Count == 0) notes.Add("auditpol returned no audit states (it needs administrator rights).");
            return states.Count > 0 ? states : null;
        }
        catch (Exception ex)
        {
            // Any failure, including auditpol not being found, ends here as a note and null.
            notes.Add($"auditpol could not be run: {ex.Message}");
            return null;
        }
    }

    // ── Policy ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Turns an AD interval (negative 100-nanosecond ticks, as lockoutDuration and maxPwdAge hold
    /// it) into words; 0 and the "never" value give <paramref name="none"/>.
    /// </summary>
    internal static string FormatInterval(long value, string none)
    {
        // Both 0 and long.MinValue mean no interval, and long.MinValue must be handled before
        // Math.Abs, which would overflow on it. For example, a maxPwdAge of -36288000000000 ticks
        // is 42 days and gives "42 days".
        if (value == 0 || value == long.MinValue) return none;
        var span = TimeSpan.FromTicks(Math.Abs(value));
        var parts = new List<string>();
        // Zero units are left out and only days, hours, minutes and seconds are shown, so a value
        // under one second falls back to none; for example, 90 minutes gives "1 hour 30 minutes".
        void Part(int n, string unit) { if (n > 0) parts.Add($"{n} {unit}{(n == 1 ? "" : "s")}"); }
        Part(span.Days, "day");
        Part(span.Hours, "hour");
        Part(span.Minutes, "minute");
        Part(span.Seconds, "second");
        return parts.Count == 0 ? none : string.Join(" ", parts);
    }

    // ── LDAP plumbing ────────────────────────────────────────────────────────

    private string RequireDomain()
    {
        // Investigate, GetLockoutPolicy and GetDomainControllers go through here, so a machine
        // outside a domain fails before any connection is attempted.
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");
        // IsDomainJoined has already checked that the name is non-empty, hence the null-forgiving
        // operator.
        return _env.DomainOrWorkgroup!;
    }

    private static AccountStatus? ReadAccount(LdapConnection conn, string baseDn, string sam)
    {
        // A subtree search from the naming context; the sAMAccountName is escaped so that
        // characters such as * or ( in the input can't change the filter.
        var resp = (SearchResponse)conn.SendRequest(new SearchRequest(baseDn,
            $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={EscapeFilter(sam)}))", SearchScope.Subtree,
            "sAMAccountName", "userAccountControl", "msDS-User-Account-Control-Computed", "lockoutTime",
            "badPwdCount", "badPasswordTime", "pwdLastSet"));
        // No entry means no such user, and Investigate turns that null into an error naming the
        // domain; when several entries match, the first one is used.
        if (resp.Entries.Count == 0) return null;

        var e = resp.Entries[0];
        const int ACCOUNTDISABLE = 0x2;
        const int UF_LOCKOUT = 0x10;
        var lockoutTime = ParseFileTime(GetLong(e, "lockoutTime"));
        // The current lockout comes from the computed attribute, and lockoutTime is reported only
        // when that flag says the account is locked out now.
        var lockedOut = (GetLong(e, "msDS-User-Account-Control-Computed") & UF_LOCKOUT) != 0;
        // Enabled is true when the disable bit is clear; FILETIME attributes that are 0 or absent
        // become null.
        return new AccountStatus(
            GetString(e, "sAMAccountName") ?? sam,
            (GetLong(e, "userAccountControl") & ACCOUNTDISABLE) == 0,
            lockedOut,
            lockedOut ? lockoutTime : null,
            (int)GetLong(e, "badPwdCount"),
            ParseFileTime(GetLong(e, "badPasswordTime")),
            ParseFileTime(GetLong(e, "pwdLastSet")));
    }

    private static List<string> FindDomainControllers(LdapConnection conn, string baseDn)
    {
        // The filter uses the LDAP bitwise-AND matching rule rather than equality, so a computer
        // matches whenever this bit is set, whatever its other userAccountControl bits.
        const string SERVER_TRUST_ACCOUNT = "8192";
        var resp = (SearchResponse)conn.SendRequest(new SearchRequest(baseDn,
            $"(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:={SERVER_TRUST_ACCOUNT}))",
            SearchScope.Subtree, "dNSHostName", "name"));
        // dNSHostName is preferred, with name as the fallback; the list is sorted
        // case-insensitively, so controllers are searched in name order.
        return resp.Entries.Cast<SearchResultEntry>()
            .Select(e => GetString(e, "dNSHostName") ?? GetString(e, "name")!)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>What a DC can appear as in an event's workstation: its DNS name or its short name.</summary>
    private static HashSet<string> DomainControllerNames(IEnumerable<string> dcs) =>
        dcs.SelectMany(dc => new[] { dc, dc.Split('.')[0] }).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static LdapConnection Connect(string domain, out string baseDn)
    {
        // Negotiate binds as the current Windows user, so no credentials are passed.
        var conn = new LdapConnection(new LdapDirectoryIdentifier(domain)) { AuthType = AuthType.Negotiate };
        try
        {
            conn.Timeout = TimeSpan.FromSeconds(30);
            conn.SessionOptions.ProtocolVersion = 3;
            // The explicit Bind makes authentication failures surface here rather than on the
            // first search.
            conn.Bind();

            // RootDSE is read with a null base; its defaultNamingContext becomes the base DN for
            // all later searches.
            var rootDse = (SearchResponse)conn.SendRequest(
                new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"));
            // If RootDSE doesn't supply it, the DN is built from the DNS name, so "a.b" becomes
            // "DC=a,DC=b".
            baseDn = rootDse.Entries.Count > 0 && rootDse.Entries[0].Attributes.Contains("defaultNamingContext")
                ? rootDse.Entries[0].Attributes["defaultNamingContext"][0].ToString()!
                : "DC=" + string.Join(",DC=", domain.Split('.'));
            // Ownership passes to the caller, which disposes the connection with using.
            return conn;
        }
        catch
        {
            // A connection that never got to its caller is released here.
            conn.Dispose();
            // The rethrow keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Only the first value is used; a missing or empty attribute gives null.
    /// </summary>
    private static string? GetString(SearchResultEntry e, string attr) =>
        e.Attributes.Contains(attr) && e.Attributes[attr].Count > 0
            ? e.Attributes[attr][0]?.ToString()
            : null;

    /// <summary>
    /// A missing or non-numeric value becomes 0, which callers treat as not set.
    /// </summary>
    private static long GetLong(SearchResultEntry e, string attr) =>
        long.TryParse(GetString(e, attr), out var v) ? v : 0;

    /// <summary>A FILETIME attribute as UTC; 0, "never" and out-of-range values give null.</summary>
    private static DateTime? ParseFileTime(long ticks)
    {
        // long.MaxValue is treated as never, and values DateTime can't represent are also turned
        // into null.
        if (ticks <= 0 || ticks == long.MaxValue) return null;
        try { return DateTime.FromFileTimeUtc(ticks); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Escapes an LDAP attribute value for use inside a filter: backslash,
    /// asterisk, parentheses and NUL are replaced by their hex escapes.
    /// </summary>
    private static string EscapeFilter(string s) => s
        .Replace("\\", "\\5c")
        .Replace("*", "\\2a")
        .Replace("(", "\\28")
        .Replace(")", "\\29")
        .Replace("\0", "\\00");

    // ── Event XML ────────────────────────────────────────────────────────────

    private static string FormatSystemTime(DateTime utc) =>
        utc.ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or non-numeric EventID gives 0, which ParseFailedLogon treats as unknown.
    /// </summary>
    private static int EventId(XElement ev) =>
        int.TryParse(ev.Element(EventNamespace + "System")?.Element(EventNamespace + "EventID")?.Value, out var id) ? id : 0;

    /// <summary>
    /// SystemTime is ISO 8601 with a Z suffix; AdjustToUniversal keeps the result in UTC instead of
    /// converting it to local time.
    /// </summary>
    private static DateTime EventTime(XElement ev) =>
        DateTime.Parse(ev.Element(EventNamespace + "System")!.Element(EventNamespace + "TimeCreated")!.Attribute("SystemTime")!.Value,
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Returns the first Data element whose Name attribute matches; an event without EventData or
    /// without that field gives null.
    /// </summary>
    private static string? DataValue(XElement ev, string name) =>
        ev.Element(EventNamespace + "EventData")?.Elements(EventNamespace + "Data")
            .FirstOrDefault(d => (string?)d.Attribute("Name") == name)?.Value;

    /// <summary>"-" and empty, as Windows writes an absent value, become null.</summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim() == "-" ? null : value.Trim();

    /// <summary>An IPv4 address written as IPv6-mapped (::ffff:10.0.0.5), as 4771 writes it, loses its prefix.</summary>
    private static string? CleanAddress(string? value)
    {
        // Blank or "-" becomes null first; otherwise the seven-character prefix is cut off, so the
        // plain IPv4 form groups with the same client in other events.
        var address = NullIfBlank(value);
        return address is not null && address.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) ? address[7..] : address;
    }

    /// <summary>"0xc000006a" as events write it becomes "0xC000006A", the form <see cref="FailureReason"/> knows.</summary>
    private static string? NormalizeStatus(string? value)
    {
        // Blank or "-" gives null before any parsing.
        var status = NullIfBlank(value);
        if (status is null) return null;
        var hex = status.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? status[2..] : status;
        // Parsing as hex and printing it again in uppercase without padding turns "0x00000000"
        // into "0x0" and "0x00000018" into "0x18"; a value that doesn't parse is kept as written.
        return long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) ? $"0x{n:X}" : status;
    }
}

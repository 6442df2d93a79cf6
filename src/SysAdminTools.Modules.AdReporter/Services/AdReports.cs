using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using SysAdminTools.Core.Machine;

namespace SysAdminTools.Modules.AdReporter.Services;

/// <summary>
/// Read-only Active Directory audit reports over LDAP. Domain-joined machines
/// only, and authentication is Negotiate as the logged-in user — no
/// credentials are collected or stored.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AdReports
{
    private readonly MachineEnvironment _env;
    private readonly ILogger<AdReports> _log;

    /// <summary>Transitive (nested) group-membership matching rule for AD.</summary>
    private const string MatchingRuleInChain = "1.2.840.113556.1.4.1941";

    /// <summary>
    /// The groups whose membership is the "who really has the keys" question.
    /// Built-in sAMAccountNames.
    /// </summary>
    private static readonly string[] PrivilegedGroups =
    {
        "Domain Admins",
        "Enterprise Admins",
        "Schema Admins",
        "Administrators",
    };

    public AdReports(MachineEnvironment env, ILogger<AdReports> log)
    {
        _env = env;
        _log = log;
    }

    public bool IsDomainJoined =>
        _env.IsDomainJoined && !string.IsNullOrEmpty(_env.DomainOrWorkgroup);

    public string? Domain => _env.DomainOrWorkgroup;

    /// <summary>
    /// Transitive members of each privileged group in the machine's own
    /// domain. Disabled accounts are included (and flagged via
    /// <see cref="PrivilegedMember.Enabled"/>) — a disabled account still in
    /// Domain Admins is exactly the kind of leftover this audit exists to
    /// catch. Member resolution is per group, so a user nested in two
    /// privileged groups shows up once per group — intentional, since "why
    /// do they have access" has a different answer in each.
    /// </summary>
    public AdReportResult GetPrivilegedGroupMembers(CancellationToken ct = default)
    {
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");

        var domain = _env.DomainOrWorkgroup!;
        using var conn = Connect(domain, out var baseDn);

        var members = new List<PrivilegedMember>();
        foreach (var groupSam in PrivilegedGroups)
        {
            ct.ThrowIfCancellationRequested();
            var groupDn = FindGroupDn(conn, baseDn, groupSam);
            if (groupDn is null) continue; // group not present in this domain

            var filter = $"(&(objectClass=user)(memberOf:{MatchingRuleInChain}:={EscapeFilter(groupDn)}))";
            foreach (var entry in PagedSearch(conn, baseDn, filter, SearchScope.Subtree,
                                              "sAMAccountName", "displayName", "userAccountControl"))
            {
                var sam = GetString(entry, "sAMAccountName") ?? "(unknown)";
                var display = GetString(entry, "displayName") ?? sam;
                var uac = GetInt(entry, "userAccountControl");
                const int ACCOUNTDISABLE = 0x0002;
                var enabled = (uac & ACCOUNTDISABLE) == 0;
                members.Add(new PrivilegedMember(groupSam, sam, display, entry.DistinguishedName, enabled));
            }
        }

        _log.LogInformation("AD privileged-group report: {Count} member rows across {Groups} groups in {Domain}",
            members.Count, PrivilegedGroups.Length, domain);

        return new AdReportResult(domain, baseDn, members);
    }

    /// <summary>
    /// Enabled user accounts idle for at least <paramref name="thresholdDays"/>
    /// days, judged by <c>lastLogonTimestamp</c>. Accounts with no
    /// lastLogonTimestamp at all fall back to <c>whenCreated</c>, so accounts
    /// that never signed in are reported once they are old enough.
    /// </summary>
    public InactiveUsersResult GetInactiveUsers(int thresholdDays, CancellationToken ct = default)
    {
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");

        var domain = _env.DomainOrWorkgroup!;
        using var conn = Connect(domain, out var baseDn);

        var now = DateTime.UtcNow;
        var cutoff = now.AddDays(-Math.Max(1, thresholdDays));

        var users = new List<InactiveUser>();
        foreach (var entry in PagedSearch(conn, baseDn,
            "(&(objectCategory=person)(objectClass=user)" +
            "(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
            SearchScope.Subtree,
            "sAMAccountName", "displayName", "lastLogonTimestamp", "whenCreated"))
        {
            ct.ThrowIfCancellationRequested();
            var lastLogon = ParseFileTime(GetString(entry, "lastLogonTimestamp"));
            var created = ParseGeneralizedTime(GetString(entry, "whenCreated"));
            var reference = lastLogon ?? created;
            if (reference is null || reference >= cutoff) continue;

            var sam = GetString(entry, "sAMAccountName") ?? "(unknown)";
            var display = GetString(entry, "displayName") ?? sam;
            var daysInactive = (int)(DateTime.UtcNow - reference.Value).TotalDays;
            users.Add(new InactiveUser(sam, display, entry.DistinguishedName, lastLogon, created, daysInactive));
        }
        users = users.OrderByDescending(u => u.DaysInactive).ToList();

        _log.LogInformation("AD inactive-users report: {Count} enabled users idle >= {Days}d in {Domain}",
            users.Count, thresholdDays, domain);

        return new InactiveUsersResult(domain, baseDn, thresholdDays, users);
    }

    /// <summary>
    /// Accounts carrying a non-zero <c>lockoutTime</c>. The attribute is not
    /// reset when the lockout duration elapses, so some rows may be lockouts
    /// that have since auto-cleared.
    /// </summary>
    public AdTable GetLockedAccounts(CancellationToken ct = default) =>
        RunTable(ct,
            "(&(objectCategory=person)(objectClass=user)(lockoutTime>=1))",
            new[] { new AdColumn("Account"), new AdColumn("Name"), new AdColumn("Locked (approx.)"), new AdColumn("Distinguished name") },
            new[] { "sAMAccountName", "displayName", "lockoutTime" },
            e => new[]
            {
                GetString(e, "sAMAccountName") ?? "(unknown)",
                GetString(e, "displayName") ?? "",
                ParseFileTime(GetString(e, "lockoutTime"))?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "",
                e.DistinguishedName,
            },
            n => $"{n} account(s) with a lockout timestamp (may include lockouts that have since auto-cleared)");

    /// <summary>
    /// Enabled accounts with <c>DONT_EXPIRE_PASSWORD</c> set.
    /// </summary>
    public AdTable GetPasswordNeverExpires(CancellationToken ct = default) =>
        RunTable(ct,
            "(&(objectCategory=person)(objectClass=user)" +
            "(userAccountControl:1.2.840.113556.1.4.803:=65536)" +
            "(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
            new[] { new AdColumn("Account"), new AdColumn("Name"), new AdColumn("Distinguished name") },
            new[] { "sAMAccountName", "displayName" },
            e => new[]
            {
                GetString(e, "sAMAccountName") ?? "(unknown)",
                GetString(e, "displayName") ?? "",
                e.DistinguishedName,
            },
            n => $"{n} enabled account(s) whose password never expires");

    /// <summary>
    /// Accounts with <c>UF_ACCOUNTDISABLE</c> set, with their
    /// <c>whenCreated</c> date.
    /// </summary>
    public AdTable GetDisabledAccounts(CancellationToken ct = default) =>
        RunTable(ct,
            "(&(objectCategory=person)(objectClass=user)" +
            "(userAccountControl:1.2.840.113556.1.4.803:=2))",
            new[] { new AdColumn("Account"), new AdColumn("Name"), new AdColumn("Created"), new AdColumn("Distinguished name") },
            new[] { "sAMAccountName", "displayName", "whenCreated" },
            e =>
            {
                var created = ParseGeneralizedTime(GetString(e, "whenCreated"));
                return new[]
                {
                    GetString(e, "sAMAccountName") ?? "(unknown)",
                    GetString(e, "displayName") ?? "",
                    created?.ToLocalTime().ToString("yyyy-MM-dd") ?? "",
                    e.DistinguishedName,
                };
            },
            n => $"{n} disabled account(s)");

    /// <summary>
    /// Groups with no direct members (<c>member</c> attribute absent). This
    /// does NOT count members whose primary group is this one — those are
    /// not listed in <c>member</c>. The summary says so rather than quietly
    /// reporting a group as empty when it may not be.
    /// </summary>
    public AdTable GetEmptyGroups(CancellationToken ct = default) =>
        RunTable(ct,
            "(&(objectCategory=group)(!(member=*)))",
            new[] { new AdColumn("Group"), new AdColumn("Distinguished name") },
            new[] { "sAMAccountName" },
            e => new[] { GetString(e, "sAMAccountName") ?? "(unknown)", e.DistinguishedName },
            n => $"{n} group(s) with no direct members (primaryGroupID members not counted)");

    /// <summary>
    /// Enabled computer accounts idle ≥ <paramref name="thresholdDays"/>.
    /// Same lastLogonTimestamp-with-<c>whenCreated</c>-fallback logic as
    /// <see cref="GetInactiveUsers"/>.
    /// </summary>
    public AdTable GetStaleComputers(int thresholdDays, CancellationToken ct = default)
    {
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");

        var domain = _env.DomainOrWorkgroup!;
        using var conn = Connect(domain, out var baseDn);

        var now = DateTime.UtcNow;
        var cutoff = now.AddDays(-Math.Max(1, thresholdDays));

        var rows = new List<IReadOnlyList<string>>();
        foreach (var e in PagedSearch(conn, baseDn,
            "(&(objectCategory=computer)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
            SearchScope.Subtree,
            "name", "operatingSystem", "lastLogonTimestamp", "whenCreated"))
        {
            ct.ThrowIfCancellationRequested();
            var lastLogon = ParseFileTime(GetString(e, "lastLogonTimestamp"));
            var created = ParseGeneralizedTime(GetString(e, "whenCreated"));
            var reference = lastLogon ?? created;
            if (reference is null || reference >= cutoff) continue;

            rows.Add(new[]
            {
                GetString(e, "name") ?? "(unknown)",
                GetString(e, "operatingSystem") ?? "",
                ((int)(DateTime.UtcNow - reference.Value).TotalDays).ToString(),
                lastLogon?.ToLocalTime().ToString("yyyy-MM-dd") ?? "never",
                e.DistinguishedName,
            });
        }
        rows = rows.OrderByDescending(r => int.Parse(r[2])).ToList();

        _log.LogInformation("AD stale-computers report: {Count} computers idle >= {Days}d in {Domain}",
            rows.Count, thresholdDays, domain);

        return new AdTable(domain, baseDn, $"{rows.Count} enabled computer(s) idle ≥ {thresholdDays} days",
            new[] { new AdColumn("Computer"), new AdColumn("OS"), new AdColumn("Idle (days)", Numeric: true),
                    new AdColumn("Last logon"), new AdColumn("Distinguished name") },
            rows);
    }

    /// <summary>
    /// Enabled accounts whose password expires within the next
    /// <paramref name="withinDays"/> days (already-expired accounts are
    /// included too — a negative number in "days left" is the useful
    /// finding). Uses the read-only
    /// <c>msDS-UserPasswordExpiryTimeComputed</c> constructed attribute.
    /// </summary>
    public AdTable GetPasswordExpiringSoon(int withinDays, CancellationToken ct = default)
    {
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");

        var domain = _env.DomainOrWorkgroup!;
        using var conn = Connect(domain, out var baseDn);

        var now = DateTime.UtcNow;
        var cutoff = now.AddDays(Math.Max(0, withinDays));

        var rows = new List<(DateTime SortKey, IReadOnlyList<string> Row)>();
        foreach (var entry in PagedSearch(conn, baseDn,
            "(&(objectCategory=person)(objectClass=user)" +
            "(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
            SearchScope.Subtree,
            "sAMAccountName", "displayName", "msDS-UserPasswordExpiryTimeComputed"))
        {
            ct.ThrowIfCancellationRequested();
            var expiry = ParseFileTime(GetString(entry, "msDS-UserPasswordExpiryTimeComputed"));
            // 0/0x7FFFFFFFFFFFFFFF means "password never expires"; both parse to null.
            if (expiry is null) continue;
            if (expiry > cutoff) continue;

            var daysLeft = (int)Math.Floor((expiry.Value - now).TotalDays);
            rows.Add((expiry.Value, new[]
            {
                GetString(entry, "sAMAccountName") ?? "(unknown)",
                GetString(entry, "displayName") ?? "",
                daysLeft < 0 ? $"expired ({(int)(now - expiry.Value).TotalDays}d ago)" : daysLeft.ToString(),
                expiry.Value.ToLocalTime().ToString("yyyy-MM-dd"),
                entry.DistinguishedName,
            }));
        }
        var sorted = rows.OrderBy(r => r.SortKey).Select(r => r.Row).ToList();

        _log.LogInformation("AD password-expiring report: {Count} enabled accounts expiring within {Days}d in {Domain}",
            sorted.Count, withinDays, domain);

        return new AdTable(domain, baseDn, $"{sorted.Count} enabled account(s) with a password expiring within {withinDays} days (includes already-expired)",
            new[] { new AdColumn("Account"), new AdColumn("Name"), new AdColumn("Days left", Numeric: true),
                    new AdColumn("Expires"), new AdColumn("Distinguished name") },
            sorted);
    }

    /// <summary>
    /// Shared boilerplate for the flag-accounts reports above: connect,
    /// search, project rows, log, wrap in an <see cref="AdTable"/>.
    /// </summary>
    private AdTable RunTable(
        CancellationToken ct,
        string filter,
        AdColumn[] columns,
        string[] attrs,
        Func<SearchResultEntry, string[]> project,
        Func<int, string> summary)
    {
        if (!IsDomainJoined)
            throw new InvalidOperationException(
                "This machine is not joined to an Active Directory domain.");

        var domain = _env.DomainOrWorkgroup!;
        using var conn = Connect(domain, out var baseDn);

        var rows = new List<IReadOnlyList<string>>();
        foreach (var entry in PagedSearch(conn, baseDn, filter, SearchScope.Subtree, attrs))
        {
            ct.ThrowIfCancellationRequested();
            rows.Add(project(entry));
        }

        _log.LogInformation("AD report ({Filter}): {Count} rows in {Domain}", filter, rows.Count, domain);
        return new AdTable(domain, baseDn, summary(rows.Count), columns, rows);
    }

    // ── LDAP plumbing ───────────────────────────────────────────────────────

    /// <summary>
    /// AD stores some timestamps (<c>lastLogonTimestamp</c>, <c>lockoutTime</c>,
    /// <c>msDS-UserPasswordExpiryTimeComputed</c>) as Windows FILETIME ticks
    /// rather than the AD "generalized time" string the other attributes use.
    /// Returns null for 0/absent/out-of-range rather than DateTime.MinValue,
    /// so callers can cleanly fall back to another source.
    /// </summary>
    private static DateTime? ParseFileTime(string? s)
    {
        if (string.IsNullOrEmpty(s) || !long.TryParse(s, out var ticks) || ticks <= 0)
            return null;
        try { return DateTime.FromFileTimeUtc(ticks); }
        catch { return null; }
    }

    /// <summary>
    /// Parses AD's generalized-time string form (<c>yyyyMMddHHmmss.0Z</c>),
    /// used by attributes such as whenCreated, as UTC.
    /// </summary>
    private static DateTime? ParseGeneralizedTime(string? s)
    {
        if (string.IsNullOrEmpty(s) || s.Length < 14)
            return null;
        return DateTime.TryParseExact(
            s[..14], "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    private static LdapConnection Connect(string domain, out string baseDn)
    {
        var conn = new LdapConnection(new LdapDirectoryIdentifier(domain)) { AuthType = AuthType.Negotiate };
        try
        {
            conn.Timeout = TimeSpan.FromSeconds(30);
            conn.SessionOptions.ProtocolVersion = 3;
            conn.Bind();

            var rootDse = (SearchResponse)conn.SendRequest(
                new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"));
            baseDn = rootDse.Entries.Count > 0 && rootDse.Entries[0].Attributes.Contains("defaultNamingContext")
                ? rootDse.Entries[0].Attributes["defaultNamingContext"][0].ToString()!
                : DomainToBaseDn(domain);
            return conn;
        }
        catch
        {
            // A connection that never got to its caller is released here.
            conn.Dispose();
            throw;
        }
    }

    private static string? FindGroupDn(LdapConnection conn, string baseDn, string sam)
    {
        var req = new SearchRequest(baseDn,
            $"(&(objectClass=group)(sAMAccountName={EscapeFilter(sam)}))",
            SearchScope.Subtree, "distinguishedName");
        var resp = (SearchResponse)conn.SendRequest(req);
        return resp.Entries.Count > 0 ? resp.Entries[0].DistinguishedName : null;
    }

    private static IEnumerable<SearchResultEntry> PagedSearch(
        LdapConnection conn, string baseDn, string filter, SearchScope scope, params string[] attrs)
    {
        var req = new SearchRequest(baseDn, filter, scope, attrs);
        req.Controls.Add(new PageResultRequestControl(500));
        req.Controls.Add(new SearchOptionsControl(System.DirectoryServices.Protocols.SearchOption.DomainScope));

        var results = new List<SearchResultEntry>();
        while (true)
        {
            var resp = (SearchResponse)conn.SendRequest(req);
            foreach (SearchResultEntry e in resp.Entries) results.Add(e);

            var pageCtl = resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
            if (pageCtl is null || pageCtl.Cookie.Length == 0) break;
            ((PageResultRequestControl)req.Controls[0]).Cookie = pageCtl.Cookie;
        }
        return results;
    }

    private static string? GetString(SearchResultEntry e, string attr) =>
        e.Attributes.Contains(attr) && e.Attributes[attr].Count > 0
            ? e.Attributes[attr][0]?.ToString()
            : null;

    private static int GetInt(SearchResultEntry e, string attr) =>
        int.TryParse(GetString(e, attr), out var v) ? v : 0;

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

    private static string DomainToBaseDn(string domain) =>
        "DC=" + string.Join(",DC=", domain.Split('.'));
}

/*
 * Holds a fixed table of problem rules and answers two questions about it: which event IDs to
 * request for a log, and which rule an event belongs to. The table is grouped once by log name,
 * ignoring case, into ByLog. EventIdsFor flattens a log's rules into distinct IDs. Match walks the
 * same rules in table order and returns the first whose IDs and optional provider text fit. A log
 * absent from the table yields no IDs and no match.
 */
namespace SysAdminTools.Modules.EventLogAnalyzer.Services;

/// <summary>
/// The curated sysadmin cheat sheet — disks, updates, drivers, BSOD/crashes, hardware errors,
/// logons, account lockouts, services. Order within a log is significant only for matching
/// generic IDs (first provider-matching rule wins).
/// </summary>
public static class ProblemRules
{
    /// <summary>
    /// Each entry gives a log, its event IDs, a provider filter (null accepts any provider),
    /// severity, title and advice. Within a log, a provider-filtered rule must come before a
    /// generic rule for the same ID, because Match stops at the first fit. For example, System
    /// event 7 from stornvme hits the NVMe rule, and from any other provider it hits the generic
    /// disk rule. The two Application crash rules share one title but differ in IDs and provider.
    /// </summary>
    public static IReadOnlyList<EventRule> All { get; } = new[]
    {
        // ---- System ----
        new EventRule("System", new[] { 7, 9 }, "stornvme", Severity.Critical, "Bad disk blocks (NVMe)", "Back up now — the NVMe drive is failing."),
        new EventRule("System", new[] { 7, 9 }, null, Severity.Critical, "Bad disk blocks / controller errors",
            "Back up now — the disk is failing. Check SMART status; replace early."),
        new EventRule("System", new[] { 11, 15, 51, 52, 153 }, null, Severity.Medium, "Disk / controller errors",
            "SMART check the drive (CrystalDiskInfo); a bad cable/drive trends to failure."),
        new EventRule("System", new[] { 41 }, null, Severity.Medium, "Unexpected shutdown / reset",
            "The box lost power or hard-reset without shutting down. Check the UPS/power cord; pairs with event 1001."),
        new EventRule("System", new[] { 1001 }, null, Severity.Medium, "Bugcheck / blue screen",
            "A blue screen (or non-graceful reboot) happened. Note what you were doing and check the dump."),
        new EventRule("System", new[] { 19, 20, 43, 31, 34 }, null, Severity.Medium, "Windows Update problems",
            "Run 'sfc /scannow' and retry Windows Update; check the update history for the failing KB."),
        new EventRule("System", new[] { 219 }, null, Severity.Low, "Device failed to load",
            "A hardware device failed to load drivers at boot — noisy on some machines, worth a glance."),
        new EventRule("System", new[] { 7026, 219 }, null, Severity.Medium, "Device driver won't load",
            "A piece of hardware/driver is failing. Check Device Manager for yellow-bang devices."),
        new EventRule("System", new[] { 6008 }, null, Severity.Low, "Dirty (unclean) shutdown",
            "Windows didn't shut down cleanly before this boot — a crash or power loss happened."),
        new EventRule("System", new[] { 1, 109, 1076 }, null, Severity.Low, "Shutdown / restart recorded",
            "Normal shutdown or restart record (background context for crashes and power events)."),
        new EventRule("System", new[] { 7001, 7000, 7034 }, null, Severity.Low, "Service failed / stopped unexpectedly",
            "A Windows service failed to start or stopped on its own — check Services and its Recovery settings."),
        new EventRule("System", new[] { 4243 }, null, Severity.Medium, "Antimalware update failed",
            "Windows Defender has failed to update its protection signatures for three consecutive days."),

        // ---- Application ----
        new EventRule("Application", new[] { 1000, 1001, 1002 }, "Windows Error Reporting", Severity.Medium,
            "Application crashes / hangs",
            "Make sure everything is updated; check the Reliability Monitor for repeat offenders."),
        new EventRule("Application", new[] { 1000 }, "Application Error", Severity.Medium,
            "Application crashes / hangs",
            "An app crashed. Repeats tie to faults or outdated runtimes — check the log and Reliability Monitor."),
        new EventRule("Application", new[] { 326, 333 }, "Application Hang", Severity.Medium,
            "Application hangs / unresponsive", "An app stopped responding — often a faulty driver or update."),
        new EventRule("Application", new[] { 11 }, "PerfDisk", Severity.Critical, "Bad disk blocks (caught by Windows)",
            "Windows caught a bad block while reading/writing. Back up and schedule a drive replacement."),

        // ---- Security ----
        new EventRule("Security", new[] { 4625 }, null, Severity.Medium, "Failed sign-in attempts",
            "Many = someone guessing passwords. Check the source IP; lock the account and turn on lockout/MFA."),
        new EventRule("Security", new[] { 4740 }, null, Severity.Medium, "Account(s) locked out",
            "A bad password or old saved credential is re-attacking. Find the source machine and reset the password."),
        new EventRule("Security", new[] { 4672 }, null, Severity.Low, "Admin logons (special privileges)",
            "A privileged logon — usually you/IT. Unexpected accounts here deserve a hard look."),
        new EventRule("Security", new[] { 1102 }, null, Severity.Medium, "Audit log cleared",
            "Somebody deleted the Security log — either it rolled over or someone is covering their tracks."),
        new EventRule("Security", new[] { 4624 }, null, Severity.Low, "Sign-ins (logon activity)",
            "Every successful sign-in — a baseline; watch for unfamiliar accounts, types and source addresses."),
        new EventRule("Security", new[] { 4688 }, null, Severity.Low, "New processes started",
            "Process creation (if auditing is enabled). Command-line values here are the juicy forensic bit."),

        // ---- Setup (system updates) ----
        new EventRule("Setup", new[] { 1, 2, 3, 4 }, null, Severity.Low, "Windows update operations",
            "Update install/download activity. A sudden stop in these = updates have stopped landing."),
    };

    /// <summary>
    /// GroupBy keeps source order inside each group, so Match's first-fit priority follows the
    /// table. The case-insensitive keys let a lookup for 'system' find the System rules.
    /// </summary>
    private static readonly Dictionary<string, EventRule[]> ByLog = All
        .GroupBy(r => r.Log, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

    /// <summary>EventIDs to query for a log (union across its rules).</summary>
    public static int[] EventIdsFor(string log) =>
        ByLog.TryGetValue(log, out var rules) ? rules.SelectMany(r => r.EventIds).Distinct().ToArray() : Array.Empty<int>();

    /// <summary>First rule that matches an event, or null for an unrecognised one.</summary>
    public static EventRule? Match(string log, long id, string? provider)
    {
        // An unknown log name returns null rather than throwing.
        if (!ByLog.TryGetValue(log, out var rules)) return null;
        foreach (var r in rules)
        {
            // The long ID is narrowed to int before the lookup in the rule's ID list.
            if (!r.EventIds.Contains((int)id)) continue;
            // A provider-filtered rule needs a non-null provider containing its text, ignoring
            // case. For example, Application event 1000 from 'Application Error' fails the
            // 'Windows Error Reporting' rule and falls through to the next rule.
            if (r.ProviderContains is not null && (provider is null || provider.IndexOf(r.ProviderContains, StringComparison.OrdinalIgnoreCase) < 0))
                continue;
            return r;
        }
        return null;
    }
}

using System.Collections.Generic;
using System.Linq;

namespace SysAdminTools.Modules.EventLogAnalyzer.Services
{
    /// <summary>How bad a class of event is. Higher wins when ordering the result.</summary>
    public enum Severity
    {
        /// <summary>Informational — worth knowing, rarely actionable on its own.</summary>
        Low,

        /// <summary>A degraded component or a repeating problem.</summary>
        Medium,

        /// <summary>Something that has likely caused user-visible damage.</summary>
        High,

        /// <summary>A failing part, a crash, or an event that needs action now.</summary>
        Critical
    }

    /// <summary>
    /// The knowledge base: Event IDs decoded into something a human can act on.
    /// Each rule says what an event means and what to do about it. The Provider filter is
    /// optional — set it when an ID is used by several subsystems and we need to tell them apart.
    /// </summary>
    public static class EventRules
    {
        /// <summary>Application log — program crashes and hangs.</summary>
        public const string Application = "Application";
        /// <summary>System log — hardware, drivers, services.</summary>
        public const string System = "System";
        /// <summary>Security log — authentication and audit.</summary>
        public const string Security = "Security";

        /// <summary>Every Event ID we want to collect, deduplicated.</summary>
        public static int[] EventIdsFor(string log)
            => All.Where(r => r.Log == log).SelectMany(r => r.EventIds).Distinct().ToArray();

        /// <summary>The rule that matched, or null if the event is not one we know.</summary>
        public static EventRule? Match(string log, int eventId, string provider)
            => All.FirstOrDefault(r =>
                r.Log == log
                && r.EventIds.Contains(eventId)
                && (r.ProviderContains is null || provider.Contains(r.ProviderContains, global::System.StringComparison.OrdinalIgnoreCase)));

        /// <summary>All rules, in priority order.</summary>
        public static readonly IReadOnlyList<EventRule> All = new List<EventRule>
        {
            // ---- System log: the failures that matter -------------------------------
            new(System, new[] { 1001 }, "WER-SystemErrorReporting", Severity.Critical,
                "Blue screen (bugcheck)",
                "The system crashed with a STOP error. Check the minidump under C:\\Windows\\Minidump and recent driver/hardware changes."),
            new(System, new[] { 41 }, "Kernel-Power", Severity.High,
                "Unexpected reboot (Kernel-Power 41)",
                "The machine restarted without a clean shutdown — power loss, thermal/hardware fault, or a crash. Correlate with bugchecks and PSU/UPS."),
            new(System, new[] { 6008 }, "EventLog", Severity.Medium,
                "Dirty / unexpected shutdown",
                "The previous shutdown was unexpected. Usually pairs with a power event or crash above."),
            new(System, new[] { 17, 18,
                    19, 20, 47 }, "WHEA-Logger", Severity.Critical,
                "Hardware error (WHEA)",
                "The platform reported a corrected/uncorrected hardware error (CPU, memory, or PCIe). Check RAM, cooling, and firmware."),
            new(System, new[] { 7, 11,
                    15, 51, 52, 55, 98, 130,
                    137, 140 }, "disk", Severity.High,
                "Disk / storage errors",
                "Read/write errors or bad blocks on a disk. Check SMART, cabling, and back up — the drive may be failing."),
            new(System, new[] { 7, 11,
                    15, 51, 52, 55, 98, 130,
                    137, 140 }, "Ntfs", Severity.High,
                "NTFS / filesystem errors",
                "Filesystem corruption reported. Run chkdsk and verify the underlying disk health."),
            new(System, new[] { 7031, 7034 }, "Service Control Manager", Severity.Medium,
                "Service crashed",
                "A Windows service terminated unexpectedly. Repeated crashes point to a faulty service or its dependencies."),
            new(System, new[] { 7000, 7009, 7011 }, "Service Control Manager", Severity.Medium,
                "Service start failure / timeout",
                "A service failed to start or timed out. Check its account, dependencies, and binary path."),

            // ---- Application log -------------------------------------------------------
            new(Application, new[] { 1000 }, "Application Error", Severity.Medium,
                "Application crash",
                "An application faulted. Frequent crashes of the same app suggest a bad update, corrupt profile, or missing dependency."),
            new(Application, new[] { 1002 }, "Application Hang", Severity.Low,
                "Application hang",
                "An application stopped responding and was terminated."),
            new(Application, new[] { 1026 }, ".NET Runtime", Severity.Medium,
                ".NET runtime error",
                "A managed application threw an unhandled exception. Check the app's own logs for the stack trace."),

            // ---- Security: only if we can read it (usually admin / backup privilege) ----------
            new(Security, new[] { 1102 }, null, Severity.High,
                "Security audit log cleared",
                "The Security event log was cleared — this is unusual outside of deliberate maintenance and can indicate tampering."),
            new(Security, new[] { 4740 }, null, Severity.High,
                "Account lockout",
                "One or more accounts were locked out — stuck credentials or a brute-force attempt."),
            new(Security, new[] { 4625 }, null, Severity.Medium,
                "Failed sign-ins",
                "Failed logon attempts. A high, bursty count against one account or from one source suggests a brute-force attempt."),
        };
    }
}

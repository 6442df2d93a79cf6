/*
 * Runs LockoutService and LockoutSourceScanner from a HostFactory host against the domain and the
 * saved Security log of its DC. The class fixture Logs is built once before these tests. It copies
 * the logs to a temporary folder with every event time shifted by the same offset and sets
 * SYSADMINTOOLS_EVENTLOG_DIR to that folder. Resolve takes each service from a fresh scope of the
 * factory.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Modules.LockoutInvestigator.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.LockoutInvestigator.Tests;

/// <summary>
/// The investigator's jobs through the host, against the Samba AD stand-in (run with its env.sh
/// exported) and the saved Security log of its DC, dc1.sat.test, under EventLogs/.
/// </summary>
public sealed class LockoutInvestigatorTests : IClassFixture<LockoutInvestigatorTests.Logs>
{
    /// <summary>Copies the saved logs to a folder with their times moved so the newest is 10 minutes old,
    /// and points the event-log stand-in at it.</summary>
    public sealed class Logs
    {
        public Logs()
        {
            var source = Path.Combine(AppContext.BaseDirectory, "EventLogs");
            var target = Directory.CreateTempSubdirectory("sat-lockout-logs-").FullName;
            // One offset is added to every event, so the spacing between events is kept while all
            // of them move near the present.
            var shift = DateTime.UtcNow.AddMinutes(-10) - new DateTime(2026, 12, 18, 9, 0, 0, DateTimeKind.Utc);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // Only single-quoted SystemTime attributes are rewritten: each is parsed as UTC,
                // shifted, and written back with milliseconds and a trailing Z.
                File.WriteAllText(copy, Regex.Replace(File.ReadAllText(file), "SystemTime='([^']+)'", m =>
                    $"SystemTime='{(DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) + shift):yyyy-MM-ddTHH:mm:ss.fffZ}'"));
            }
            // The setting is process-wide and is in place before any test here builds a host,
            // because xUnit creates the class fixture first.
            Environment.SetEnvironmentVariable("SYSADMINTOOLS_EVENTLOG_DIR", target);
        }
    }

    private static T Resolve<T>(HostFactory factory) where T : notnull =>
        factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public void Investigation_finds_the_account_its_lockouts_failed_logons_and_sources()
    {
        using var factory = new HostFactory();
        var service = Resolve<LockoutService>(factory);

        var result = service.Investigate("locked.user", 24);

        Assert.True(result.Account.LockedOut);
        Assert.True(result.Account.Enabled);
        Assert.NotNull(result.Account.LockoutTimeUtc);
        Assert.Equal(["dc1.sat.test"], result.DcsSearched);
        var lockout = Assert.Single(result.Lockouts);
        Assert.Equal(("dc1.sat.test", "WS-FRONT01"), (lockout.Dc, lockout.CallerComputer));
        Assert.Equal(4, result.FailedLogons.Count);
        // The three sources add up to the four failed logons: 2 + 1 + 1. DC1 is flagged as a
        // domain controller, which sets SourceIncludesDc.
        Assert.Equal([("WS-FRONT01", 2, false), ("192.0.2.15", 1, false), ("DC1", 1, true)],
            result.Sources.Select(s => (s.Computer, s.Count, s.IsDomainController)));
        Assert.True(result.SourceIncludesDc);
        // The advice names the top source with its count in parentheses.
        Assert.Contains(result.Advice, a => a.Contains("WS-FRONT01 (2)"));
        Assert.Empty(result.Notes);

        // A whitespace-only name is rejected with the service's own message constant.
        var empty = Assert.Throws<InvalidOperationException>(() => service.Investigate(" ", 24));
        Assert.Equal(LockoutService.EnterUserName, empty.Message);
    }

    [Fact]
    public void Policy_comes_from_the_domain_object()
    {
        using var factory = new HostFactory();

        var policy = Resolve<LockoutService>(factory).GetLockoutPolicy();

        // These values are read from the domain object rather than configured in the host.
        Assert.Equal(3, policy.LockoutThreshold);
        Assert.Equal("30 minutes", policy.LockoutDuration);
        Assert.Equal("30 minutes", policy.ObservationWindow);
        Assert.True(policy.ComplexityEnabled);
        Assert.False(policy.ReversibleEncryption);
    }

    [Fact]
    public void Diagnostics_count_the_events_and_read_the_security_log()
    {
        using var factory = new HostFactory();
        var service = Resolve<LockoutService>(factory);

        var result = service.Diagnose("dc1.sat.test", 24);

        // Counts per event ID in the saved log, in the order pinned here.
        Assert.Equal([(4740, 1), (4625, 3), (4771, 1), (4776, 2)], result.Counts.Select(c => (c.Id, c.Count)));
        Assert.All(result.Subcategories, s => Assert.Equal("Logging (events found)", s.State));
        Assert.Equal(("Circular", 20.0, 8L, true), (result.Health.LogMode, result.Health.MaxMB, result.Health.RecordCount, result.Health.Enabled));
        // The log spans about 30 days in hours, with up to one hour of slack.
        Assert.InRange(result.Health.SpanHours, 24 * 30, 24 * 30 + 1);
        Assert.Contains(result.Notes, n => n.Contains("only on the DC itself"));
        Assert.StartsWith("Auditing and the Security log look sufficient", Assert.Single(result.Verdict));

        // A DC with no readable log must not throw: each count carries an error and the log mode
        // reports Unknown.
        var missing = service.Diagnose("dc2.sat.test", 24);
        Assert.All(missing.Counts, c => Assert.NotNull(c.Error));
        Assert.Equal("Unknown", missing.Health.LogMode);
    }

    [Fact]
    public async Task Source_scan_says_it_is_unavailable_here_and_the_page_still_renders()
    {
        using var factory = new HostFactory();
        var scanner = Resolve<LockoutSourceScanner>(factory);

        // Here the scan returns no findings, only manual checks and a single note saying it is
        // Windows only.
        var scan = scanner.Scan("locked.user");
        // Remediation reports failure instead of throwing.
        var outcome = scanner.Remediate(new ScanFinding("drive:z", "Mapped drive", "Z:", "", RemediationKind.RemoveDriveMapping, "Z:"));
        // The page must still render, including its Source scan section.
        var html = await factory.CreateClient().GetStringAsync("/tools/lockout-investigator");

        Assert.Empty(scan.Findings);
        Assert.NotEmpty(scan.ManualChecks);
        Assert.Contains("Windows only", Assert.Single(scan.Notes));
        Assert.False(outcome.Success);
        Assert.Contains("Source scan", html);
    }
}

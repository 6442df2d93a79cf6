/*
 * Tests the event log analyzer against XML sample logs. The constructor copies the samples into a
 * temporary folder and shifts every SystemTime so that the newest event lies one hour before now.
 * It then points the analyzer at that folder through the SYSADMINTOOLS_EVENTLOG_DIR environment
 * variable. Tests call Analyze directly or through a host, and check the rule tables, grouping,
 * ordering, sample limits, notes and day clamping. xUnit builds a new instance per test, so each
 * test gets its own copy. The variable is process-wide, which is why these tests stay in one
 * class, where they run one after another.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysAdminTools.Modules.EventLogAnalyzer.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.EventLogAnalyzer.Tests;

/// <summary>The analyzer over the sample logs in EventLogs/, copied to a folder of their own with
/// their times moved so that the newest event is an hour old. One class: the folder is process-wide.</summary>
public sealed class EventLogAnalyzerTests : IDisposable
{
    private readonly string _logs = Directory.CreateTempSubdirectory("sat-eventlogs-").FullName;

    public EventLogAnalyzerTests()
    {
        // This fixed instant is taken as the newest event time in the samples. Every time moves by
        // the same shift, so the gaps between events are kept.
        var newest = DateTime.Parse("2026-12-01T12:00:00Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        // The shift is whatever makes newest plus shift equal one hour ago.
        var shift = DateTime.UtcNow.AddHours(-1) - newest;
        foreach (var sample in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "EventLogs")))
        {
            // Only SystemTime values in single quotes are rewritten. Each is parsed as UTC,
            // shifted and written back in round-trip format.
            var xml = Regex.Replace(File.ReadAllText(sample), "SystemTime='([^']+)'", m =>
                $"SystemTime='{DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).Add(shift):o}'");
            File.WriteAllText(Path.Combine(_logs, Path.GetFileName(sample)), xml);
        }
        // The variable is set only after all copies are written. Each new test instance replaces
        // it with its own folder.
        Environment.SetEnvironmentVariable("SYSADMINTOOLS_EVENTLOG_DIR", _logs);
    }

    /// <summary>
    /// Deletes this test's copy. The variable keeps naming it until the next constructor sets a new
    /// one.
    /// </summary>
    public void Dispose() => Directory.Delete(_logs, recursive: true);

    /// <summary>
    /// Builds the analyzer without the host, with a null logger. It finds the logs through the
    /// environment variable.
    /// </summary>
    private static AnalysisResult Analyze(int days) => new Services.EventLogAnalyzer(NullLogger<Services.EventLogAnalyzer>.Instance).Analyze(days);

    [Fact]
    public async Task Scan_through_the_host_finds_the_problems_of_the_sample_logs()
    {
        using var factory = new HostFactory();
        using var client = factory.CreateClient();
        Assert.Contains("Look back (days)", await client.GetStringAsync("/tools/event-log"));

        using var scope = factory.Services.CreateScope();
        // Looks back seven days. After the shift, the crash event sits 17 hours before now.
        var result = scope.ServiceProvider.GetRequiredService<Services.EventLogAnalyzer>().Analyze(7);

        var crash = Assert.Single(result.Problems, p => p.Title == "Application crash");
        Assert.Equal(("Application", Severity.Medium, 1), (crash.Log, crash.Severity, crash.Count));
        Assert.StartsWith("An application faulted.", crash.Advice);
        Assert.Equal(DateTime.UtcNow.AddHours(-17), crash.LastUtc!.Value, TimeSpan.FromMinutes(1));
        var sample = Assert.Single(crash.Samples);
        Assert.Equal((1000, "Application Error", "Faulting application name: notepad.exe"), (sample.EventId, sample.Provider, sample.Message));
        // There is no Security sample here, so the one note says that log was not found.
        Assert.Equal(new[] { "Security: log not found." }, result.Notes);
    }

    [Fact]
    public void Match_applies_the_provider_filter_and_the_first_matching_rule_wins()
    {
        // Rules are tried in order, and the first whose provider filter accepts wins. Disk and
        // Ntfs each reach their own rule, an unknown provider matches nothing, and a name carrying
        // both words lands on the disk rule.
        Assert.Equal("Disk / storage errors", EventRules.Match("System", 7, "disk")?.Title);
        Assert.Equal("NTFS / filesystem errors", EventRules.Match("System", 7, "Microsoft-Windows-Ntfs")?.Title);
        Assert.Null(EventRules.Match("System", 7, "Contoso-Widget"));
        Assert.Equal("Disk / storage errors", EventRules.Match("System", 7, "Ntfs-disk")?.Title);
        // The other table: a provider's own rule and a one-ID rule stand ahead of the wider rules.
        Assert.Equal("Bad disk blocks (NVMe)", ProblemRules.Match("System", 7, "stornvme")?.Title);
        // A null provider still matches a rule keyed on a single event ID.
        Assert.Equal("Device failed to load", ProblemRules.Match("System", 219, null)?.Title);
    }

    [Fact]
    public void Problems_are_grouped_by_rule_and_ordered_by_severity_then_count()
    {
        var result = Analyze(7);

        // Titles run by descending severity, then by count within a severity.
        Assert.Equal(
            new[] { "Blue screen (bugcheck)", "Unexpected reboot (Kernel-Power 41)", "NTFS / filesystem errors", "Disk / storage errors",
                    "Service crashed", ".NET runtime error", "Application crash" },
            result.Problems.Select(p => p.Title));
        // Twelve events within the last seven days match a rule across all the sample logs.
        Assert.Equal(12, result.EventsMatched);
    }

    [Fact]
    public void A_problem_keeps_at_most_five_samples_newest_first_on_one_line()
    {
        var crashed = Analyze(7).Problems.Single(p => p.Title == "Service crashed");

        Assert.Equal(6, crashed.Count);
        // There are six crashes but only five samples, newest first. The second-to-last word of
        // each message is its occurrence count, 6 down to 2.
        Assert.Equal(new[] { "6", "5", "4", "3", "2" }, crashed.Samples.Select(s => s.Message.Split(' ')[^2]));
        Assert.Equal("The Spooler service terminated unexpectedly. It has done this 6 time(s).", crashed.Samples[0].Message);
        Assert.Equal("(event 1026 from .NET Runtime)", Analyze(7).Problems.Single(p => p.Title == ".NET runtime error").Samples[0].Message);
    }

    [Fact]
    public void An_unreadable_Security_log_and_a_missing_log_become_notes()
    {
        // Application.xml is removed. Security.xml is emptied and stripped of all Unix permissions
        // so it cannot be opened. SetUnixFileMode throws on Windows, so this test needs a Unix
        // host.
        File.Delete(Path.Combine(_logs, "Application.xml"));
        var security = Path.Combine(_logs, "Security.xml");
        File.WriteAllText(security, "");
        File.SetUnixFileMode(security, UnixFileMode.None);

        var result = Analyze(7);

        // An unreadable Security log clears SecurityReadable and gets the elevation note instead
        // of a not-found note. That note comes after the missing Application log.
        Assert.False(result.SecurityReadable);
        Assert.Equal(
            new[] { "Application: log not found.", "Security log needs administrator rights — run the service (or app) elevated to include it." },
            result.Notes);
    }

    [Fact]
    public void Days_are_clamped_to_one_through_365()
    {
        // 0 days rises to 1 and 1000 falls to 365. One day still catches four events, and a year
        // counts two unexpected reboots.
        var oneDay = Analyze(0);
        var year = Analyze(1000);

        Assert.Equal((1, 4), (oneDay.Days, oneDay.EventsMatched));
        Assert.Equal((365, 2), (year.Days, year.Problems.Single(p => p.Title.StartsWith("Unexpected reboot")).Count));
    }
}

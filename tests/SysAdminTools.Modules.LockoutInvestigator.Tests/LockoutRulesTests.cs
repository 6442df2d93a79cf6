/*
 * Checks LockoutService's static rules against saved Security log events and hand-built records.
 * It covers event parsing, failures summed per source computer, the ordered advice lines, the
 * auditing verdict and the wording of policy intervals. Event fixtures come from one saved XML
 * export, wrapped in an Events root so its sibling Event elements parse as a single document. The
 * file is read again on every lookup. The Account and Failure helpers build the smallest records
 * the advice and sum tests need, so each test varies only the fields it is about.
 */
using System.Xml.Linq;
using SysAdminTools.Modules.LockoutInvestigator.Services;

namespace SysAdminTools.Modules.LockoutInvestigator.Tests;

/// <summary>The investigator's rules: event parsing, the per-computer sums, advice, verdict, policy intervals.</summary>
public sealed class LockoutRulesTests
{
    /// <summary>
    /// Every element of the saved event XML sits in this namespace, so each lookup has to qualify
    /// names with it or it finds nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>The saved event with this EventRecordID.</summary>
    private static XElement Event(int recordId) =>
        XElement.Parse("<Events>" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "EventLogs", "dc1.sat.test", "Security.xml")) + "</Events>")
            .Elements(Ns + "Event").Single(e => e.Descendants(Ns + "EventRecordID").Single().Value == recordId.ToString());

    /// <summary>
    /// Baseline account record; the advice test derives its locked variant from it with a
    /// with-expression, so only the changed fields matter there.
    /// </summary>
    private static readonly AccountStatus Account = new("locked.user", true, false, null, 0, null, null);

    /// <summary>
    /// Fixes the time to now and the sub-status to the wrong-password code, so tests vary only the
    /// workstation, IP and logon type that the sum and advice rules look at.
    /// </summary>
    private static FailedLogon Failure(string? workstation, string? ip = null, int type = 3) =>
        new(DateTime.UtcNow, workstation, ip, type, "", "0xC000006A", "Wrong password", "dc1");

    [Fact]
    public void Events_parse_into_lockouts_and_failed_logons()
    {
        // Record 107 is a lockout, and its caller computer is read from the event itself.
        Assert.Equal("WS-FRONT01", LockoutService.ParseLockout(Event(107), "dc1").CallerComputer);

        // The null-forgiving operator asserts that record 102 parses; the tuple compares six
        // fields at once, so a mismatch shows all of them, including logon type 5 named Service.
        var service = LockoutService.ParseFailedLogon(Event(102), "dc1")!;
        Assert.Equal(("WS-FRONT01", "192.0.2.21", 5, "Service", "0xC000006A", "Wrong password"),
            (service.Workstation, service.IpAddress, service.LogonType, service.LogonTypeName, service.SubStatus, service.FailureReason));
        // A Kerberos failure carries no workstation, and its sub-status 0x18 gets its own wording,
        // separate from the NTLM wrong-password code.
        var kerberos = LockoutService.ParseFailedLogon(Event(103), "dc1")!;
        Assert.Equal((null, "192.0.2.15", "0x18", "Wrong password (Kerberos)"),
            (kerberos.Workstation, kerberos.IpAddress, kerberos.SubStatus, kerberos.FailureReason));
        var ntlm = LockoutService.ParseFailedLogon(Event(104), "dc1")!;
        // For record 104 the logon type name is NTLM credential validation rather than a numbered
        // logon type.
        Assert.Equal(("DC1", "NTLM credential validation"), (ntlm.Workstation, ntlm.LogonTypeName));
        // Record 105 is rejected with null rather than an exception, and record 106 parses but
        // yields no IP address.
        Assert.Null(LockoutService.ParseFailedLogon(Event(105), "dc1"));
        Assert.Null(LockoutService.ParseFailedLogon(Event(106), "dc1")!.IpAddress);

        // The name and reason lookups are also tested directly; an unlisted status falls back to a
        // message that keeps the raw code.
        Assert.Equal("Remote interactive (RDP)", LockoutService.LogonTypeName(10));
        Assert.Equal("Account locked out", LockoutService.FailureReason("0xC0000234"));
        Assert.Equal("Unknown status 0xC0000999", LockoutService.FailureReason("0xC0000999"));
    }

    [Fact]
    public void Sources_are_summed_per_computer_with_the_dc_flag()
    {
        // Failures are summed by workstation without regard to case, falling back to the IP when
        // no workstation is named and to (unknown) when neither is; the DC flag comes from
        // matching against the name set, which also ignores case.
        var sources = LockoutService.SumSources(
            [Failure("ws1"), Failure("WS1"), Failure(null, "192.0.2.9"), Failure("DC1"), Failure(null)],
            new HashSet<string>(["dc1.sat.test", "dc1"], StringComparer.OrdinalIgnoreCase));

        // ws1 leads with two, keeping its first spelling; the three single counts are expected
        // sorted by name, so changing the tie-break breaks this test.
        Assert.Equal([("ws1", 2, false), ("(unknown)", 1, false), ("192.0.2.9", 1, false), ("DC1", 1, true)],
            sources.Select(s => (s.Computer, s.Count, s.IsDomainController)));
    }

    [Fact]
    public void Advice_follows_what_was_found()
    {
        // With no lockouts, sources or failures, the advice is one line saying nothing was found.
        Assert.StartsWith("No lockout or failed-logon events", Assert.Single(LockoutService.BuildAdvice(Account, [], [], [], 24)));

        // A password set a day ago, with failures stamped now, places the wrong-password failures
        // after the change, which produces the last advice line.
        var locked = Account with { LockedOut = true, PasswordLastSetUtc = DateTime.UtcNow.AddDays(-1) };
        // A Service-type failure and an IP-only failure trigger the logon-type line and the
        // IP-only line.
        var failures = new[] { Failure("ws1", type: 5), Failure(null, "192.0.2.9", type: 0) };
        var advice = LockoutService.BuildAdvice(locked, [new LockoutEvent(DateTime.UtcNow, "dc1", "ws1")],
            [new SourceSummary("ws1", 1, false), new SourceSummary("DC1", 1, true)], failures, 24);

        // Assert.Collection pins both the number and the order of the seven lines.
        Assert.Collection(advice,
            a => Assert.StartsWith("The account is locked out now", a),
            a => Assert.Contains("caller computer(s) ws1", a),
            a => Assert.StartsWith("Most failed logons come from ws1 (1)", a),
            a => Assert.StartsWith("A domain controller is among the sources", a),
            a => Assert.StartsWith("Failed logons of type Service", a),
            a => Assert.StartsWith("Some failures name only an IP address", a),
            a => Assert.StartsWith("Wrong passwords after the password change", a));
    }

    [Fact]
    public void Verdict_flags_auditing_off_a_log_too_small_and_an_unreadable_log()
    {
        // A baseline health record: enabled, circular, oldest event six hours back; the tests
        // alter it with with-expressions.
        var health = new SecurityLogHealth("Circular", 20, 20, 1000, true, DateTime.UtcNow.AddHours(-6), 6);
        EventCount Count(int id, int n) => new(id, "", n, null);

        // A disabled log with both counts at zero yields both findings, the disabled one first.
        Assert.Equal(["The Security log is disabled: nothing is being recorded.",
                      "No lockout or failed-logon events at all in the window: auditing of these subcategories looks off."],
            LockoutService.BuildVerdict([Count(4740, 0), Count(4625, 0)], health with { Enabled = false, OldestUtc = null }, 24));
        // Zero lockouts but some failures, in a log holding 6 of the 24 hours, gives two findings
        // in this order.
        var verdict = LockoutService.BuildVerdict([Count(4740, 0), Count(4625, 5)], health, 24);
        Assert.StartsWith("No 4740 events", verdict[0]);
        Assert.StartsWith("The Security log holds only 6 hours of events, less than the 24-hour window", verdict[1]);
        // A 4-hour window fits within the 6 hours held, and one count that failed with an error
        // text does not stop the sufficient verdict.
        Assert.StartsWith("Auditing and the Security log look sufficient", Assert.Single(
            LockoutService.BuildVerdict([Count(4740, 1), Count(4625, 5), new EventCount(4771, "", 0, "denied")], health, 4)));
        // When the only count failed and the health is Unknown, the single finding is that the log
        // could not be read.
        Assert.Equal("The Security log could not be read: its state can't be judged.", Assert.Single(LockoutService.BuildVerdict(
            [new EventCount(4740, "", 0, "denied")], new SecurityLogHealth("Unknown", 0, 0, 0, null, null, 0), 24)));
    }

    /// <summary>
    /// Values are negative counts of 100-nanosecond ticks: 18,000,000,000 / 10,000,000 = 1,800
    /// seconds = 30 minutes; units that are zero are left out, and zero or long.MinValue give the
    /// caller's fallback word.
    /// </summary>
    [Theory]
    [InlineData(-18_000_000_000L, "30 minutes")]
    [InlineData(-36_288_000_000_000L, "42 days")]
    [InlineData(-1_296_000_000_000L, "1 day 12 hours")]
    [InlineData(-864_000_000_000L - 3_000_000_000L - 10_000_000L, "1 day 5 minutes 1 second")]
    [InlineData(long.MinValue, "never")]
    [InlineData(0L, "never")]
    public void Policy_intervals_turn_into_words(long value, string expected) =>
        Assert.Equal(expected, LockoutService.FormatInterval(value, "never"));
}

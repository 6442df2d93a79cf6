/*
 * Runs the AD reporter against a test directory that is started before the tests. The expected
 * account, group and computer names are that directory's fixed contents. One host serves the
 * class: the page is fetched over HTTP, and the report methods are called on an AdReports resolved
 * from a fresh scope. Two tests build their own targets instead, a host whose machine is forced
 * into a workgroup and an AdReports aimed where no directory answers.
 */
using System.DirectoryServices.Protocols;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Machine;
using SysAdminTools.Modules.AdReporter.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.AdReporter.Tests;

/// <summary>
/// The AD reporter as the host joins it, against the Samba AD stand-in (stubs/samba/samba.sh start, then
/// its run/env.sh exported before the tests start: USERDNSDOMAIN=localhost and KRB5_CONFIG).
/// </summary>
public sealed class AdReporterTests : IClassFixture<AdReporterTests.Host>
{
    /// <summary>One host for the tests, its domain taken from the environment.</summary>
    public sealed class Host : IDisposable
    {
        public HostFactory Factory { get; } = new();

        /// <summary>
        /// Each read creates a new scope and resolves a new AdReports from it.
        /// </summary>
        public AdReports Reports => Factory.Services.CreateScope().ServiceProvider.GetRequiredService<AdReports>();

        public void Dispose() => Factory.Dispose();
    }

    private readonly Host _host;

    public AdReporterTests(Host host) => _host = host;

    /// <summary>
    /// Takes one column of a report table as strings. Column 0 holds the account, group or computer
    /// name in the reports below.
    /// </summary>
    private static IReadOnlyList<string> Column(AdTable table, int index) => table.Rows.Select(r => r[index]).ToList();

    [Fact]
    public async Task Page_on_a_machine_outside_a_domain_shows_the_card_and_queries_nothing()
    {
        // This is a separate host from a new factory. ConfigureTestServices adds the workgroup
        // MachineEnvironment after the app's own registrations, so it is the one that gets
        // resolved.
        using var factory = new HostFactory().WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton(new MachineEnvironment(MachineRole.WorkgroupWorkstation, null))));

        var html = await factory.CreateClient().GetStringAsync("/tools/ad-reporter");

        // Outside a domain the page shows the notice card and no Refresh control.
        Assert.Contains("isn't joined to an Active Directory domain", html);
        Assert.DoesNotContain("Refresh", html);
    }

    [Fact]
    public async Task Page_opens_on_the_privileged_members_with_nested_membership_resolved()
    {
        var html = await _host.Factory.CreateClient().GetStringAsync("/tools/ad-reporter");

        Assert.Contains("Domain Admins", html);
        Assert.Contains("nested.admin", html);
        Assert.Contains("badge-ok\">Enabled", html);
        Assert.Contains("badge-warn\">Disabled", html);
        // The summary carries the domain taken from USERDNSDOMAIN, a member count and the
        // directory's base DN.
        Assert.Matches(@"localhost · \d+ members · DC=sat,DC=test", html);
        Assert.Contains("Export CSV", html);
        Assert.DoesNotContain("form-error", html);
    }

    [Fact]
    public void Inactive_users_judge_a_never_signed_in_user_by_creation_and_keep_the_cut_off()
    {
        var reports = _host.Reports;

        // The 90- and 150-day cut-offs bracket the two idle accounts. Both are past 90 days, only
        // stale.user is past 150, and none is past ten years.
        var ninety = reports.GetInactiveUsers(90).Users;
        var hundredFifty = reports.GetInactiveUsers(150).Users;

        Assert.Equal(["stale.user", "never.signed"], ninety.Select(u => u.SamAccountName));
        // A user who never signed in has no last logon, so its idle days are counted from account
        // creation, about 120 in this directory.
        Assert.Null(ninety[1].LastLogonUtc);
        Assert.InRange(ninety[1].DaysInactive, 119, 120);
        Assert.Equal(["stale.user"], hundredFifty.Select(u => u.SamAccountName));
        Assert.Empty(reports.GetInactiveUsers(3650).Users);
    }

    [Fact]
    public void Table_reports_show_their_accounts_and_a_directory_error_surfaces()
    {
        var reports = _host.Reports;

        Assert.Contains("locked.user", Column(reports.GetLockedAccounts(), 0));
        Assert.Contains("svc.backup", Column(reports.GetPasswordNeverExpires(), 0));
        Assert.Contains("former.employee", Column(reports.GetDisabledAccounts(), 0));
        Assert.Contains("Empty Project Team", Column(reports.GetEmptyGroups(), 0));
        Assert.DoesNotContain("Tier0 Operators", Column(reports.GetEmptyGroups(), 0));
        Assert.Empty(reports.GetStaleComputers(3650).Rows);

        // This domain value reaches no directory, so the query throws an LdapException instead of
        // returning an empty table.
        var unreachable = new AdReports(new MachineEnvironment(MachineRole.DomainWorkstation, "127.0.0.2"),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<AdReports>.Instance);
        Assert.ThrowsAny<LdapException>(() => unreachable.GetDisabledAccounts());
    }

    [Fact]
    public void Password_report_lists_the_expired_first_and_leaves_out_never_expiring_passwords()
    {
        var table = _host.Reports.GetPasswordExpiringSoon(14);

        Assert.Equal(["expired.pass", "expiring.pass"], Column(table, 0));
        // An expired password is shown as text with its age instead of a day count, and it is
        // listed ahead of the ones still to expire.
        Assert.Equal("expired (8d ago)", table.Rows[0][2]);
        Assert.InRange(int.Parse(table.Rows[1][2]), 6, 7);
        // With a zero-day window, the account that is only about to expire drops out.
        Assert.Empty(_host.Reports.GetPasswordExpiringSoon(0).Rows.Where(r => r[0] == "expiring.pass"));
    }

    [Fact]
    public void Stale_computers_come_longest_idle_first_with_their_os()
    {
        var table = _host.Reports.GetStaleComputers(90);

        // Computers come longest idle first, and the second column carries each computer's
        // operating system.
        Assert.Equal(["OLDPC02", "OLDPC01"], Column(table, 0));
        Assert.Equal(["Windows 7 Professional", "Windows 10 Pro"], Column(table, 1));
    }

    [Fact]
    public void Privileged_group_whose_dn_needs_filter_escaping_is_resolved()
    {
        var members = _host.Reports.GetPrivilegedGroupMembers().Members;

        // Schema Admins is the group whose DN needs escaping inside an LDAP filter. Finding
        // exactly Administrator under it shows the escaped query matched.
        var schemaAdmin = Assert.Single(members, m => m.GroupName == "Schema Admins");
        Assert.Equal("Administrator", schemaAdmin.SamAccountName);
        // nested.admin must also appear under Administrators, so membership is followed through
        // nested groups here too.
        Assert.Contains(members, m => m.GroupName == "Administrators" && m.SamAccountName == "nested.admin");
    }
}

/*
 * Checks rules the host relies on without starting it. These are module discovery and its grouping
 * for navigation, the machine role read from environment variables, and the UNC and long-path
 * helpers. Each test calls the static helpers or the registry directly with fixed inputs and
 * compares what comes back.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysAdminTools.Core.Common;
using SysAdminTools.Core.Machine;
using SysAdminTools.Core.Modules;
using SysAdminTools.Host.Startup;

namespace SysAdminTools.Host.Tests;

/// <summary>The rules the host's jobs rest on.</summary>
public sealed class HostRuleTests
{
    [Fact]
    public void NavByCategory_filters_by_mode_and_orders_by_order_then_label()
    {
        // Discovery runs against an empty service collection and an empty configuration. The
        // expected groups and labels below depend on the modules it finds by default.
        var registry = ModuleDiscovery.DiscoverAndRegister(
            new ServiceCollection(), new ConfigurationBuilder().Build(), NullLogger.Instance);

        var client = registry.NavByCategory(ModuleMode.Client).ToList();
        var domain = registry.NavByCategory(ModuleMode.Domain).ToList();

        // Groups come in the order of their first entry; entries by Order, then label.
        Assert.Equal(
            [ModuleCategory.Storage, ModuleCategory.Network, ModuleCategory.Diagnostics, ModuleCategory.Security],
            client.Select(g => g.Key));
        Assert.Contains(ModuleCategory.DirectoryServices, domain.Select(g => g.Key));
        // Each group must already equal its own stable sort by Order and then by case-insensitive
        // label, so any entry out of place fails here.
        Assert.All(client.Concat(domain), group =>
            Assert.Equal(group.OrderBy(e => e.Order).ThenBy(e => e.Label, StringComparer.OrdinalIgnoreCase), group));
        // In the first Client group, Storage, the local storage scan must come before the network
        // one.
        Assert.Equal(["Storage scan", "Network storage scan"], client[0].Select(e => e.Label));
    }

    /// <summary>
    /// A DNS domain makes a domain workstation that reports that domain. A USERDOMAIN alone makes a
    /// workgroup workstation that reports nothing. Neither variable gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("corp.example", "CORP", MachineRole.DomainWorkstation, "corp.example")]
    [InlineData(null, "PC-01", MachineRole.WorkgroupWorkstation, null)]
    [InlineData(null, null, MachineRole.Unknown, null)]
    public void Machine_role_falls_back_to_the_environment_variables(
        string? userDnsDomain, string? userDomain, MachineRole role, string? domainOrWorkgroup)
    {
        var variables = new Dictionary<string, string?> { ["USERDNSDOMAIN"] = userDnsDomain, ["USERDOMAIN"] = userDomain };

        // The detector is given a lookup delegate instead of the real process environment, so each
        // row controls both variables. A null value reads back as null.
        var environment = MachineEnvironmentDetector.Detect(name => variables.GetValueOrDefault(name));

        Assert.Equal(role, environment.Role);
        Assert.Equal(domainOrWorkgroup, environment.DomainOrWorkgroup);
    }

    /// <summary>
    /// A path with the \\?\ prefix does not count as UNC. A bare server with no share yields the
    /// server but no share root.
    /// </summary>
    [Theory]
    [InlineData(@"\\srv\share\dir", true, "srv", @"\\srv\share")]
    [InlineData(@"\\srv", true, "srv", null)]
    [InlineData(@"\\?\C:\data", false, null, null)]
    [InlineData(@"C:\data", false, null, null)]
    public void PathUtils_reads_unc_server_and_share(string path, bool isUnc, string? server, string? shareRoot)
    {
        Assert.Equal(isUnc, PathUtils.IsUnc(path));
        Assert.Equal(server, PathUtils.ExtractUncServer(path));
        Assert.Equal(shareRoot, PathUtils.ExtractUncShareRoot(path));
    }

    /// <summary>
    /// The prefix is added only once. UNC paths take the \\?\UNC\ form, prefixed paths are returned
    /// unchanged, a rooted forward-slash path gets \\?\ in front, and a relative path is left
    /// alone.
    /// </summary>
    [Theory]
    [InlineData(@"\\srv\share\dir", @"\\?\UNC\srv\share\dir")]
    [InlineData(@"\\?\UNC\srv\share", @"\\?\UNC\srv\share")]
    [InlineData("/var/data", @"\\?\/var/data")]
    [InlineData(@"relative\dir", @"relative\dir")]
    public void PathUtils_adds_the_long_path_prefix_once(string path, string expected)
    {
        Assert.Equal(expected, PathUtils.EnsureLongPathPrefix(path));
    }
}

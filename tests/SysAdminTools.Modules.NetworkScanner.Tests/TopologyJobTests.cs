/*
 * Runs TopologyDiscovery and the topology page through the test host against SNMP devices at fixed
 * loopback addresses. It checks device kinds, links, end hosts, attached networks, unreachable
 * addresses and hosts that answer only ping. One HostFactory, configured with a vendor lookup
 * file, is built per test instance and disposed with it. Progress is observed through a sink that
 * runs on the reporting thread, so collecting log lines needs a lock. Cancelling from inside that
 * sink shows that discovery stops mid-run.
 */
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Modules.NetworkScanner.Services.Snmp;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.NetworkScanner.Tests;

/// <summary>
/// The topology jobs through the host, against the stand-in devices of stubs/snmp/devices.sh:
/// sw-core 127.0.0.11, sw-access 127.0.0.12, rtr-edge 127.0.0.13; 127.0.0.14 answers ping only.
/// </summary>
public sealed class TopologyJobTests : IDisposable
{
    /// <summary>
    /// Of this /29's eight addresses, .9 to .14 are probed: three answer SNMP and three end up
    /// unreachable.
    /// </summary>
    private const string Targets = "127.0.0.8/29";

    /// <summary>
    /// Points vendor lookup at the system OUI file, so MACs resolve to the vendor names the
    /// expected results use.
    /// </summary>
    private readonly HostFactory _factory = new(new Dictionary<string, string?>
    {
        ["NetworkScanner:OuiFile"] = "/usr/share/ieee-data/oui.txt",
    });

    public void Dispose() => _factory.Dispose();

    /// <summary>A progress sink that runs its action on the reporting thread.</summary>
    private sealed class Sink(Action<TopologyProgress> onReport) : IProgress<TopologyProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, this calls the action directly with no synchronisation
        /// context, so reports arrive immediately on whichever thread sends them.
        /// </summary>
        public void Report(TopologyProgress value) => onReport(value);
    }

    [Fact]
    public async Task Discover_maps_the_devices_links_end_hosts_and_the_hosts_without_snmp()
    {
        var discovery = _factory.Services.GetRequiredService<TopologyDiscovery>();
        var log = new List<string>();
        var result = await discovery.DiscoverAsync(Targets, "public",
            new Sink(p => { lock (log) if (p.LogLine is { } line) log.Add(line); }));

        Assert.Equal(6, result.TargetsProbed);
        Assert.Equal(["127.0.0.11", "127.0.0.12", "127.0.0.13"], result.Devices.Select(d => d.Ip));
        Assert.Equal([TopoKind.Switch, TopoKind.Switch, TopoKind.Router], result.Devices.Select(d => d.Kind));
        Assert.Equal("Branch router", result.Nodes.Single(n => n.Id == "rtr-edge").Model);
        Assert.Contains(log, l => l.StartsWith("SNMP answered: 127.0.0.12", StringComparison.Ordinal));

        // The switches name each other over LLDP (one link); the router speaks only CDP.
        Assert.Equal(2, result.Links.Count);
        Assert.Contains(new TopoLink("sw-access", "Gi0/48", "sw-core", "Gi1/0/24", "LLDP"), result.Links);
        Assert.Contains(new TopoLink("rtr-edge", "Gi0/1", "sw-core", "Gi1/0/1", "CDP"), result.Links);

        // Two hosts on the access port, none of the five MACs on the uplink; addresses from the router's ARP.
        Assert.Equal(
            [new EndHost("98:E7:43:10:00:21", "Dell Inc.", "sw-access", "Gi0/3", "127.0.0.21"),
             new EndHost("AC:ED:5C:10:00:22", "Intel Corporate", "sw-access", "Gi0/3", "127.0.0.22")],
            result.EndHosts.OrderBy(h => h.Mac));

        // The router's network is reported as attached to rtr-edge.
        Assert.Contains(new AttachedNetwork("127.0.5.0/24", "rtr-edge"), result.AttachedNetworks);
        Assert.Equal(["127.0.0.9", "127.0.0.10", "127.0.0.14"], result.Unreachable);

        var silent = result.NeedsSnmp.Single(c => c.Ip == "127.0.0.14");
        Assert.Equal("38:94:ED:10:00:14", silent.Mac);
        Assert.Equal("NETGEAR", silent.Vendor);
        // The hint label is chosen from the vendor and the hostname.
        Assert.Equal("NETGEAR switch", SnmpEnablementHints.For(silent.Vendor!, silent.Hostname).Label);
    }

    [Fact]
    public async Task Discover_refuses_too_many_addresses_and_stops_on_cancel()
    {
        var discovery = _factory.Services.GetRequiredService<TopologyDiscovery>();

        // A mistyped /8 is refused at once, without listing its 16 million addresses.
        var tooMany = await Assert.ThrowsAsync<ArgumentException>(() => discovery.DiscoverAsync("127.1.0.0/18 10.0.0.0/8", "public"));
        Assert.StartsWith("The targets hold more than 8,192 addresses, the most this tool will scan in one run.", tooMany.Message);

        using var cts = new CancellationTokenSource();
        // The run is cancelled from inside the sink when the Reading phase is reported;
        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => discovery.DiscoverAsync(Targets, "public",
            new Sink(p => { if (p.Phase == "Reading") cts.Cancel(); }), cts.Token));
    }

    [Fact]
    public async Task Page_offers_this_machines_subnets_and_the_recent_targets()
    {
        // The repository is scoped, so a scope is opened to record a run with two devices before
        // the page is requested.
        using (var scope = _factory.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<TopologyTargetRepository>();
            await repository.RecordAsync("127.0.0.11;127.0.0.12", 2, 2);
        }

        using var client = _factory.CreateClient();
        var html = await client.GetStringAsync("/tools/network-scanner/topology");

        Assert.Contains("<h1>SNMP topology</h1>", html);
        // The page shows the stored list joined with comma-space and the device count as 2 found.
        Assert.Contains("127.0.0.11, 127.0.0.12", html);
        Assert.Contains("2 found", html);
        // Every subnet of the machine running the test must appear, so this assertion adapts to
        // the host.
        foreach (var subnet in Services.LocalSubnets.Enumerate())
            Assert.Contains(subnet.Cidr, html);
    }
}

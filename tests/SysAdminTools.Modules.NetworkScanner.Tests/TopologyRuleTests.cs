/*
 * Tests the pure rules TopologyDiscovery builds a topology from, feeding them rows shaped as SNMP
 * table index and value pairs. It covers target parsing, LLDP and CDP link building, link
 * deduplication, end-host placement from forwarding tables, address enrichment, device
 * classification and enablement hints. The last test runs TopologyTargetRepository through a fresh
 * host to check how target lists are normalised, merged and trimmed.
 */
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Modules.NetworkScanner.Services.Snmp;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.NetworkScanner.Tests;

/// <summary>The rules the topology is built by, on rows as the MIB tables give them.</summary>
public sealed class TopologyRuleTests
{
    [Fact]
    public void ParseTargets_expands_ranges_drops_duplicates_and_skips_junk()
    {
        var ips = TopologyDiscovery.ParseTargets("127.0.0.2, 127.0.0.0/30;junk 127.0.0.9/33\n127.0.0.1 127.0.0.5/32");

        Assert.Equal(["127.0.0.2", "127.0.0.1", "127.0.0.5"], ips.Select(ip => ip.ToString()));
    }

    [Fact]
    public void Lldp_links_take_the_local_port_from_the_index_and_skip_blank_names()
    {
        // The middle part of each remote index is the local port number; the row with a blank
        // system name yields no link.
        var links = TopologyDiscovery.BuildLldpLinks("sw1",
            [("0.24.1", "sw2"), ("0.7.2", "sw3"), ("0.8.1", " ")],
            [("0.24.1", "Gi0/48"), ("0.7.2", " 5 ")],
            [("24", "Gi1/0/24")]);

        // Port 24 has a name in the local table; port 7 has none, so it falls back to port 7, and
        // the remote port name is trimmed.
        Assert.Equal(
            [new TopoLink("sw1", "Gi1/0/24", "sw2", "Gi0/48", "LLDP"), new TopoLink("sw1", "port 7", "sw3", "5", "LLDP")],
            links);
    }

    [Fact]
    public void Cdp_links_name_the_local_port_by_ifDescr()
    {
        // A CDP index starts with the local ifIndex, which is looked up in the description rows.
        var links = TopologyDiscovery.BuildCdpLinks("rtr",
            [("10101.1", "sw1"), ("7.3", "sw2")],
            [("10101.1", "Gi1/0/1")],
            [("10101", "Gi0/1")]);

        // ifIndex 7 has no description, so it falls back to if 7, and a missing remote port
        // becomes an empty string.
        Assert.Equal(
            [new TopoLink("rtr", "Gi0/1", "sw1", "Gi1/0/1", "CDP"), new TopoLink("rtr", "if 7", "sw2", "", "CDP")],
            links);
    }

    [Fact]
    public void DedupLinks_keeps_one_link_per_cable_the_first_reported_and_drops_self_links()
    {
        // The b-a and a-b links are one cable: the first reported one is kept, written with its
        // ends in name order. The a-to-A link is dropped as a self link, so names compare without
        // regard to case.
        var links = TopologyDiscovery.DedupLinks([
            new TopoLink("b", "p2", "a", "p1", "LLDP"),
            new TopoLink("a", "x", "b", "y", "CDP"),
            new TopoLink("a", "p9", "A", "p9", "LLDP"),
        ]);

        Assert.Equal([new TopoLink("a", "p1", "b", "p2", "LLDP")], links);
    }

    [Fact]
    public void BuildEndHosts_places_up_to_the_threshold_and_none_from_an_uplink()
    {
        // Forwarding-table MAC indexes are six decimal octets; Mac(1) becomes 00:00:00:00:00:01.
        string Mac(int i) => $"0.0.0.0.0.{i}";
        // Four MACs sit on bridge port 3, five on port 48 and one on port 0.
        var fdb = Enumerable.Range(1, 4).Select(i => (Mac(i), "3"))
            .Concat(Enumerable.Range(10, 5).Select(i => (Mac(i), "48")))
            .Append((Mac(99), "0")).ToList();

        // Bridge port 3 maps to ifIndex 103, named Gi0/3; its four MACs reach but do not pass the
        // threshold of 4. Port 48 holds five and has no mapping, and port 0 has none either.
        var hosts = TopologyDiscovery.BuildEndHosts("sw", fdb, [("3", "103")], [("103", "Gi0/3")], 4, _ => "Vendor");

        Assert.Equal(4, hosts.Count);
        Assert.All(hosts, h => Assert.Equal(("sw", "Gi0/3", "Vendor"), (h.SwitchId, h.Port, h.Vendor!)));
        Assert.Equal("00:00:00:00:00:01", hosts[0].Mac);
    }

    [Fact]
    public void EnrichWithAddresses_takes_the_lowest_address_of_a_mac()
    {
        var hosts = TopologyDiscovery.EnrichWithAddresses(
            [new EndHost("AA:BB:CC:00:00:01", null, "sw", "p1"), new EndHost("AA:BB:CC:00:00:02", null, "sw", "p1")],
            new Dictionary<string, string>
            {
                ["127.0.0.10"] = "aa:bb:cc:00:00:01",
                ["127.0.0.9"] = "AA:BB:CC:00:00:01",
                ["127.0.0.100"] = "AA:BB:CC:00:00:01",
            });

        // A MAC absent from the table keeps a null address.
        Assert.Equal(["127.0.0.9", null], hosts.Select(h => h.Ip));
    }

    /// <summary>
    /// Rules apply in order and the first match wins: the object ID decides before the description,
    /// description words before the bridge flag, and a bridge with no other clue is a switch.
    /// </summary>
    [Theory]
    [InlineData("Managed switch", "1.3.6.1.4.1.2604.5", false, TopoKind.Firewall)]
    [InlineData("Wireless router", null, false, TopoKind.AccessPoint)]
    [InlineData("Synology DiskStation behind a switch", null, false, TopoKind.Server)]
    [InlineData("Edge router with a switch module", null, false, TopoKind.Router)]
    [InlineData("Unbranded box", ".1.3.6.1.4.1.8072.3.2.10", true, TopoKind.Server)]
    [InlineData("Unbranded box", null, true, TopoKind.Switch)]
    [InlineData("Unbranded box", null, false, TopoKind.Unknown)]
    public void Classifier_applies_its_rules_in_order(string sysDescr, string? sysObjectId, bool isBridge, TopoKind expected)
        => Assert.Equal(expected, SnmpDeviceClassifier.Classify(sysDescr, null, isBridge, sysObjectId));

    /// <summary>
    /// A vendor rule can beat the hostname, a hostname picks the label within a vendor, an
    /// unmatched vendor falls back to its name in parentheses, and a blank vendor falls back to
    /// Unidentified.
    /// </summary>
    [Theory]
    [InlineData("Cisco Systems, Inc", "srv01", "Cisco switch / router")]
    [InlineData("Dell Inc.", "core-switch", "Managed switch")]
    [InlineData("Dell Inc.", "desktop-7", "Workstation")]
    [InlineData("Acme", "fileserver", "Server")]
    [InlineData("Acme", null, "Unrecognised (Acme)")]
    [InlineData(" ", null, "Unidentified")]
    public void Enablement_hints_take_the_first_matching_rule(string vendor, string? hostname, string label)
        => Assert.Equal(label, SnmpEnablementHints.For(vendor, hostname).Label);

    [Fact]
    public async Task Repository_normalises_target_lists_and_keeps_the_eight_newest()
    {
        using var factory = new HostFactory();
        using var scope = factory.Services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<TopologyTargetRepository>();

        await repository.RecordAsync("127.0.0.1;127.0.0.2", 1, 2);
        // Whitespace, commas, semicolons and newlines all normalise to the same comma-space list,
        // so this merges with the row above: the use count rises to 2 and the device count takes
        // the latest value.
        await repository.RecordAsync(" 127.0.0.1,\n  127.0.0.2 ", 2, 2);
        var merged = Assert.Single(await repository.ListAsync());
        Assert.Equal(("127.0.0.1, 127.0.0.2", 2, 2), (merged.Targets, merged.UseCount, merged.LastDeviceCount));
        // Eight more distinct lists push the first one out, since only the eight newest are kept.
        for (int i = 3; i <= 10; i++)
            await repository.RecordAsync($"127.0.0.{i}", 0, 1);
        // A list with no addresses is ignored rather than stored.
        await repository.RecordAsync(" ;, ", 0, 0);

        var recent = await repository.ListAsync();
        // Listed newest first.
        Assert.Equal(Enumerable.Range(3, 8).Reverse().Select(i => $"127.0.0.{i}"), recent.Select(r => r.Targets));

        // Recording the evicted list again starts a new row with use count 1, placed first as the
        // newest.
        await repository.RecordAsync("127.0.0.1 127.0.0.2", 3, 2);
        var top = (await repository.ListAsync())[0];
        Assert.Equal(("127.0.0.1, 127.0.0.2", 1, 3), (top.Targets, top.UseCount, top.LastDeviceCount));
    }
}

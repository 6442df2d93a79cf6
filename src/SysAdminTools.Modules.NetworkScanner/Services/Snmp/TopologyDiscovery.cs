using System.Collections.Concurrent;
using System.Net;
using SysAdminTools.Platform.Windows.Network;
using Microsoft.Extensions.Logging;

namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Reads the managed network over SNMP (v2c, read-only): identifies bridges/switches/APs/routers,
/// draws links from LLDP, falls back to CDP when a switch doesn't speak LLDP, and learns which
/// switch each end device is plugged into from the switch's bridge table.
///
/// What it can and can't see, stated plainly because it decides what the output is good for:
/// <b>managed switches and access points</b> (they run an SNMP agent, and almost always LLDP or
/// CDP), <b>routers and firewalls</b>, and <b>end devices that happen to run a management IP</b>.
/// It <b>cannot</b> see a dumb switch, a laptop, or a phone — they don't speak SNMP, so a cable to
/// one is inferred rather than drawn. The community string is sent unencrypted, so any passive
/// capture reads it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TopologyDiscovery
{
    private readonly ILogger<TopologyDiscovery> _log;
    private readonly OuiLookup _ouis;

    public TopologyDiscovery(ILogger<TopologyDiscovery> log, OuiLookup ouis)
    {
        _log = log;
        _ouis = ouis;
    }

    /// <summary>Runs discovery off the UI thread. <paramref name="targets"/> is one or more slices.</summary>
    public async Task<TopologyResult> DiscoverAsync(
        string targets, string community,
        IProgress<TopologyProgress>? progress = null, CancellationToken ct = default)
    {
        var result = await Task.Run(() => Discover(targets, community, progress, ct), ct).ConfigureAwait(false);

        // The other half: everything that answered is in the result above, and whatever did not is
        // in <see cref="TopologyResult.Unreachable"/>, but that list is "no SNMP", not "dead" — an end
        // user's laptop is exactly the kind of host that never answers SNMP.
        // Ping those for real, which gives something online to draw. It does not move any host onto
        // the switch map: the switch's forwarding table is the evidence of where a host really sits,
        // and that has already been used above.
        var live = await FindLiveHostsWithoutSnmpAsync(result.Unreachable, result.GatewayArp, progress, ct)
            .ConfigureAwait(false);

        _log.LogInformation("{Count} live host(s) without SNMP out of {Silent} that did not answer",
            live.Count, result.Unreachable.Count);

        // The unreachable list stays as it was; NeedsSnmp holds only the subset that answered a
        // ping.
        return result with { NeedsSnmp = live };
    }

    /// <summary>
    /// Pings the addresses that did not answer SNMP, and resolves the MAC of the ones that do.
    /// Two answers, deliberately independent: PING (ICMP echo) proves something is there; ARP — the
    /// machine's own table, as Windows reports it, or the gateway's as carried in <paramref name="gatewayArp"/> —
    /// gives the MAC, which is what the switch's forwarding table is keyed on.
    /// </summary>
    private async Task<IReadOnlyList<SnmpCandidate>> FindLiveHostsWithoutSnmpAsync(
        IReadOnlyList<string> silent, IReadOnlyDictionary<string, string> gatewayArp,
        IProgress<TopologyProgress>? progress, CancellationToken ct)
    {
        if (silent.Count == 0) return Array.Empty<SnmpCandidate>();

        var found = new ConcurrentBag<SnmpCandidate>();
        int done = 0;
        progress?.Report(new TopologyProgress("Finding devices without SNMP", 0, silent.Count, 0,
            null, $"Pinging {silent.Count} address(es) that did not answer SNMP…"));

        await Parallel.ForEachAsync(silent,
            new ParallelOptions { MaxDegreeOfParallelism = PingParallelism, CancellationToken = ct },
            async (address, token) =>
            {
                string? logLine = null;
                if (IPAddress.TryParse(address, out var ip) &&
                    await Probes.PingAsync(ip, PingTimeoutMs, token).ConfigureAwait(false) is { } rtt)
                {
                    var rdns = await Probes.ReverseDnsAsync(ip, token).ConfigureAwait(false);

                    // The machine's own ARP/neighbour table first: it is filled after a ping.
                    // If Windows does not have it, the gateway's table does — and for anything
                    // behind the gateway that is the only place the MAC exists.
                    var mac = MacResolver.TryResolve(ip)
                           ?? (gatewayArp.TryGetValue(address, out var fromGateway) ? fromGateway : null);
                    var vendor = _ouis.Find(mac);

                    found.Add(new SnmpCandidate(address, rdns, mac, vendor, rtt));
                    logLine = "Alive without SNMP: " + address +
                        (rdns is { Length: > 0 } ? " (" + rdns + ")" : "") +
                        (vendor is { Length: > 0 } ? " — " + vendor : "");
                }

                // Progress is counted for every address, including ones that fail to parse or do
                // not answer, so the counter reaches silent.Count.
                var n = Interlocked.Increment(ref done);
                progress?.Report(new TopologyProgress("Finding devices without SNMP", n, silent.Count, found.Count,
                    address, logLine));
            }).ConfigureAwait(false);

        // Results arrive in completion order from the parallel pings, so they are sorted back into
        // address order.
        return found.OrderBy(c => c.Ip, AddressOrder).ToList();
    }

    /// <summary>
    /// End hosts come from a switch's bridge table, which knows their MACs but not their addresses.
    /// The gateway's ARP table maps addresses to MACs; this puts the matching address on each host.
    /// </summary>
    public static List<EndHost> EnrichWithAddresses(
        IReadOnlyList<EndHost> hosts, IReadOnlyDictionary<string, string> ipToMac)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        ArgumentNullException.ThrowIfNull(ipToMac);
        // An empty table on either side returns a copy of the hosts as they are, so callers always
        // get a new list.
        if (hosts.Count == 0 || ipToMac.Count == 0) return hosts.ToList();

        // Keep the lowest address for each MAC. If two addresses answer with one MAC, the winner
        // should not be decided by hash order from one run to the next.
        var macToIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ip, mac) in ipToMac)
        {
            // When two addresses share a MAC, the lowest by address order wins, so the result does
            // not depend on dictionary enumeration order.
            if (!macToIp.TryGetValue(mac, out var already) || AddressOrder.Compare(ip, already) < 0)
                macToIp[mac] = ip;
        }

        // Host MACs are matched case-insensitively through macToIp's comparer; a host with no
        // match keeps its original record unchanged.
        return hosts.Select(h => macToIp.TryGetValue(h.Mac, out var ip) ? h with { Ip = ip } : h).ToList();
    }

    /// <summary>
    /// Probes every target for SNMP, reads each device that answered, and builds the devices, links
    /// and end hosts from what they report. Blocking; <see cref="DiscoverAsync"/> runs it off the UI thread.
    /// </summary>
    public TopologyResult Discover(
        string targets, string community,
        IProgress<TopologyProgress>? progress = null, CancellationToken ct = default)
    {
        var ips = ParseTargets(targets, MaxTargets);
        // The limit applies after expansion and deduplication, so overlapping ranges count once.
        // Expansion stops one past the limit, so a wide range is never listed whole.
        if (ips.Count > MaxTargets)
            throw new ArgumentException(
                $"The targets hold more than {MaxTargets:N0} addresses, the most this tool will scan in one run. " +
                "Narrow the ranges, or run them separately.", nameof(targets));

        var client = new SnmpClient(community, 2000);
        var devices = new List<SnmpDevice>();
        var links = new List<TopoLink>();
        var hosts = new List<EndHost>();
        var gatewayArp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var reachable = new ConcurrentDictionary<string, byte>();
        int probed = 0;

        progress?.Report(new TopologyProgress("Probing", 0, ips.Count, 0, null,
            $"Probing {ips.Count} address(es) for SNMP…"));

        Parallel.ForEach(ips,
            new ParallelOptions { MaxDegreeOfParallelism = ProbeParallelism, CancellationToken = ct },
            ip =>
            {
                var answered = client.IsReachable(new IPEndPoint(ip, 161));
                if (answered) reachable[ip.ToString()] = 0;

                var n = Interlocked.Increment(ref probed);
                progress?.Report(new TopologyProgress("Probing", n, ips.Count, reachable.Count,
                    ip.ToString(), answered ? $"SNMP answered: {ip}" : null));
            });

        // Both lists are rebuilt from ips, not from the concurrent dictionary, so they keep the
        // target order even though probing ran in parallel.
        var responsive = ips.Where(ip => reachable.ContainsKey(ip.ToString())).ToList();
        var unreachable = ips.Where(ip => !reachable.ContainsKey(ip.ToString())).Select(ip => ip.ToString()).ToList();

        int read = 0;
        foreach (var ip in responsive)
        {
            // Cancellation is checked between devices; a device already being read finishes its
            // walks first.
            ct.ThrowIfCancellationRequested();
            var endpoint = new IPEndPoint(ip, 161);
            progress?.Report(new TopologyProgress("Reading", read, responsive.Count, responsive.Count,
                ip.ToString(), $"Reading {ip}…"));

            var sysDescr = client.Get(endpoint, "1.3.6.1.2.1.1.1.0");
            // A device that answered the probe but returns no sysDescr is counted as read but
            // produces no device, links or hosts. It is also absent from the unreachable list, so
            // it is not pinged later.
            if (sysDescr is null)
            {
                read++;
                continue;
            }

            var sysName = client.Get(endpoint, "1.3.6.1.2.1.1.5.0") ?? "";
            // sysName is the node id that links and nodes key on; a device without one falls back
            // to its address, so its LLDP/CDP links will not join up with a neighbour that names
            // it by sysName.
            var nodeId = string.IsNullOrWhiteSpace(sysName) ? ip.ToString() : sysName;
            var sysObjectId = client.Get(endpoint, "1.3.6.1.2.1.1.2.0") ?? "";
            var location = client.Get(endpoint, "1.3.6.1.2.1.1.6.0");
            var ifCount = int.TryParse(client.Get(endpoint, "1.3.6.1.2.1.2.1.0"), out var parsedIfCount) ? parsedIfCount : 0;
            // Whether the device answers the bridge MIB's base-address object is what marks it as
            // a bridge; any reply counts, whatever its value.
            var isBridge = client.Get(endpoint, "1.3.6.1.2.1.17.1.2.0") is not null;
            var kind = SnmpDeviceClassifier.Classify(sysDescr, sysName, isBridge, sysObjectId);

            var lldpLocPorts = client.WalkColumn(endpoint, "1.0.8802.1.1.2.1.3.7.1.3");
            var lldpRemNames = client.WalkColumn(endpoint, "1.0.8802.1.1.2.1.4.1.1.9");
            var lldpLinks = BuildLldpLinks(nodeId, lldpRemNames,
                client.WalkColumn(endpoint, "1.0.8802.1.1.2.1.4.1.1.7"), lldpLocPorts);

            var source = "";
            // CDP is walked only when LLDP yields no links, so a device speaking both is drawn
            // from LLDP alone.
            if (lldpLinks.Count > 0)
            {
                links.AddRange(lldpLinks);
                source = "LLDP";
            }
            else
            {
                var cdpLinks = BuildCdpLinks(nodeId,
                    client.WalkColumn(endpoint, "1.3.6.1.4.1.9.9.23.1.2.1.1.6"),
                    client.WalkColumn(endpoint, "1.3.6.1.4.1.9.9.23.1.2.1.1.7"),
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.2.2.1.2"));
                links.AddRange(cdpLinks);
                if (cdpLinks.Count > 0) source = "CDP";
            }

            // Without LLDP, this counts links already collected from this node id, which includes
            // CDP links from this device and any earlier device that reported the same id.
            var neighbours = lldpLinks.Count > 0 ? lldpLinks.Count : links.Count(l => l.FromId == nodeId);

            var endHostsPlaced = 0;
            if (isBridge || kind is TopoKind.Switch or TopoKind.AccessPoint)
            {
                var placed = BuildEndHosts(nodeId,
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.17.4.3.1.2"),
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.17.1.4.1.2"),
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.2.2.1.2"),
                    UplinkMacThreshold, _ouis.Find);
                hosts.AddRange(placed);
                endHostsPlaced = placed.Count;
            }

            if (kind is TopoKind.Router or TopoKind.Firewall or TopoKind.Switch)
            {
                foreach (var entry in GatewayTables.ParseArp(client.WalkHexColumn(endpoint, "1.3.6.1.2.1.4.22.1.2")))
                    gatewayArp.TryAdd(entry.Ip, entry.Mac);

                foreach (var network in GatewayTables.ParseAttachedNetworks(
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.4.20.1.1"),
                    client.WalkColumn(endpoint, "1.3.6.1.2.1.4.20.1.3")))
                    attached.TryAdd(network.Cidr, nodeId);
            }

            devices.Add(new SnmpDevice(ip.ToString(), nodeId, sysDescr, sysObjectId,
                string.IsNullOrWhiteSpace(location) ? null : location, ifCount, kind)
            {
                PublishesLldp = lldpLocPorts.Count > 0 || lldpRemNames.Count > 0,
                Neighbours = neighbours,
                IsBridge = isBridge,
                EndHostsPlaced = endHostsPlaced,
                NeighbourSource = source
            });

            read++;
            progress?.Report(new TopologyProgress("Reading", read, responsive.Count, responsive.Count,
                ip.ToString(),
                $"{nodeId} — {kind}{(ifCount > 0 ? $", {ifCount} interface(s)" : "")}, {(neighbours > 0 ? $"{neighbours} neighbour(s)" : "no neighbours")}"));
        }

        var uniqueLinks = DedupLinks(links);
        var nodes = BuildNodes(devices, uniqueLinks);

        _log.LogInformation(
            "SNMP topology: {Devices} device(s), {Links} link(s), {Hosts} end host(s), {Nodes} node(s) from {Probed} target(s)",
            devices.Count, uniqueLinks.Count, hosts.Count, nodes.Count, ips.Count);

        // Addresses are added after the log line, so the counts logged above do not depend on the
        // ARP lookup.
        hosts = EnrichWithAddresses(hosts, gatewayArp);

        if (gatewayArp.Count > 0 || attached.Count > 0)
            _log.LogInformation("Gateway tables: {Arp} ARP entries, {Nets} attached network(s)",
                gatewayArp.Count, attached.Count);

        return new TopologyResult(ips.Count, devices, nodes, uniqueLinks, hosts, unreachable)
        {
            GatewayArp = gatewayArp,
            AttachedNetworks = attached
                .Select(kv => new AttachedNetwork(kv.Key, kv.Value))
                .OrderBy(x => x.Cidr, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Turns the LLDP remote table into links. The remote rows are indexed by
    /// timeMark.localPortNum.index; the local port number names the port on this device.
    /// </summary>
    public static List<TopoLink> BuildLldpLinks(
        string localId,
        IReadOnlyList<(string, string)> remSysName,
        IReadOnlyList<(string, string)> remPortId,
        IReadOnlyList<(string, string)> locPortId)
    {
        var localPorts = ToDict(locPortId);
        // LLDP rows are keyed by the full timeMark.localPortNum.index, so the remote port is
        // looked up by the whole index while the local port uses only the second-to-last part.
        var remotePorts = ToDict(remPortId);
        var links = new List<TopoLink>();

        foreach (var (index, remoteName) in remSysName)
        {
            if (string.IsNullOrWhiteSpace(remoteName)) continue;

            var parts = index.Split('.');
            if (parts.Length < 2) continue;

            // For an index "0.12.3" this takes "12", the local port number, which keys the local
            // port table.
            var localPortNum = parts[parts.Length - 2];
            var localPort = localPorts.TryGetValue(localPortNum, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : "port " + localPortNum;
            var remotePort = remotePorts.TryGetValue(index, out var port) ? port : "";

            links.Add(new TopoLink(localId, localPort, remoteName.Trim(), remotePort.Trim(), "LLDP"));
        }

        return links;
    }

    /// <summary>
    /// Turns the CDP cache into links. The cache rows are indexed by ifIndex.deviceIndex; the
    /// ifIndex names the port on this device through ifDescr.
    /// </summary>
    public static List<TopoLink> BuildCdpLinks(
        string localId,
        IReadOnlyList<(string, string)> cacheDeviceId,
        IReadOnlyList<(string, string)> cacheDevicePort,
        IReadOnlyList<(string, string)> ifDescr)
    {
        var interfaces = ToDict(ifDescr);
        var remotePorts = ToDict(cacheDevicePort);
        var links = new List<TopoLink>();

        foreach (var (index, deviceId) in cacheDeviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) continue;

            // CDP rows are keyed ifIndex.deviceIndex, so "10101.1" gives ifIndex "10101", which
            // ifDescr maps to a port name.
            var ifIndex = index.Split('.')[0];
            var localPort = interfaces.TryGetValue(ifIndex, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : "if " + ifIndex;
            var remotePort = remotePorts.TryGetValue(index, out var port) ? port : "";

            links.Add(new TopoLink(localId, localPort, deviceId.Trim(), remotePort.Trim(), "CDP"));
        }

        return links;
    }

    /// <summary>
    /// Both ends of a cable usually report it, so each link is put in one direction and kept once.
    /// Links from a device to itself are dropped.
    /// </summary>
    public static List<TopoLink> DedupLinks(IEnumerable<TopoLink> links)
    {
        var unique = new Dictionary<string, TopoLink>();
        foreach (var link in links)
        {
            // Self-links are dropped before orientation, using a case-insensitive test, while the
            // key below is case-sensitive.
            if (string.Equals(link.FromId, link.ToId, StringComparison.OrdinalIgnoreCase)) continue;

            // Ordinal comparison puts both reports of one cable in the same direction, so "B→A"
            // becomes "A→B" with the ports swapped to match and both land on one key.
            var oriented = string.CompareOrdinal(link.FromId, link.ToId) <= 0
                ? link
                : new TopoLink(link.ToId, link.ToPort, link.FromId, link.FromPort, link.Source);
            // The NUL separator keeps ids like "ab"+"c" and "a"+"bc" from producing the same key.
            var key = oriented.FromId + "\0" + oriented.ToId;
            // The first report of a cable wins; a later one, even with different port names or
            // another source, is dropped.
            if (!unique.ContainsKey(key)) unique[key] = oriented;
        }

        return unique.Values.ToList();
    }

    /// <summary>
    /// Places end hosts from a switch's forwarding table. A port with more MACs behind it than
    /// <paramref name="uplinkThreshold"/> is taken as an uplink and its MACs are not placed.
    /// </summary>
    public static List<EndHost> BuildEndHosts(
        string switchId,
        IReadOnlyList<(string, string)> fdbPort,
        IReadOnlyList<(string, string)> basePortIfIndex,
        IReadOnlyList<(string, string)> ifDescr,
        int uplinkThreshold,
        Func<string, string> ouiLookup)
    {
        var basePortToIfIndex = ToDict(basePortIfIndex);
        var interfaces = ToDict(ifDescr);
        var macsByPort = new Dictionary<string, List<string>>();

        foreach (var (index, portValue) in fdbPort)
        {
            // The forwarding table's row index is the MAC as six dotted decimals; a row whose
            // index is not exactly six octets is skipped.
            var mac = ParseMac(index);
            if (mac is null) continue;

            var port = portValue.Trim();
            // Port "0" in the forwarding table means no bridge port (the switch's own MAC or an
            // unknown one), so it places nothing.
            if (string.IsNullOrEmpty(port) || port == "0") continue;

            if (!macsByPort.TryGetValue(port, out var macs))
                macsByPort[port] = macs = new List<string>();
            macs.Add(mac);
        }

        var hosts = new List<EndHost>();
        foreach (var (port, macs) in macsByPort)
        {
            // With the threshold at 4, a port showing 5 or more MACs is treated as an uplink and
            // none of its MACs are placed; a port with exactly 4 still places all four.
            if (macs.Count > uplinkThreshold) continue;

            // Forwarding rows name a bridge port, not an ifIndex, so the name needs two lookups:
            // bridge port to ifIndex, then ifIndex to ifDescr. If either fails it falls back to
            // "port N".
            var portName = basePortToIfIndex.TryGetValue(port, out var ifIndex) &&
                           interfaces.TryGetValue(ifIndex, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : "port " + port;

            foreach (var mac in macs)
                hosts.Add(new EndHost(mac, ouiLookup(mac), switchId, portName, null));
        }

        return hosts;
    }

    /// <summary>Reads a MAC written as six dotted decimal octets into colon-separated hex.</summary>
    public static string? ParseMac(string dottedOctets)
    {
        var parts = dottedOctets.Split('.');
        if (parts.Length != 6) return null;

        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            if (!int.TryParse(parts[i], out var value) || value < 0 || value > 255) return null;
            bytes[i] = (byte)value;
        }

        // For example "0.26.43.60.77.94" becomes "00:1A:2B:3C:4D:5E", upper-case hex, which is the
        // form the address lookup and vendor lookup receive.
        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// One node per device that answered, plus one for every link end that did not, so a
    /// neighbour without SNMP still shows on the map.
    /// </summary>
    public static List<TopoNode> BuildNodes(IReadOnlyList<SnmpDevice> devices, IReadOnlyList<TopoLink> links)
    {
        var nodes = new Dictionary<string, TopoNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices)
            nodes[device.SysName] = new TopoNode(device.SysName, device.SysName, device.Ip, device.Kind, true, device.ShortModel);

        foreach (var link in links)
        {
            foreach (var id in new[] { link.FromId, link.ToId })
            {
                // A link end that no device claimed becomes an Unknown node with no address,
                // marked as not answering, so a neighbour without SNMP still appears.
                if (!string.IsNullOrWhiteSpace(id) && !nodes.ContainsKey(id))
                    nodes[id] = new TopoNode(id, id, null, TopoKind.Unknown, false, null);
            }
        }

        return nodes.Values.ToList();
    }

    private static Dictionary<string, string> ToDict(IReadOnlyList<(string, string)> rows)
    {
        var dict = new Dictionary<string, string>();
        foreach (var (key, value) in rows)
            dict[key] = value;
        return dict;
    }

    // Probe/read parallelism. SNMP over UDP is cheap to the agent but every probe blocks a
    // thread for up to its timeout, so this is what keeps a /24 from taking two minutes.
    //
    // 32, not more: every one of these is a synchronous UDP receive on a thread-pool thread,
    // so this is also how many threads the scan holds while it waits, and the pool only grows
    // by about one a second once it is past its minimum.
    private const int ProbeParallelism = 32;

    /// <summary>
    /// Pings in flight for the silent pass. Higher than the SNMP work because a ping is send one
    /// packet and wait for one, so far more of them fit, and the part that takes the time is the
    /// per-host timeout.
    /// </summary>
    private const int PingParallelism = 64;

    // How long one ping waits. This is the one number that decides how long the /24 takes, and it is
    // set to hear a reply from a slow link rather than to be fast about it.
    private const int PingTimeoutMs = 1000;

    // More targets than this in one run is never really what anyone meant: a mistyped "/8" would
    // otherwise quietly send tens of millions of UDP packets. Raise it here if a caller genuinely
    // has a reason.
    public const int MaxTargets = 8192;

    /// <summary>
    /// A bridge port with more MACs behind it than this is taken as an uplink to another switch,
    /// and the MACs seen on it are not placed as end hosts of this switch.
    /// </summary>
    private const int UplinkMacThreshold = 4;

    /// <summary>
    /// Splits a target string into individual addresses, expanding CIDR ranges. Targets may be
    /// separated by commas, semicolons or whitespace; anything that does not parse is skipped.
    /// <para/>
    /// Order is preserved and duplicates are dropped, because the order is how the results are
    /// read against the ranges the person asked for. Expansion stops once the list holds more
    /// than <paramref name="limit"/> addresses.
    /// </summary>
    public static List<IPAddress> ParseTargets(string? targets, int limit = int.MaxValue)
    {
        var ips = new List<IPAddress>();
        if (string.IsNullOrWhiteSpace(targets)) return ips;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in targets.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            if (token.Length == 0) continue;

            if (token.Contains('/', StringComparison.Ordinal))
            {
                // A token containing '/' that is not a valid range is skipped whole; it is never
                // retried as a single address.
                if (CidrRange.TryParse(token, out var range, out _) && range is not null)
                {
                    // Duplicates are checked by string form, so a range that overlaps an earlier
                    // one adds only the addresses not already listed, in the order first seen.
                    foreach (var ip in range.EnumerateHosts())
                    {
                        if (seen.Add(ip.ToString())) ips.Add(ip);
                        if (ips.Count > limit) return ips;
                    }
                }
                continue;
            }

            if (IPAddress.TryParse(token, out var single) && seen.Add(single.ToString()))
                ips.Add(single);
        }

        return ips;
    }

    /// <summary>
    /// Sorts the string form of an IPv4/IPv6 address in address order rather than string order, so
    /// the status text reads 1, 2, ... 10 the way the ranges were typed instead of grouping every
    /// address that starts with 1. An address that does not parse counts as empty, so it sorts
    /// before any address that does.
    /// </summary>
    private static readonly IComparer<string> AddressOrder = Comparer<string>.Create((a, b) =>
    {
        // An unparsable string becomes an empty byte array, so it sorts before every real address.
        // An IPv4 address with 4 bytes sorts by its bytes against IPv6's 16, and falls back to
        // length only on a shared prefix.
        var ab = IPAddress.TryParse(a, out var pa) ? pa.GetAddressBytes() : Array.Empty<byte>();
        var bb = IPAddress.TryParse(b, out var pb) ? pb.GetAddressBytes() : Array.Empty<byte>();
        for (int i = 0; i < Math.Min(ab.Length, bb.Length); i++)
            if (ab[i] != bb[i]) return ab[i].CompareTo(bb[i]);
        return ab.Length.CompareTo(bb.Length);
    });
}

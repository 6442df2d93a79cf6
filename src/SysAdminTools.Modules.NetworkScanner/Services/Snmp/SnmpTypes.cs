namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Outcome of one discovery run. The optional lists default to empty so callers can read them
/// without null checks.
/// </summary>
public sealed record TopologyResult(
    int TargetsProbed,
    IReadOnlyList<SnmpDevice> Devices,
    IReadOnlyList<TopoNode> Nodes,
    IReadOnlyList<TopoLink> Links,
    IReadOnlyList<EndHost> EndHosts,
    IReadOnlyList<string> Unreachable)
{
    /// <summary>
    /// Live candidates that SNMP still has to confirm. Empty by default.
    /// </summary>
    public IReadOnlyList<SnmpCandidate> NeedsSnmp { get; init; } = [];

    /// <summary>Ip to MAC, from the gateways' ARP tables.</summary>
    public IReadOnlyDictionary<string, string> GatewayArp { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Networks reported by the devices this run managed to reach.
    /// </summary>
    public IReadOnlyList<AttachedNetwork> AttachedNetworks { get; init; } = [];
}

/// <summary>
/// One candidate the SNMP probe needs to challenge, with its ip, hostname, MAC,
/// vendor and round trip.
/// </summary>
public sealed record SnmpCandidate(
    string Ip,
    string? Hostname,
    string? Mac,
    string? Vendor,
    long RoundTripMs);

/// <summary>
/// A network a device reports connectivity to, and the device that reported it.
/// </summary>
public sealed record AttachedNetwork(string Cidr, string ReportedBy);

/// <summary>
/// One step of a discovery run, pushed to the UI as the engine works. A log line
/// rides along when the step has something worth reading, and is left null when
/// the step is only a number moving.
/// </summary>
public sealed record TopologyProgress(
    string Phase,
    int Done,
    int Total,
    int Found,
    string? Current = null,
    string? LogLine = null)
{
    /// <summary>
    /// Computed in long so 100 * Done cannot overflow int on large runs, then truncated: 2 of 3
    /// done gives 66. A zero or negative Total reads as 0 rather than dividing by zero.
    /// </summary>
    public int Percent => Total > 0 ? (int)(100L * Done / Total) : 0;

}

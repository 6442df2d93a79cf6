namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Everything the SNMP pass learns about one device that answered. Kept flat and
/// immutable on purpose: it crosses the thread boundary from the scan (parallel
/// discovery) to the topology builder.
/// </summary>
public sealed record SnmpDevice(
    string Ip,              // management address — the key everything joins on
    string SysName,
    string SysDescr,
    string SysObjectId,
    string SysLocation,
    int InterfaceCount,
    TopoKind Kind)
{
    /// <summary>True when the device published an LLDP-MIB and was walked.</summary>
    public bool PublishesLldp { get; init; }

    /// <summary>Neighbours read from the LLDP-MIB — the strongest link evidence.</summary>
    public int Neighbours { get; init; }

    /// <summary>True when the device's bridge table was read.</summary>
    public bool IsBridge { get; init; }

    /// <summary>
    /// Hosts that were attributed to this device's ports.
    /// </summary>
    public int EndHostsPlaced { get; init; }

    /// <summary>
    /// Which source produced the neighbour rows; empty when none is known. Carried so
    /// the device grid can say where its links actually came from.
    /// </summary>
    public string NeighbourSource { get; init; } = "";

    /// <summary>What discovery learned about it, gathered into one place the UI can
    /// show so users aren't left to infer it from blank columns.</summary>
    public SnmpContribution Contribution =>
        Neighbours > 0 && EndHostsPlaced > 0 ? SnmpContribution.LinksAndPorts
        : Neighbours > 0                     ? SnmpContribution.Links
        : EndHostsPlaced > 0                 ? SnmpContribution.Ports
        :                                      SnmpContribution.SystemOnly;

    /// <summary>A short, specific account of what was learned — shown in a tooltip so a
    /// blank Links cell reads as "nothing yet", not as missing data.</summary>
    public string ContributionLabel => Contribution switch
    {
        SnmpContribution.LinksAndPorts => $"{Neighbours} link(s), {EndHostsPlaced} host(s)",
        SnmpContribution.Links         => $"{Neighbours} link(s)",
        SnmpContribution.Ports         => $"{EndHostsPlaced} host(s)",
        _                              => "System info only",
    };

    /// <summary>
    /// The device as a person would name it rather than echo its MIB.
    /// </summary>
    public string ShortModel => DeviceModel.Describe(SysDescr, SysObjectId);

    /// <summary>
    /// True for endpoints — servers and PCs. They publish no neighbour table of their own
    /// and appear on the map through the switch port they are learned on.
    /// </summary>
    public bool IsEndDevice => Kind is TopoKind.Server or TopoKind.Workstation or TopoKind.Device;

    /// <summary>
    /// The single currently-applicable instruction for a device that contributed nothing
    /// — turns "Neighbours 0" from a dead end into a next step. Empty for devices that
    /// did contribute; <see cref="ContributionLabel"/> already says what they gave.
    /// </summary>
    public string ContributionDetail => Contribution switch
    {
        SnmpContribution.LinksAndPorts or SnmpContribution.Links or SnmpContribution.Ports
            => "Read over " + (NeighbourSource.Length > 0 ? NeighbourSource : "SNMP") + ".",
        _ when IsEndDevice && !PublishesLldp && !IsBridge
                           => "Nothing to fix — an endpoint has no neighbour table to publish. " +
                              "It appears on the map through the switch port it is learned on, " +
                              "once that switch reports SNMP.",
        _ when Kind == TopoKind.Router || Kind == TopoKind.Firewall => PublishesLldp
            ? "Publishes an LLDP-MIB but reported no neighbours — enable LLDP on its ports, " +
              "and check the neighbours speak LLDP too (Cisco kit may be using CDP)."
            : "Publishes no LLDP-MIB. Most firewalls and routers don't (Sophos included), so " +
              "there is usually nothing to enable — links have to come from your switches instead.",
        _ when !PublishesLldp && !IsBridge
            => "Answers SNMP but exposes no LLDP-MIB and no bridge table. On a switch, check that " +
               "LLDP is enabled and that the SNMP view isn't restricted to the system group.",
        _ when PublishesLldp => "Publishes an LLDP-MIB but reported no neighbours — enable LLDP " +
                                "on its ports, and check the neighbours speak LLDP too " +
                                "(Cisco kit may be using CDP).",
        _ => "Bridges ports but has learned no addresses yet — it will fill in once traffic passes.",
    };
}

/// <summary>
/// A resolved line between two nodes. Table-sourced (LLDP/CDP/FDB/ARP) layer-2
/// evidence only — never an inferred or gateway-fabricated one.
/// </summary>
public sealed record TopoLink(string FromId, string FromPort, string ToId, string ToPort, string Source);

/// <summary>
/// One device on the diagram. The <c>Id</c> is the device's *management address*
/// wherever it is known — not a MAC — because that is what lets ping sweep,
/// port scan and ARP all land on the same node instead of four copies of it,
/// which is the duplicate-entry regression this model exists to prevent.
/// </summary>
public sealed record TopoNode(
    string Id,          // "ip:10.0.1.1", or "mac:…" when no IP could be bound
    string Label,       // hostname, else IP, else MAC
    string Ip,
    TopoKind Kind,
    bool SnmpDiscovered,
    string? Model = null);  // set from the device's own sysObjectID, when it answered SNMP

/// <summary>
/// A host learned on a switch's bridge table (FDB + ARP). These are the
/// endpoints — desktops, printers, APs — that form the majority of what an
/// admin actually wants to see, and no LLDP packet ever creates one.
/// </summary>
public sealed record EndHost(string Mac, string? Vendor, string SwitchId, string Port, string? Ip = null);

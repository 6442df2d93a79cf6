namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Rough role a node is grouped under.
/// </summary>
public enum HintCategory
{
    Infrastructure,
    Server,
    Appliance,
    Workstation,
    Unknown
}

/// <summary>
/// What a device's SNMP answers added to the topology.
/// </summary>
public enum SnmpContribution
{
    /// <summary>Contributes links and the MACs on its ports.</summary>
    LinksAndPorts,
    /// <summary>Contributes links only.</summary>
    Links,
    /// <summary>Contributes ports only.</summary>
    Ports,
    /// <summary>Only answered system: proves it exists.</summary>
    SystemOnly
}

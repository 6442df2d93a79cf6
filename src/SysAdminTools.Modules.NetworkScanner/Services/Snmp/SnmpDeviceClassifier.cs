namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Maps an sysDescr / sysObjectId / sysName to a TopoKind.
///
/// A few IANA enterprise numbers in sysObjectId are decisive and checked first. Then keyword
/// rules over sysDescr (and, for some groups, sysName) decide the label. Generic agent
/// enterprises (Net-SNMP / UCD-SNMP) are only a weak hint for a server, used after the keyword
/// rules. The bridge flag is the last fallback.
/// </summary>
public static class SnmpDeviceClassifier
{
    private static readonly string[] PrinterMarkers =
    {
        "printer", "jetdirect", "laserjet", "officejet", "deskjet", "designjet",
        "multi-environment", "xerox", "phaser", "workcentre", "versalink", "altalink",
        "brother", "kyocera", "lexmark", "ricoh", "imagerunner", "imagerunner advance",
        "epson", "samsung m28", "samsung scx", "samsung clx", "samsung ml", "samsung sl",
    };

    /// <summary>Out-of-band management controllers (iDRAC, iLO, XClarity, CIMC, IPMI). Checked after the printer pass; always classified as a server.</summary>
    private static readonly string[] ManagementControllerMarkers =
    {
        "idrac", "ilo", "integrated lights-out", "lights-out", "ipmi",
        "management controller", "baseboard management", "cimc", "imm2", "xclarity",
    };

    /// <summary>Storage appliances, classified as servers. Checked before the router and switch passes.</summary>
    private static readonly string[] NasMarkers = { "qnap", "synology", "diskstation", "rackstation", "truenas", "freenas", "netapp" };

    /// <summary>Enterprise-prefix decisive rules — take priority over keywords. Firewall/Router only.</summary>
    private static readonly Dictionary<int, TopoKind> DecisiveEnterprises = new()
    {
        [2604] = TopoKind.Firewall,   // Sophos
        [12356] = TopoKind.Firewall,  // Fortinet
        [25461] = TopoKind.Firewall,  // Palo Alto Networks
        [14988] = TopoKind.Router,    // MikroTik
    };

    /// <summary>Generic agent enterprises: mapped to a server only when no keyword rule matched.</summary>
    private static readonly HashSet<int> GenericAgentEnterprises = new() { 8072, 2021 };

    /// <summary>
    /// Classify a device. <paramref name="isBridge"/> comes from dot1dBaseBridgeAddress —
    /// a device that answers with a BaseBridgeAddress is treated as a switch when nothing else matches.
    /// </summary>
    public static TopoKind Classify(string? sysDescr, string? sysName = null, bool isBridge = false,
        string? sysObjectId = null)
    {
        // The decisive enterprise check runs before any keyword, so a sysDescr from one of these
        // enterprises can never reach a later rule.
        if (EnterpriseNumber(sysObjectId) is { } ent && DecisiveEnterprises.TryGetValue(ent, out var decisive))
            return decisive;

        // Both inputs are lowercased once, and every marker below must be lowercase too, because
        // matching is ordinal.
        string d = (sysDescr ?? "").ToLowerInvariant();
        string n = (sysName ?? "").ToLowerInvariant();

        if (ContainsAny(d, "firewall", "fortigate", "fortios", "palo alto", "sonicwall", "pfsense", "opnsense", "checkpoint"))
            return TopoKind.Firewall;
        // The order of the passes is the priority: a description that matches both "wireless" and
        // "router" is labelled an access point, because the earlier pass wins.
        if (ContainsAny(d, "access point", "wireless", "aironet", "unifi", "wap", "wlan controller"))
            return TopoKind.AccessPoint;
        // Printers and the two server groups below also test sysName, because these devices often
        // carry their brand in the name rather than in sysDescr.
        if (ContainsAny(d, PrinterMarkers) || ContainsAny(n, PrinterMarkers))
            return TopoKind.Printer;
        if (ContainsAny(d, ManagementControllerMarkers) || ContainsAny(n, ManagementControllerMarkers))
            return TopoKind.Server;
        if (ContainsAny(d, NasMarkers) || ContainsAny(n, NasMarkers))
            return TopoKind.Server;
        // Router and switch rules come after the NAS pass, so a storage appliance whose
        // description mentions a switch or router is still a server.
        if (ContainsAny(d, "router", "routeros", "mikrotik", "ios-xe", "junos", "edgerouter"))
            return TopoKind.Router;
        if (ContainsAny(d, "switch", "catalyst", "procurve", "aruba", "powerconnect", "netgear gs", "ex2200", "ex3300"))
            return TopoKind.Switch;
        if (ContainsAny(d, "windows", "linux", "server", "esxi", "vmware"))
            return TopoKind.Server;
        // Net-SNMP style agents run on many kinds of host, so their enterprise number counts only
        // after every keyword rule has failed.
        if (EnterpriseNumber(sysObjectId) is { } weakEnt && GenericAgentEnterprises.Contains(weakEnt))
            return TopoKind.Server;

        // A bridge address alone is the weakest signal, used only when nothing else matched.
        if (isBridge)
            return TopoKind.Switch;

        return TopoKind.Unknown;
    }

    /// <summary>Extract the enterprise arc from an SNMPv2 sysObjectId (.1.3.6.1.4.1.&lt;n&gt;.…). Null if not present or non-standard.</summary>
    public static int? EnterpriseNumber(string? sysObjectId)
    {
        if (string.IsNullOrWhiteSpace(sysObjectId)) return null;
        const string prefix = "1.3.6.1.4.1.";
        // Leading dots are removed, so ".1.3.6.1.4.1.9.1.1" and "1.3.6.1.4.1.9.1.1" both give 9.
        string trimmed = sysObjectId.Trim().TrimStart('.');
        if (!trimmed.StartsWith(prefix, StringComparison.Ordinal)) return null;
        string rest = trimmed[prefix.Length..];
        int dot = rest.IndexOf('.', StringComparison.Ordinal);
        // When no arc follows the enterprise number, the whole rest is parsed, for example
        // "1.3.6.1.4.1.14988" gives 14988; text that is not a number, or one too large for an int,
        // gives null.
        return int.TryParse(dot < 0 ? rest : rest[..dot], out int value) ? value : null;
    }

    private static bool ContainsAny(string haystack, params string[] needles)
        => haystack.Length > 0 && needles.Any(x => haystack.Contains(x, StringComparison.Ordinal));
}

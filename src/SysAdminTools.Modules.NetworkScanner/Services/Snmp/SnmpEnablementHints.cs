/*
 * Turns a vendor string and an optional hostname into an EnablementHint holding a category, a
 * priority, a label, SNMP setup text and, for infrastructure, LLDP text. For runs an ordered chain
 * of case-insensitive substring tests and returns the first branch that matches, so branch order
 * settles any string that holds markers from more than one group. Priority values run from 1 for
 * infrastructure through 2 for servers, 3 or 4 for appliances and workstations, to 5 for unknown
 * hosts. The shared text constants below are reused or joined across several branches.
 */
namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Per-vendor guidance for switching on SNMP v2c and, where useful, LLDP on a discovered host.
/// </summary>
public sealed record EnablementHint(HintCategory Category, int Priority, string Label, string SnmpHint, string? LldpHint = null);

public static class SnmpEnablementHints
{
    /// <summary>
    /// Used alone in the workstation hint and joined with LinuxHint in the server hint.
    /// </summary>
    const string WindowsHint = @"Windows: add the SNMP feature (Add-WindowsCapability -Online -Name 'SNMP.Client~~~~0.0.1.0'), then set the read community under Services → SNMP Service → Security.";
    const string LinuxHint = @"Linux: install snmpd, add 'rocommunity <community>' to /etc/snmp/snmpd.conf, then restart snmpd.";
    /// <summary>
    /// Appended to both unknown results, so every host with no specific match still gets a next
    /// step.
    /// </summary>
    const string GenericApplianceHint = @"Check the device's web UI under Network, Management or Advanced for an SNMP section — many appliances support v2c but ship with it disabled.";
    /// <summary>
    /// Only the mixed-brand managed-switch branch uses this; the vendor-specific switch branches
    /// carry their own LLDP text.
    /// </summary>
    const string SwitchLldpHint = @"LLDP is what draws the map: enable it globally and on the uplink ports (typically 'lldp run' / 'lldp enable', or a System → LLDP page). Cisco kit may use CDP instead.";

    /// <summary>
    /// Steps to switch on SNMP on this host. Chosen mainly by the MAC vendor, with hostname
    /// patterns as a secondary signal; never null — unknown vendors get a generic hint.
    /// </summary>
    public static EnablementHint For(string vendor, string? hostname = null)
    {
        // Null becomes empty and both inputs are lowercased so the lowercase markers match in any
        // case; an empty vendor fails every vendor test, leaving only the hostname-driven server
        // and workstation branches before the final fallback.
        string v = (vendor ?? "").ToLowerInvariant();
        // The hostname is read only by the mixed-brand switch, server and workstation branches.
        string h = (hostname ?? "").ToLowerInvariant();

        // Checked first, so a vendor string naming a firewall maker wins over every later group.
        if (Has(v, "sophos", "fortinet", "palo alto", "watchguard", "sonicwall"))
            return new(HintCategory.Infrastructure, 1, "Firewall / gateway",
                "Sophos and similar firewalls expose SNMP under System → Administration → SNMP: enable the agent and add a v2c read community.",
                "Firewalls often expose LLDP per-interface; enable it on the links to your switches.");
        if (Has(v, "netgear"))
            return new(HintCategory.Infrastructure, 1, "NETGEAR switch",
                "NETGEAR managed switch: web UI → System → SNMP → Community Configuration, add a read-only community.",
                "LLDP: System → LLDP → enable globally, then per-port.");
        // Like the neighbouring infrastructure branches, this returns priority 1 with both an SNMP
        // and an LLDP hint.
        if (Has(v, "hewlett packard enterprise", "aruba", "h3c", "3com"))
            return new(HintCategory.Infrastructure, 1, "HPE / Aruba switch",
                "HPE/Aruba: 'snmp-server community <community> operator' from the CLI, or web UI → Management → SNMP.",
                "LLDP is usually on by default — confirm with 'show lldp info remote-device'.");
        if (Has(v, "cisco", "meraki"))
            return new(HintCategory.Infrastructure, 1, "Cisco switch / router",
                "Cisco IOS: 'snmp-server community <community> RO'.",
                "'cdp run' is usually already on; 'lldp run' enables LLDP as well.");
        if (Has(v, "ubiquiti"))
            return new(HintCategory.Infrastructure, 1, "Ubiquiti device",
                "UniFi: Network application → Settings → System → Advanced → SNMP (enable v1/v2c). Standalone EdgeSwitch/EdgeRouter have their own SNMP page.",
                "UniFi switches report LLDP once SNMP is on.");
        if (Has(v, "mikrotik", "routerboard"))
            return new(HintCategory.Infrastructure, 1, "MikroTik",
                "MikroTik: /snmp set enabled=yes, and add a community under /snmp community.",
                "/ip neighbor discovery handles LLDP/CDP; make sure it is enabled on the uplinks.");
        // Brands that make both switches and other kit count as a managed switch only when the
        // hostname also suggests a switch.
        if (Has(v, "tp-link", "d-link", "zyxel", "juniper", "dell") && Has(h, "sw", "switch"))
            return new(HintCategory.Infrastructure, 1, "Managed switch",
                @"Managed switch: look for SNMP under System or Management in the web UI, and add a read-only v2c community.",
                SwitchLldpHint);

        // Server hints from here down carry no LLDP text, so LldpHint stays null.
        if (Has(v, "proxmox"))
            return new(HintCategory.Server, 2, "Proxmox host", LinuxHint);
        if (Has(v, "qnap", "synology", "netapp"))
            return new(HintCategory.Server, 2, "NAS",
                @"QNAP: Control Panel → Network & File Services → SNMP. Synology: Control Panel → Terminal & SNMP → SNMP.");
        // A VM runs its own OS, so SNMP is enabled inside the guest; the ESXi host has its own command.
        if (Has(v, "vmware"))
            return new(HintCategory.Server, 2, "Virtual machine",
                @"This is a VM, so enable SNMP inside the guest OS. Windows: add the SNMP feature (Add-WindowsCapability -Online -Name 'SNMP.Client~~~~0.0.1.0'), then set the read community under Services → SNMP Service → Security. For an ESXi host itself: esxcli system snmp set --communities <community> --enable true.");
        // The hostname alone can pick this branch, ahead of the appliance checks: vendor
        // "hikvision" with hostname "srv-cam" gives Server. Vendor "dell inc" with hostname
        // "sw-core" was already taken as a managed switch, while "dell inc" with hostname "srv01"
        // lands here.
        if (Has(v, "supermicro", "ibm", "lenovo") || Has(h, "srv", "server"))
            return new(HintCategory.Server, 2, "Server",
                WindowsHint + " " + LinuxHint);
        // Reached only when no earlier vendor or hostname rule matched.
        if (Has(v, "uniview", "hikvision", "dahua", "axis", "hanwha"))
            return new(HintCategory.Appliance, 3, "IP camera / NVR",
                @"Camera and NVR web UI → Setup → Network → SNMP (enable v2c). Some OEM firmware omits SNMP entirely.");
        if (Has(v, "yealink", "akuvox", "grandstream", "polycom", "snom"))
            return new(HintCategory.Appliance, 3, "VoIP phone / intercom",
                @"Check the phone's web UI under Settings or Network for SNMP. Many handsets do not implement it — these are safe to ignore for mapping.");
        // Priority 4 matches the workstation branch; both are below cameras and phones at 3.
        if (Has(v, "lg electronics", "samsung electronics", "sony"))
            return new(HintCategory.Appliance, 4, "Display / consumer device",
                @"Consumer displays rarely support SNMP. Safe to ignore unless it is a commercial signage model.");
        // Workstation vendors are listed by their fuller names so the server and switch brands
        // handled above are not caught here.
        if (Has(v, "hp inc", "dell inc", "giga-byte", "lcfc", "asus", "intel corporate", "micro-star")
            || Has(h, "desktop-", "laptop-", "pc-"))
            return new(HintCategory.Workstation, 4, "Workstation",
                WindowsHint + " Worth doing only if you want workstations in the inventory — it adds nothing to the topology map.");
        // Tests the original vendor, not the lowercased copy, so a whitespace-only vendor falls to
        // "Unidentified"; the label and text show the vendor as passed in.
        if (!string.IsNullOrWhiteSpace(vendor))
            return new(HintCategory.Unknown, 5, $"Unrecognised ({vendor})",
                $"{vendor} isn't a device family this tool recognises, so there is no specific path to give. " + GenericApplianceHint);
        // Reached for a null, empty or whitespace vendor whose hostname matched neither server nor
        // workstation patterns.
        return new(HintCategory.Unknown, 5, "Unidentified",
            "No MAC vendor to go on — this host is usually on another subnet, since ARP cannot cross a router. Open the address in a browser to see what it is. " + GenericApplianceHint);
    }

    /// <summary>
    /// Ordinal matching depends on the caller lowercasing the haystack and on every needle being
    /// lowercase; an empty haystack returns false before any needle is tried.
    /// </summary>
    private static bool Has(string haystack, params string[] needles)
        => haystack.Length > 0 && needles.Any(n => haystack.Contains(n, StringComparison.Ordinal));
}

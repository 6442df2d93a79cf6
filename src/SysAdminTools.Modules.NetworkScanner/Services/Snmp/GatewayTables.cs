using System.Net;

namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>One row of a gateway's ARP table (ipNetToMediaPhysAddress).</summary>
public sealed record ArpEntry(string Ip, string Mac);

/// <summary>A network a gateway has an address in (ipAddrTable), with that address.</summary>
public sealed record GatewayNetwork(string Cidr, string Address);

/// <summary>Reads the tables a router or layer-3 switch keeps about the networks it joins.</summary>
public static class GatewayTables
{
    /// <summary>
    /// ipNetToMediaPhysAddress rows are indexed ifIndex.a.b.c.d: the address is the last four
    /// parts, the value the MAC. Rows whose index holds no IPv4 address, or whose MAC is not six
    /// octets or is all zeros (an incomplete entry), are skipped.
    /// </summary>
    public static IReadOnlyList<ArpEntry> ParseArp(IReadOnlyList<(string Index, string MacColon)> rows)
    {
        var entries = new List<ArpEntry>();
        foreach (var (index, mac) in rows)
        {
            var parts = index.Split('.');
            if (parts.Length < 5 || !IPAddress.TryParse(string.Join('.', parts[^4..]), out var ip)) continue;
            var octets = mac.Split(':');
            if (octets.Length != 6 || octets.All(o => o == "00")) continue;
            entries.Add(new ArpEntry(ip.ToString(), mac));
        }
        return entries;
    }

    /// <summary>
    /// Pairs ipAdEntAddr with ipAdEntNetMask (both indexed by the address) into networks, once
    /// each in the order first seen. Host routes (/32) and masks that are not contiguous are
    /// skipped: they name no network to scan.
    /// </summary>
    public static IReadOnlyList<GatewayNetwork> ParseAttachedNetworks(
        IReadOnlyList<(string Index, string Value)> addresses,
        IReadOnlyList<(string Index, string Value)> masks)
    {
        var maskByIndex = masks.GroupBy(m => m.Index).ToDictionary(g => g.Key, g => g.First().Value);
        var networks = new List<GatewayNetwork>();
        foreach (var (index, address) in addresses)
        {
            if (!maskByIndex.TryGetValue(index, out var mask) || !IPAddress.TryParse(mask, out var maskAddress)) continue;
            var bits = maskAddress.GetAddressBytes().Aggregate(0u, (value, b) => value << 8 | b);
            int prefix = System.Numerics.BitOperations.PopCount(bits);
            if (prefix == 32 || bits != (prefix == 0 ? 0 : uint.MaxValue << (32 - prefix))) continue;
            if (!CidrRange.TryParse($"{address}/{prefix}", out var range, out _) || range is null) continue;
            if (networks.All(n => n.Cidr != range.ToString()))
                networks.Add(new GatewayNetwork(range.ToString(), address));
        }
        return networks;
    }
}

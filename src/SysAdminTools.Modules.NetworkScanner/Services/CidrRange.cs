using System.Net;
using System.Net.Sockets;

namespace SysAdminTools.Modules.NetworkScanner.Services;

/// <summary>An IPv4 network written as address/prefix, such as 192.168.1.0/24.</summary>
public sealed record CidrRange(IPAddress Network, int PrefixLength)
{
    /// <summary>
    /// Reads "a.b.c.d/n" (0 ≤ n ≤ 32). The address is masked down to its network, so
    /// 10.0.0.7/24 reads as 10.0.0.0/24. False, with the reason in <paramref name="error"/>,
    /// for anything else.
    /// </summary>
    public static bool TryParse(string? text, out CidrRange? range, out string? error)
    {
        range = null;
        var parts = (text ?? "").Trim().Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address))
        {
            error = $"'{text}' is not a CIDR range (address/prefix).";
            return false;
        }
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            error = $"'{text}' is not an IPv4 range.";
            return false;
        }
        if (!int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)
        {
            error = $"'{text}' has a prefix outside 0–32.";
            return false;
        }

        range = new CidrRange(new IPAddress(ToBytes(ToUInt32(address) & Mask(prefix))), prefix);
        error = null;
        return true;
    }

    /// <summary>
    /// The host addresses in order: all but the network and broadcast addresses, except in a
    /// /31 or /32, where every address is a host.
    /// </summary>
    public IEnumerable<IPAddress> EnumerateHosts()
    {
        ulong first = ToUInt32(Network);
        ulong last = first + (1UL << (32 - PrefixLength)) - 1;
        if (PrefixLength < 31)
        {
            first++;
            last--;
        }
        for (var value = first; value <= last; value++)
            yield return new IPAddress(ToBytes((uint)value));
    }

    public override string ToString() => $"{Network}/{PrefixLength}";

    private static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);

    private static uint ToUInt32(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    private static byte[] ToBytes(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using SysAdminTools.Platform.Windows.Native;

namespace SysAdminTools.Platform.Windows.Network;

/// <summary>
/// Resolves a IPv4 address to its MAC via SendARP (iphlpapi). Layer 2 — only works
/// on the local subnet. On a remote subnet the router answers with its own MAC,
/// which is technically correct but not what the caller wants.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MacResolver
{
    /// <summary>
    /// Returns the MAC formatted as XX:XX:XX:XX:XX:XX (uppercase, colon-separated)
    /// or null on failure (host down, ARP cache miss, not on same subnet).
    /// </summary>
    public static string? TryResolve(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return null;

        uint destIp = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        var macBuffer = new byte[6];
        int macLength = macBuffer.Length;

        int rc = IpHlpApiNativeMethods.SendARP(destIp, 0, macBuffer, ref macLength);
        if (rc != 0 || macLength < 6)
            return null;

        return $"{macBuffer[0]:X2}:{macBuffer[1]:X2}:{macBuffer[2]:X2}:{macBuffer[3]:X2}:{macBuffer[4]:X2}:{macBuffer[5]:X2}";
    }
}

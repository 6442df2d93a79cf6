using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SysAdminTools.Modules.NetworkScanner.Services;

/// <summary>One IPv4 subnet this machine is attached to, through one adapter.</summary>
public sealed record LocalSubnet(string AdapterName, string LocalAddress, string Cidr, long HostCount);

/// <summary>The subnets of this machine's adapters, offered as scan targets.</summary>
public static class LocalSubnets
{
    /// <summary>
    /// Every IPv4 address of every adapter that is up, loopback and tunnels aside, as its
    /// network; one entry per network, in adapter order.
    /// </summary>
    public static IReadOnlyList<LocalSubnet> Enumerate()
    {
        var subnets = new List<LocalSubnet>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!CidrRange.TryParse($"{unicast.Address}/{unicast.PrefixLength}", out var range, out _) || range is null) continue;

                var cidr = range.ToString();
                if (subnets.Any(s => s.Cidr == cidr)) continue;
                long hosts = range.PrefixLength >= 31 ? 1L << (32 - range.PrefixLength) : (1L << (32 - range.PrefixLength)) - 2;
                subnets.Add(new LocalSubnet(adapter.Name, unicast.Address.ToString(), cidr, hosts));
            }
        }
        return subnets;
    }
}

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SysAdminTools.Modules.NetworkScanner.Services;

/// <summary>Liveness and name probes for hosts that did not answer SNMP.</summary>
public static class Probes
{
    /// <summary>How long a reverse lookup may take before the host is listed without a name.</summary>
    private const int ReverseDnsTimeoutMs = 2_000;

    /// <summary>One ICMP echo; the round trip in milliseconds, or null when nothing answered in time.</summary>
    public static async Task<long?> PingAsync(IPAddress address, int timeoutMs, CancellationToken ct = default)
    {
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken: ct)
                .ConfigureAwait(false);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException)
        {
            return null;
        }
    }

    /// <summary>The host name the address resolves back to, or null when there is none (or it is only the address again).</summary>
    public static async Task<string?> ReverseDnsAsync(IPAddress address, CancellationToken ct = default)
    {
        try
        {
            var entry = await Dns.GetHostEntryAsync(address.ToString(), ct)
                .WaitAsync(TimeSpan.FromMilliseconds(ReverseDnsTimeoutMs), ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(entry.HostName) || entry.HostName == address.ToString() ? null : entry.HostName;
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or ArgumentException)
        {
            return null;
        }
    }
}

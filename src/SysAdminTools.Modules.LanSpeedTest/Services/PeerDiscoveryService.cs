/*
 * Keeps a live list of other instances on the LAN by broadcasting a small JSON hello over UDP and
 * recording the hellos that others send. ExecuteAsync binds one UdpClient to the discovery port
 * and runs a listen loop and an announce loop on it at the same time until the host stops. The
 * listen loop writes into a concurrent dictionary keyed by instance id, and KnownPeers reads that
 * dictionary from any thread, pruning entries older than the peer TTL. Each instance ignores its
 * own beacons by comparing the sender's id with a random id created for each service instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysAdminTools.Modules.LanSpeedTest.Services;

/// <summary>
/// Self-registering peer discovery via UDP broadcast on the configured discovery port.
///
/// Each instance broadcasts a HELLO beacon every announce interval. Other instances
/// listening on the same LAN record the source endpoint and expose the
/// list via <see cref="KnownPeers"/>. Peers that haven't sent a beacon
/// within the peer TTL are dropped.
/// </summary>
public sealed class PeerDiscoveryService : BackgroundService
{
    private readonly SpeedTestOptions _opts;
    private readonly ILogger<PeerDiscoveryService> _log;
    /// <summary>
    /// Keyed by the sender's id, so repeated hellos from one instance overwrite a single entry and
    /// refresh its timestamp and address.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Peer> _peers = new();
    /// <summary>
    /// A new id is made on every construction, so a restarted instance appears to others as a new
    /// peer until its old entry ages out.
    /// </summary>
    private readonly Guid _selfId = Guid.NewGuid();

    public PeerDiscoveryService(SpeedTestOptions opts, ILogger<PeerDiscoveryService> log)
    {
        _opts = opts;
        _log = log;
    }

    /// <summary>Recent peers, ordered by instance name, drops stale entries before returning.</summary>
    public IReadOnlyList<Peer> KnownPeers()
    {
        // Pruning happens only here, and stale entries stay in the dictionary between calls. With
        // a 30 s TTL, a peer last heard 31 s before the call is removed, while one heard 29 s
        // before is kept.
        var cutoff = DateTime.UtcNow - _opts.PeerTtl;
        foreach (var (id, p) in _peers)
            if (p.LastSeenUtc < cutoff) _peers.TryRemove(id, out _);
        return _peers.Values.OrderBy(p => p.InstanceName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.EnableBroadcast = true;
        // Reuse the port if multiple instances run on the same host
        // (typical during dev — Aspire bootstrap may start two on the
        // same machine briefly).
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        try
        {
            // ReuseAddress has to be set before Bind. If Bind fails, the service logs the error
            // and returns, and KnownPeers stays empty for the host's lifetime.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _opts.DiscoveryPort));
        }
        catch (SocketException ex)
        {
            _log.LogError(ex, "PeerDiscoveryService failed to bind udp/{Port}", _opts.DiscoveryPort);
            return;
        }
        _log.LogInformation("PeerDiscoveryService on udp/*:{Port}", _opts.DiscoveryPort);

        var listen = ListenLoopAsync(udp, stoppingToken);
        var announce = AnnounceLoopAsync(udp, stoppingToken);
        // Both loops share the socket, and the using disposes it only after both loops have
        // finished.
        await Task.WhenAll(listen, announce);
    }

    private async Task ListenLoopAsync(UdpClient udp, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Passing the token makes a pending receive throw on shutdown, and the catch below
                // treats that as a normal exit.
                var rx = await udp.ReceiveAsync(ct);
                if (!TryParse(rx.Buffer, out var hello)) continue;
                if (hello.Id == _selfId) continue;   // ignore our own broadcast
                // The address comes from the packet's source, not from the payload. Only the TCP
                // port is taken from the hello.
                _peers[hello.Id] = new Peer(
                    Id: hello.Id,
                    InstanceName: hello.Host,
                    Address: rx.RemoteEndPoint.Address,
                    TcpPort: hello.Port,
                    LastSeenUtc: DateTime.UtcNow);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            // Any other error ends listening for good: announces continue, but no new peers are
            // recorded and existing ones age out.
            _log.LogWarning(ex, "Discovery listen loop ended");
        }
    }

    private async Task AnnounceLoopAsync(UdpClient udp, CancellationToken ct)
    {
        // The payload is serialized once, since none of its fields change while the service runs.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new HelloPayload(
            Hello: "sysadmintools",
            Version: 1,
            Host: _opts.InstanceName,
            Port: _opts.TcpPort,
            Id: _selfId));

        // Send a 3-packet burst immediately on cold start so peers already
        // listening see us right away instead of waiting for the first
        // regular tick. Mitigates losing single-packet beacons to UDP
        // loss under brief load.
        var dest = new IPEndPoint(IPAddress.Parse(_opts.AnnounceAddress), _opts.DiscoveryPort);
        try
        {
            for (int i = 0; i < 3 && !ct.IsCancellationRequested; i++)
            {
                await udp.SendAsync(payload, payload.Length, dest);
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
            while (!ct.IsCancellationRequested)
            {
                await udp.SendAsync(payload, payload.Length, dest);
                await Task.Delay(_opts.AnnounceInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Discovery announce loop ended");
        }
    }

    private static bool TryParse(byte[] data, out HelloPayload hello)
    {
        hello = null!;
        try
        {
            var p = JsonSerializer.Deserialize<HelloPayload>(data);
            if (p is null) return false;
            if (p.Hello != "sysadmintools") return false;
            // Only the marker, a port in 1–65535 and a non-empty host are checked. Version is
            // accepted as sent, and any JSON error also yields false.
            if (p.Port is <= 0 or > 65535) return false;
            if (string.IsNullOrEmpty(p.Host)) return false;
            hello = p;
            return true;
        }
        catch { return false; }
    }

    private sealed record HelloPayload(string Hello, int Version, string Host, int Port, Guid Id);
}

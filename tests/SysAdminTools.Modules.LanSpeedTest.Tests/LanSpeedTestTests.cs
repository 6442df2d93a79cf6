/*
 * Starts real hosts through HostFactory with SpeedTest settings aimed at loopback. The tests cover
 * peer discovery between two hosts, the TCP throughput client against the host's own server, the
 * SMB client's argument checks and the protocol's request-line parser. Free ports are found by
 * binding port 0, reading the number the OS assigned and releasing it for the host to take.
 * Eventually polls a reader until a condition holds or its tries run out, then returns one last
 * reading for the caller to assert on.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysAdminTools.Modules.LanSpeedTest.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.LanSpeedTest.Tests;

/// <summary>The LAN speed test as the host joins it, on loopback only: discovery announces to the
/// loopback broadcast, and every port is one the system hands out free.</summary>
public sealed class LanSpeedTestTests
{
    /// <summary>
    /// Announcing to the loopback broadcast lets hosts on one machine hear each other without using
    /// the real network.
    /// </summary>
    private const string LoopbackBroadcast = "127.255.255.255";

    /// <summary>
    /// Each host gets its own name and TCP port, while hosts in one test share the discovery port
    /// so they hear each other.
    /// </summary>
    private static HostFactory Host(string instanceName, int tcpPort, int discoveryPort) => new(new Dictionary<string, string?>
    {
        ["SpeedTest:InstanceName"] = instanceName,
        ["SpeedTest:TcpPort"] = tcpPort.ToString(),
        ["SpeedTest:DiscoveryPort"] = discoveryPort.ToString(),
        ["SpeedTest:AnnounceAddress"] = LoopbackBroadcast,
    });

    private static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so the host can bind the port; the number was free only at the
        // moment it was read.
        listener.Stop();
        return port;
    }

    private static int FreeUdpPort()
    {
        // Disposing at the end of the method frees the UDP port before a host binds it.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    private static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
    {
        // At most 50 tries, about five seconds, and the final read happens even after a timeout.
        for (var i = 0; i < 50 && !done(read()); i++) await Task.Delay(100);
        return read();
    }

    [Fact]
    public async Task Page_lists_the_other_host_heard_on_the_loopback_broadcast()
    {
        var discoveryPort = FreeUdpPort();
        using var first = Host("first-host", FreeTcpPort(), discoveryPort);
        using var second = Host("second-host", FreeTcpPort(), discoveryPort);
        // Read from the options so the assertion uses the port the second host actually listens
        // on.
        var secondTcpPort = second.Services.GetRequiredService<SpeedTestOptions>().TcpPort;
        var discovery = first.Services.GetRequiredService<PeerDiscoveryService>();

        // Waits until the first host has heard a peer before fetching the page.
        await Eventually(discovery.KnownPeers, peers => peers.Count > 0);
        var html = await first.CreateClient().GetStringAsync("/tools/lan-speed-test");

        Assert.Contains("second-host", html);
        Assert.Contains($"127.0.0.1:{secondTcpPort}", html);
        // A host must not list itself.
        Assert.DoesNotContain("first-host", html);
    }

    [Theory]
    [InlineData(SpeedTestProtocol.Direction.Upload)]
    [InlineData(SpeedTestProtocol.Direction.Download)]
    public async Task Tcp_test_runs_against_the_hosts_server(SpeedTestProtocol.Direction direction)
    {
        var tcpPort = FreeTcpPort();
        using var host = Host("tcp-host", tcpPort, FreeUdpPort());
        var client = host.Services.GetRequiredService<SpeedTestClient>();
        var live = new List<ThroughputSample>();
        // A 1000 ms run, with SynchronousProgress collecting each sample so live holds every
        // sample once the call returns.
        var result = await client.RunAsync(new IPEndPoint(IPAddress.Loopback, tcpPort), direction, 1000,
            new SynchronousProgress(live), CancellationToken.None);

        Assert.Equal(direction, result.Direction);
        Assert.Equal(1000, result.DurationMs);
        Assert.True(result.TotalBytes > 0);
        // At least three samples must arrive within the one-second run.
        Assert.True(result.Samples.Count >= 3);
        Assert.Equal(result.Samples, live);
        // Total bits divided by one million, compared to three decimals; for example, 125,000,000
        // bytes gives 1000.
        Assert.Equal(result.TotalBytes * 8.0 / 1_000_000.0, result.AvgMbps, 3);
        // The peak must equal the highest sample.
        Assert.Equal(result.Samples.Max(s => s.Mbps), result.PeakMbps);
    }

    /// <summary>
    /// Each case carries one invalid argument and pins the exact message it throws.
    /// </summary>
    [Theory]
    [InlineData(@"C:\temp", 1024, "Target must be a UNC path, e.g. \\\\host\\share.")]
    [InlineData(@"\\fileserver\share", 0, "Test size must be greater than zero.")]
    public async Task Smb_test_rejects_a_local_path_and_a_size_not_above_zero(string sharePath, long size, string message)
    {
        using var host = Host("smb-host", FreeTcpPort(), FreeUdpPort());
        var smb = host.Services.GetRequiredService<SmbSpeedTestClient>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            smb.RunAsync(new SmbTestOptions(sharePath, null, null, size, TestDownload: true), null, CancellationToken.None));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task Discovery_ignores_itself_and_prunes_a_peer_gone_quiet()
    {
        var port = FreeUdpPort();
        // The short interval and one-second TTL let a peer be heard and then expire within
        // Eventually's five seconds.
        SpeedTestOptions Options(string name, int tcpPort) => new()
        {
            InstanceName = name, TcpPort = tcpPort, DiscoveryPort = port, AnnounceAddress = LoopbackBroadcast,
            AnnounceInterval = TimeSpan.FromMilliseconds(200), PeerTtl = TimeSpan.FromSeconds(1),
        };
        // The services are built directly rather than through a host, so the test controls start
        // and stop. Nothing listens on 40001 or 40002; the ports only travel in announcements.
        using var listener = new PeerDiscoveryService(Options("listener", 40001), NullLogger<PeerDiscoveryService>.Instance);
        using var speaker = new PeerDiscoveryService(Options("speaker", 40002), NullLogger<PeerDiscoveryService>.Instance);
        await listener.StartAsync(CancellationToken.None);
        await speaker.StartAsync(CancellationToken.None);

        await Eventually(listener.KnownPeers, peers => peers.Count > 0);
        // This extra wait spans several announcement intervals, so the snapshot would include the
        // listener's own announcements if they were not ignored.
        await Task.Delay(500);
        var heard = listener.KnownPeers();
        // Once the speaker stops announcing, the listener must drop it after the TTL passes.
        await speaker.StopAsync(CancellationToken.None);
        var afterSilence = await Eventually(listener.KnownPeers, peers => peers.Count == 0);
        await listener.StopAsync(CancellationToken.None);

        // A single peer shows the listener ignored its own broadcasts.
        var peer = Assert.Single(heard);
        Assert.Equal(("speaker", 40002, IPAddress.Loopback), (peer.InstanceName, peer.TcpPort, peer.Address));
        Assert.Empty(afterSilence);
    }

    [Theory]
    [InlineData("SPEEDTEST/1 UPLOAD 60000", true)]
    [InlineData("SPEEDTEST/2 UPLOAD 1000", false)]
    [InlineData("SPEEDTEST/1 SIDEWAYS 1000", false)]
    [InlineData("SPEEDTEST/1 DOWNLOAD 0", false)]
    [InlineData("SPEEDTEST/1 DOWNLOAD 60001", false)]
    public void Protocol_accepts_only_its_version_a_direction_and_up_to_sixty_seconds(string line, bool accepted)
    {
        // Only version 1, UPLOAD or DOWNLOAD, and a duration from 1 to 60000 pass; 0 and 60001
        // probe both bounds.
        Assert.Equal(accepted, SpeedTestProtocol.TryParseRequest(line, out _, out _));
    }

    /// <summary>Records each sample on the reporting thread, unlike <see cref="Progress{T}"/>.</summary>
    private sealed class SynchronousProgress(List<ThroughputSample> samples) : IProgress<ThroughputSample>
    {
        public void Report(ThroughputSample value)
        {
            // The lock guards the list in case Report is called from a thread other than the
            // test's.
            lock (samples) samples.Add(value);
        }
    }
}

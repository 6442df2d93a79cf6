/*
 * Serves the LAN throughput test as a background service listening on the configured TCP port on
 * all interfaces. Each accepted connection gets its own task, which reads one request line and
 * answers OK or an error line. It then drains an upload until the client closes its sending side,
 * or streams random data for a download. The session ends with a BYE line carrying the byte count.
 * If the port cannot be bound, the service logs the error and stops without retrying.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysAdminTools.Modules.LanSpeedTest.Services;

public sealed class SpeedTestServer : BackgroundService
{
    private readonly SpeedTestOptions _opts;
    private readonly ILogger<SpeedTestServer> _log;

    public SpeedTestServer(SpeedTestOptions opts, ILogger<SpeedTestServer> log)
    {
        _opts = opts;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Any, _opts.TcpPort);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            _log.LogError(ex, "SpeedTestServer failed to bind TCP {Port}", _opts.TcpPort);
            return;
        }
        _log.LogInformation("SpeedTestServer listening on tcp/*:{Port}", _opts.TcpPort);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                // Sessions are not awaited, so several tests can run at once; HandleAsync catches
                // its own exceptions, and shutdown reaches them through the shared stopping token.
                _ = Task.Run(() => HandleAsync(client, stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        // Captured before the try so every catch block can log the peer, or "?" when the endpoint
        // is unknown.
        var peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            client.NoDelay = true;
            // Disposes the client, and with it the connection, however the session ends.
            using var _ = client;
            using var stream = client.GetStream();

            var line = await ReadLineAsync(stream, ct);
            if (!SpeedTestProtocol.TryParseRequest(line, out var dir, out var durationMs))
            {
                await WriteLineAsync(stream, "ERR bad request", ct);
                return;
            }
            await WriteLineAsync(stream, "OK", ct);

            using var perTest = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the session at its duration plus 5 seconds, so a 10000 ms test is cut off after
            // 15 s if the client stalls.
            perTest.CancelAfter(TimeSpan.FromMilliseconds(durationMs) + TimeSpan.FromSeconds(5));

            var bytes = dir == SpeedTestProtocol.Direction.Upload
                ? await DrainAsync(stream, perTest.Token)
                : await StreamRandomAsync(stream, durationMs, perTest.Token);

            // Sent with no token so the closing line the client waits for is not cancelled by
            // shutdown or the per-test deadline.
            await WriteLineAsync(stream, $"BYE {bytes}", CancellationToken.None);
            _log.LogInformation("Speed test {Dir} from {Peer}: {Bytes} bytes in {Ms} ms",
                dir, peer, bytes, durationMs);
        }
        catch (OperationCanceledException) { }
        catch (IOException ex)
        {
            _log.LogDebug(ex, "Speed-test session with {Peer} ended (io)", peer);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Speed-test session with {Peer} failed", peer);
        }
    }

    /// <summary>Reads until the client closes its sending side after its own duration (the
    /// per-test deadline in <paramref name="ct"/> bounds a client that never does), so the server
    /// never closes on an upload still in flight.</summary>
    private static async Task<long> DrainAsync(NetworkStream s, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(SpeedTestProtocol.ChunkBytes);
        long total = 0;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var read = await s.ReadAsync(buf.AsMemory(0, buf.Length), ct);
                if (read == 0) break;
                total += read;
            }
            return total;
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    private static async Task<long> StreamRandomAsync(NetworkStream s, int durationMs, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(SpeedTestProtocol.ChunkBytes);
        // The chunk is filled with random bytes once and the same content is resent; the count
        // uses the full rented length.
        new Random().NextBytes(buf);
        long total = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            // Ends on the server's own clock; the per-test deadline bounds a write that blocks.
            while (sw.ElapsedMilliseconds < durationMs)
            {
                ct.ThrowIfCancellationRequested();
                await s.WriteAsync(buf.AsMemory(0, buf.Length), ct);
                total += buf.Length;
            }
            await s.FlushAsync(ct);
            return total;
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    private static async Task<string> ReadLineAsync(NetworkStream s, CancellationToken ct)
    {
        var sb = new StringBuilder(64);
        var b = new byte[1];
        // Same single-byte reader as the client's: it stops at a newline or end of stream, drops
        // carriage returns and caps the line at 257 characters, leaving later bytes unread.
        while (sb.Length <= 256)
        {
            int r = await s.ReadAsync(b.AsMemory(0, 1), ct);
            if (r == 0) break;
            if (b[0] == '\n') break;
            if (b[0] != '\r') sb.Append((char)b[0]);
        }
        return sb.ToString();
    }

    private static Task WriteLineAsync(NetworkStream s, string line, CancellationToken ct)
    {
        // Each line ends with a bare newline, the terminator both line readers stop on.
        var bytes = Encoding.ASCII.GetBytes(line + "\n");
        return s.WriteAsync(bytes, ct).AsTask();
    }
}

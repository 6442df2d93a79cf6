/*
 * Runs the client side of a LAN throughput test over one TCP connection. It sends a request line
 * and requires a reply starting with OK. It then writes or reads for the requested duration,
 * feeding each chunk's running total into TryEmitSample for progress, and finally waits briefly
 * for the server's closing line before summarizing. The request, the reply, the transfer and the
 * closing read must happen in that order on the same stream.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SysAdminTools.Modules.LanSpeedTest.Services;

public sealed class SpeedTestClient
{
    /// <summary>
    /// Width of a sampling bucket in milliseconds; TryEmitSample compares elapsed times divided by
    /// this value.
    /// </summary>
    private const int TickMs = 250;

    public async Task<SpeedTestResult> RunAsync(
        IPEndPoint peer,
        SpeedTestProtocol.Direction direction,
        int durationMs,
        IProgress<ThroughputSample> progress,
        CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(peer.Address, peer.Port, ct);
        tcp.NoDelay = true;
        using var stream = tcp.GetStream();

        var req = SpeedTestProtocol.FormatRequest(direction, durationMs);
        var reqBytes = Encoding.ASCII.GetBytes(req);
        await stream.WriteAsync(reqBytes, ct);

        // Any reply not starting with OK aborts before data moves, including an empty line from a
        // closed connection.
        var hdr = await ReadLineAsync(stream, ct);
        if (!hdr.StartsWith("OK"))
            throw new InvalidOperationException("Server rejected request: " + hdr);

        // Capacity guess of one sample per tick plus slack: 10000 ms gives 10000 / 250 + 4 = 44.
        var samples = new List<ThroughputSample>(durationMs / TickMs + 4);
        long total = direction == SpeedTestProtocol.Direction.Upload
            ? await UploadAsync(stream, durationMs, samples, progress, ct)
            : await DownloadAsync(stream, durationMs, samples, progress, ct);

        // The closing line gets at most 2 seconds, and any failure there, timeout included, is
        // ignored so a finished transfer still yields a result.
        try
        {
            using var byeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            byeCts.CancelAfter(TimeSpan.FromSeconds(2));
            await ReadLineAsync(stream, byeCts.Token);
        }
        catch { /* server may not send BYE; that's OK */ }

        // The average uses the requested duration, not the measured stopwatch time.
        return SpeedTestResult.FromSamples(direction, total, durationMs, samples);
    }

    private static async Task<long> UploadAsync(
        NetworkStream stream, int durationMs,
        List<ThroughputSample> samples, IProgress<ThroughputSample>? progress, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(SpeedTestProtocol.ChunkBytes);
        new Random().NextBytes(buf);
        long total = 0;
        long lastTickBytes = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.ElapsedMilliseconds < durationMs)
            {
                ct.ThrowIfCancellationRequested();
                // The whole rented buffer is written and counted, and the pool may return an array
                // larger than ChunkBytes.
                await stream.WriteAsync(buf.AsMemory(0, buf.Length), ct);
                total += buf.Length;
                lastTickBytes = TryEmitSample(sw, total, lastTickBytes, samples, progress);
            }
            await stream.FlushAsync(ct);
            // Tells the server the upload is over; it answers BYE once it has read everything.
            stream.Socket.Shutdown(SocketShutdown.Send);
            return total;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    private static async Task<long> DownloadAsync(
        NetworkStream stream, int durationMs,
        List<ThroughputSample> samples, IProgress<ThroughputSample>? progress, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(SpeedTestProtocol.ChunkBytes);
        long total = 0;
        long lastTickBytes = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.ElapsedMilliseconds < durationMs)
            {
                ct.ThrowIfCancellationRequested();
                var read = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct);
                // A zero-byte read means the server closed its side, ending the download early.
                if (read == 0) break;
                total += read;
                lastTickBytes = TryEmitSample(sw, total, lastTickBytes, samples, progress);
            }
            return total;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    private static long TryEmitSample(
        Stopwatch sw, long total, long lastTickBytes,
        List<ThroughputSample> samples, IProgress<ThroughputSample>? progress)
    {
        var elapsed = sw.ElapsedMilliseconds;
        // Emits at most one sample per bucket: a last sample at 260 ms and a current time of 490
        // ms both give bucket 1, so nothing is emitted until 500 ms.
        if (samples.Count > 0 && samples[^1].ElapsedMs / TickMs == elapsed / TickMs) return lastTickBytes;

        var bytesSinceLastTick = total - lastTickBytes;
        // The first sample is measured from the stopwatch start; with no time elapsed yet, nothing
        // is emitted and the next call tries again.
        var msSinceLastTick = elapsed - (samples.Count == 0 ? 0 : samples[^1].ElapsedMs);
        if (msSinceLastTick <= 0) return lastTickBytes;

        // For example, 3,276,800 bytes over 250 ms give 26.2144 Mbit / 0.25 s ≈ 104.9 Mbps.
        var mbps = (bytesSinceLastTick * 8.0) / 1_000_000.0 / (msSinceLastTick / 1000.0);
        var sample = new ThroughputSample(elapsed, mbps);
        samples.Add(sample);
        progress?.Report(sample);
        // The current total becomes the baseline for the next sample; the skip paths keep the old
        // baseline.
        return total;
    }

    private static async Task<string> ReadLineAsync(NetworkStream s, CancellationToken ct)
    {
        var sb = new StringBuilder(64);
        var b = new byte[1];
        // Reads a byte at a time so nothing past the newline is consumed; stops at a newline or
        // end of stream, drops carriage returns and caps the line at 257 characters.
        while (sb.Length <= 256)
        {
            int r = await s.ReadAsync(b.AsMemory(0, 1), ct);
            if (r == 0) break;
            if (b[0] == '\n') break;
            if (b[0] != '\r') sb.Append((char)b[0]);
        }
        return sb.ToString();
    }
}

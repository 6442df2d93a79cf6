/*
 * Measures write throughput and, optionally, read throughput to a Windows share by streaming a
 * temporary file of the requested size in 1 MiB chunks. RunAsync validates the target and, if
 * given credentials, opens a session on the share root. It then calls UploadAsync and
 * DownloadAsync in that order on the same path, because the download reads what the upload wrote.
 * Both transfers feed TryEmitSample, which turns running byte counts into Mbps samples at most
 * once per 250 ms window and reports each sample to the caller's progress. The file and the
 * session are cleaned up in a finally block whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using SysAdminTools.Core.Common;
using SysAdminTools.Platform.Windows.Network;

namespace SysAdminTools.Modules.LanSpeedTest.Services;

/// <summary>Args for an SMB throughput test against a Windows share.</summary>
public sealed record SmbTestOptions(
    string SharePath,        // \\host\share
    string? Username,        // optional; same domain\user form Windows accepts
    string? Password,
    long TotalBytes,         // bytes to write/read per direction
    bool TestDownload);

public sealed record SmbTestResult(
    SpeedTestResult Upload,
    SpeedTestResult? Download);

/// <summary>
/// Runs a write+read SMB throughput test against a UNC share.
///
/// Flow:
/// 1. If creds provided, open a <see cref="ShareConnection"/> session
///    on the share root.
/// 2. Write a temp file <c>.sat-speedtest-{guid}.tmp</c> in the share
///    path. Stream <c>TotalBytes</c> through, sampling every 250 ms.
/// 3. (Optional) Read the same file back. Samples again.
/// 4. Delete the temp file in a finally block — even on cancel.
/// 5. Release the auth session.
///
/// Returns a <see cref="SmbTestResult"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SmbSpeedTestClient
{
    /// <summary>
    /// Width of a sample window. A new sample is taken only after elapsed time crosses into a new
    /// multiple of this many milliseconds.
    /// </summary>
    private const int TickMs = 250;
    private const int ChunkBytes = 1024 * 1024;

    public async Task<SmbTestResult> RunAsync(
        SmbTestOptions opts,
        IProgress<ThroughputSample>? progress,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(opts.SharePath);
        if (!PathUtils.IsUnc(opts.SharePath))
            throw new InvalidOperationException("Target must be a UNC path, e.g. \\\\host\\share.");
        if (opts.TotalBytes <= 0)
            throw new InvalidOperationException("Test size must be greater than zero.");

        ShareConnection? conn = null;
        // A session is opened only when a username is given; otherwise the share is accessed under
        // the process's own identity. A null password is passed as an empty string.
        if (!string.IsNullOrWhiteSpace(opts.Username))
        {
            // ShareConnection expects the share root (\\host\share), not the inner path.
            var shareRoot = PathUtils.ExtractUncShareRoot(opts.SharePath)
                ?? throw new InvalidOperationException($"Couldn't determine the share root of '{opts.SharePath}'.");
            // Opened before the try block, so if this throws there is no file or session to clean
            // up.
            conn = ShareConnection.Open(shareRoot, opts.Username, opts.Password ?? "");
        }

        // A fresh name on every run keeps concurrent tests against the same share from touching
        // each other's files.
        var tempName = $".sat-speedtest-{Guid.NewGuid():N}.tmp";
        var filePath = Path.Combine(opts.SharePath, tempName);

        try
        {
            var upload = await UploadAsync(filePath, opts.TotalBytes, progress, ct);
            SpeedTestResult? download = null;
            if (opts.TestDownload)
                download = await DownloadAsync(filePath, progress, ct);
            return new SmbTestResult(upload, download);
        }
        finally
        {
            // Best-effort cleanup. If the destination share denied delete, the
            // file lingers.
            try { if (File.Exists(filePath)) File.Delete(filePath); } catch { }
            // Disposed after the delete, so the delete still runs while the session opened above
            // is active.
            conn?.Dispose();
        }
    }

    private static async Task<SpeedTestResult> UploadAsync(
        string filePath, long totalBytes,
        IProgress<ThroughputSample>? progress, CancellationToken ct)
    {
        // Rent may return an array larger than requested, so every write and read is sliced to at
        // most ChunkBytes.
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(ChunkBytes);
        // Filled only once, so every chunk written repeats these same bytes.
        FillPseudoRandom(buf);

        // Only a capacity estimate; the list grows if more samples arrive.
        var samples = new List<ThroughputSample>((int)(totalBytes / (ChunkBytes * 4)) + 8);
        long total = 0;
        long lastTickBytes = 0;
        // The stopwatch starts before the file is opened and is read after the flush, so open and
        // flush time count toward the duration.
        var sw = Stopwatch.StartNew();

        try
        {
            await using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write,
                FileShare.None, ChunkBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);

            while (total < totalBytes)
            {
                ct.ThrowIfCancellationRequested();
                var remaining = totalBytes - total;
                // The last chunk may be short. For 2.5 MiB, the writes are 1 MiB, 1 MiB and then
                // 512 KiB, so total ends exactly at totalBytes.
                var n = (int)Math.Min(ChunkBytes, remaining);
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                total += n;
                lastTickBytes = TryEmitSample(sw, total, lastTickBytes, samples, progress);
            }

            await fs.FlushAsync(ct);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }

        return SpeedTestResult.FromSamples(SpeedTestProtocol.Direction.Upload,
            totalBytes: total,
            durationMs: sw.ElapsedMilliseconds,
            samples: samples);
    }

    private static async Task<SpeedTestResult> DownloadAsync(
        string filePath,
        IProgress<ThroughputSample>? progress, CancellationToken ct)
    {
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(ChunkBytes);
        var samples = new List<ThroughputSample>(64);
        long total = 0;
        long lastTickBytes = 0;
        // As in the upload, the time to open the file counts toward the measured duration.
        var sw = Stopwatch.StartNew();

        try
        {
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, ChunkBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);
            int n;
            // Reads until end of file, so the reported byte count is the file's actual size rather
            // than TotalBytes.
            while ((n = await fs.ReadAsync(buf.AsMemory(0, ChunkBytes), ct)) > 0)
            {
                total += n;
                lastTickBytes = TryEmitSample(sw, total, lastTickBytes, samples, progress);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }

        return SpeedTestResult.FromSamples(SpeedTestProtocol.Direction.Download,
            totalBytes: total,
            durationMs: sw.ElapsedMilliseconds,
            samples: samples);
    }

    /// <summary>Emit a sample if at least one tick has elapsed since the last one.
    /// Returns the new lastTickBytes count.</summary>
    private static long TryEmitSample(
        Stopwatch sw, long total, long lastTickBytes,
        List<ThroughputSample> samples, IProgress<ThroughputSample>? progress)
    {
        var nowMs = sw.ElapsedMilliseconds;
        var nowTick = nowMs / TickMs;
        // The window index of the last sample, or -1 before any sample, so the first call emits a
        // sample unless no time has elapsed yet.
        var lastTickIndex = samples.Count == 0 ? -1 : samples[^1].ElapsedMs / TickMs;
        if (nowTick == lastTickIndex) return lastTickBytes;

        var bytesInWindow = total - lastTickBytes;
        var elapsedSinceLast = nowMs - (samples.Count == 0 ? 0 : samples[^1].ElapsedMs);
        if (elapsedSinceLast <= 0) return lastTickBytes;

        // Example: 4,194,304 bytes at 300 ms gives 33.55 Mbit / 0.3 s ≈ 111.8 Mbps. A call at 400
        // ms falls in the same window (both 400/250 and 300/250 give 1) and is skipped. A call at
        // 520 ms is in window 2 and measures the bytes moved since 300 ms over 220 ms.
        var mbits = bytesInWindow * 8.0 / 1_000_000.0;
        var mbps = mbits / (elapsedSinceLast / 1000.0);

        var sample = new ThroughputSample(nowMs, mbps);
        samples.Add(sample);
        progress?.Report(sample);
        // Returning total makes the next sample count only the bytes moved after this one.
        return total;
    }

    private static void FillPseudoRandom(byte[] buf)
    {
        Random.Shared.NextBytes(buf);
    }
}

/*
 * Defines the one-line ASCII request that client and server share, and the records that carry
 * throughput samples and the summarized result.
 */
namespace SysAdminTools.Modules.LanSpeedTest.Services;

public static class SpeedTestProtocol
{
    public const string Version = "SPEEDTEST/1";
    public const int ChunkBytes = 64 * 1024;
    public static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(60);

    public enum Direction { Upload, Download }

    /// <summary>
    /// For example, a 10-second download gives "SPEEDTEST/1 DOWNLOAD 10000" followed by a newline.
    /// </summary>
    public static string FormatRequest(Direction d, int durationMs)
        => $"{Version} {d.ToString().ToUpperInvariant()} {durationMs}\n";

    public static bool TryParseRequest(string? line, out Direction d, out int durationMs)
    {
        d = Direction.Upload;
        durationMs = 0;
        if (string.IsNullOrEmpty(line)) return false;
        // Needs exactly three space-separated fields after trimming; the direction matches
        // case-insensitively and the duration must be 1 to 60000 ms.
        var parts = line.Trim().Split(' ');
        if (parts.Length != 3) return false;
        if (parts[0] != Version) return false;
        if (!Enum.TryParse<Direction>(parts[1], ignoreCase: true, out var dir)) return false;
        if (!int.TryParse(parts[2], out var ms) || ms <= 0 || ms > MaxDuration.TotalMilliseconds) return false;
        d = dir; durationMs = ms;
        return true;
    }
}

public sealed record ThroughputSample(long ElapsedMs, double Mbps);

public sealed record SpeedTestResult(
    SpeedTestProtocol.Direction Direction,
    long TotalBytes,
    long DurationMs,
    double AvgMbps,
    double PeakMbps,
    IReadOnlyList<ThroughputSample> Samples)
{
    public static SpeedTestResult FromSamples(
        SpeedTestProtocol.Direction d, long totalBytes, long durationMs, IReadOnlyList<ThroughputSample> samples)
    {
        // Average in Mbps: 125,000,000 bytes in 10000 ms give 1000 Mbit / 10 s = 100. With no
        // samples, the peak falls back to this average.
        var avg = durationMs == 0 ? 0 : (totalBytes * 8.0) / 1_000_000.0 / (durationMs / 1000.0);
        var peak = samples.Count == 0 ? avg : samples.Max(s => s.Mbps);
        return new SpeedTestResult(d, totalBytes, durationMs, avg, peak, samples);
    }
}

namespace SysAdminTools.Platform.Windows.Diagnostics;

/// <summary>
/// Per-volume disk snapshot.
/// </summary>
public sealed record DiskInfo(string Name, string? Label, string? FileSystem, long TotalBytes, long FreeBytes)
{
    public long UsedBytes => TotalBytes - FreeBytes;

    /// <summary>
    /// Fraction used. Returns 0 for a zero-sized volume so the
    /// renderer doesn't have to special-case division.
    /// </summary>
    public double UsedFraction =>
        TotalBytes <= 0 ? 0.0 : (double)UsedBytes / TotalBytes;
}

namespace SysAdminTools.Core.Scanning;

/// <summary>Throttled snapshot pushed from the scanner to whatever is hosting it. Hosts
/// surface these to the user so they have a live readout of what the scanner is currently
/// working on.</summary>
public sealed record ScanProgress(
    Guid ScanId,
    ScanState State,
    long FilesScanned,
    long FoldersScanned,
    long BytesScanned,
    long SkippedCount,
    string? CurrentPath,
    long ElapsedMs);

public sealed record SkippedEntry(string Path, string Reason);

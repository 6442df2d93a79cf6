/*
 * Plain entity classes that AppDbContext maps to tables for saved scans. A Scan row holds a scan's
 * root, totals and outcome. ScanNode, ScanFile and ScanSkippedRecord rows each carry that scan's
 * Guid in ScanId. Folders and the scan itself use Guid keys, while file and skipped-path rows use
 * long keys.
 */
namespace SysAdminTools.Core.Data.Entities;

/// <summary>One saved scan: its root, totals and how it went.</summary>
public sealed class Scan
{
    public Guid Id { get; set; }
    public string ModuleId { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Nullable, so a scan row can be stored without a completion time, unlike StartedUtc.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
    public long DurationMs { get; set; }
    public long FileCount { get; set; }
    public long FolderCount { get; set; }
    public long TotalBytes { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
    public string? Name { get; set; }
    public string? Tags { get; set; }
    public string? OptionsJson { get; set; }
    public long SkippedCount { get; set; }
    public string? FailureMessage { get; set; }
}

/// <summary>One folder of a saved scan's tree.</summary>
public sealed class ScanNode
{
    public Guid Id { get; set; }
    public Guid ScanId { get; set; }
    /// <summary>
    /// Nullable Guid, so a folder row can exist with no parent node.
    /// </summary>
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public int Depth { get; set; }
    public long OwnBytes { get; set; }
    public long TotalBytes { get; set; }
    public long OwnFileCount { get; set; }
    public long TotalFileCount { get; set; }
    public long TotalFolderCount { get; set; }
}

/// <summary>One file of a saved scan; the database generates its key.</summary>
public sealed class ScanFile
{
    public long Id { get; set; }
    public Guid ScanId { get; set; }
    public Guid FolderId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Stored as raw tick counts rather than a DateTime column; the name says the ticks are UTC.
    /// </summary>
    public long LastWriteTimeUtcTicks { get; set; }
}

/// <summary>A path a saved scan skipped, with the reason.</summary>
public sealed class ScanSkippedRecord
{
    public long Id { get; set; }
    public Guid ScanId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

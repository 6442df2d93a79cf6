using System.Collections.Concurrent;
using System.Diagnostics;
using SysAdminTools.Core.Scanning;

namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// One scan in flight. The Scanner mutates <c>Root</c> tree on a worker
/// thread; the GUI polls <c>Snapshot()</c> to build a <see cref="ScanProgress"/>.
/// <see cref="Cts"/> cancels; <see cref="PauseGate"/> pauses.
/// </summary>
public sealed class FolderScan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public FolderScanOptions Options { get; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; internal set; }

    private ScanState _state;
    public ScanState State { get => _state; internal set => _state = value; }

    /// <summary>Sets <see cref="State"/> to <paramref name="value"/> only while it still is
    /// <paramref name="expected"/>, so a user's pause or cancel never overwrites the worker's end state.</summary>
    internal bool TrySetState(ScanState expected, ScanState value) =>
        Interlocked.CompareExchange(ref _state, value, expected) == expected;

    public FolderNode Root { get; }

    public long FilesScanned;
    public long FoldersScanned;
    public long BytesScanned;
    public ConcurrentBag<SkippedEntry> Skipped { get; } = new();
    public string? CurrentPath;

    public Stopwatch Stopwatch { get; } = new();
    public CancellationTokenSource Cts { get; } = new();
    public ManualResetEventSlim PauseGate { get; } = new(initialState: true);
    public string? FailureMessage { get; internal set; }

    public FolderScan(FolderScanOptions options)
    {
        Options = options;
        Root = new FolderNode(options.RootPath, options.RootPath, parent: null);
    }

    /// <summary>
    /// Reconstruct a FolderScan from a handoff payload. The Root tree is
    /// already materialized; counters and skipped bag are populated from
    /// the supplied values. Cancellation / pause fields are fresh and start
    /// in their default working state.
    /// </summary>
    public static FolderScan Rehydrate(
        Guid id,
        FolderScanOptions options,
        FolderNode root,
        DateTime startedUtc,
        DateTime? completedUtc,
        long durationMs,
        long fileCount,
        long folderCount,
        long bytes,
        IEnumerable<SkippedEntry> skipped,
        string? failureMessage)
    {
        var scan = new FolderScan(options, root) {
            Id = id,
            StartedUtc = startedUtc,
            CompletedUtc = completedUtc,
            FailureMessage = failureMessage,
            FilesScanned = fileCount,
            FoldersScanned = folderCount,
            BytesScanned = bytes,
            State = failureMessage is null ? ScanState.Completed : ScanState.Failed,
        };
        scan.RehydratedDurationMs = durationMs;
        foreach (var s in skipped) scan.Skipped.Add(s);
        return scan;
    }

    private FolderScan(FolderScanOptions options, FolderNode root)
    {
        Options = options;
        Root = root;
    }

    public long? RehydratedDurationMs { get; private set; }

    public long ElapsedMs => RehydratedDurationMs ?? Stopwatch.ElapsedMilliseconds;

    public ScanProgress Snapshot() => new(
        ScanId: Id,
        State: State,
        FilesScanned: Interlocked.Read(ref FilesScanned),
        FoldersScanned: Interlocked.Read(ref FoldersScanned),
        BytesScanned: Interlocked.Read(ref BytesScanned),
        SkippedCount: Skipped.Count,
        CurrentPath: CurrentPath,
        ElapsedMs: ElapsedMs);
}

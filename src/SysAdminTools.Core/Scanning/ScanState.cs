namespace SysAdminTools.Core.Scanning;

/// <summary>Where a scan is in its life.</summary>
public enum ScanState
{
    Running,
    Paused,
    Cancelling,
    Cancelled,
    Completed,
    Failed,
}

/// <summary>Pushes <see cref="ScanProgress"/> snapshots to whatever hosts the scanner.</summary>
public interface IScanProgressBroadcaster
{
    Task BroadcastAsync(ScanProgress progress, CancellationToken ct = default);
}

/*
 * Runs folder-size scans in the background and keeps every scan it starts or loads in a concurrent
 * dictionary keyed by scan id. Start registers a scan and hands it to RunAsync on the thread pool.
 * RunAsync may first open a share connection with a stored credential, then lists the root and
 * walks each root subfolder in parallel, recursing depth-first inside each branch while shared
 * counters are bumped with Interlocked. Pause, Resume and Cancel change the scan's state by
 * compare-and-set and drive its pause gate and cancellation token, which the walk checks on
 * entering each directory. A side loop pushes snapshots every 250 ms while the scan is live, a
 * last snapshot follows the terminal state, and completed or failed scans are saved through a
 * repository resolved from a fresh DI scope.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SysAdminTools.Core.Common;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Platform.Windows.Enumeration;
using SysAdminTools.Platform.Windows.Network;

namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// Singleton that owns the live state of every scan. Bridges the
/// pure-enumeration + tree code (Core/Platform) with Blazor Server: scans run
/// on background <see cref="Task.Run"/> threads, swallow exceptions into
/// <see cref="ScanState.Failed"/>, and broadcast progress snapshots through
/// the <see cref="IScanProgressBroadcaster"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FolderScanManager
{
    /// <summary>
    /// Holds scans started here and scans loaded by GetOrLoadAsync; nothing in this class removes
    /// an entry, so a scan id stays resolvable for the life of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FolderScan> _scans = new();
    private readonly IScanProgressBroadcaster _broadcaster;
    /// <summary>
    /// A new async scope is created for each repository or credential-store use and disposed right
    /// after that use.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<FolderScanManager> _log;

    /// <summary>
    /// Bare folder names compared case-insensitively by IsCloudSyncRootName; consulted only when
    /// SkipCloudSyncRoots is on.
    /// </summary>
    private static readonly string[] CloudSyncRootNames = new[]
    {
        "OneDrive", "Dropbox", "Google Drive", "GoogleDrive", "iCloudDrive",
        "iCloud Drive", "Box", "Box Sync", "Mega", "pCloud Drive"
    };

    public FolderScanManager(
        IScanProgressBroadcaster broadcaster,
        IServiceScopeFactory scopes,
        ILogger<FolderScanManager> log)
    {
        _broadcaster = broadcaster;
        _scopes = scopes;
        _log = log;
    }

    /// <summary>
    /// Looks only at registered scans and never touches the repository.
    /// </summary>
    public FolderScan? GetInMemory(Guid id)
        => _scans.TryGetValue(id, out var s) ? s : null;

    /// <summary>
    /// Returns the in-memory scan if still registered, otherwise hydrates from
    /// the repository and caches the result.
    /// </summary>
    public async Task<FolderScan?> GetOrLoadAsync(Guid id, CancellationToken ct = default)
    {
        // A registered scan wins over the stored copy, so a running scan is returned with its live
        // counters rather than its last save.
        if (_scans.TryGetValue(id, out var existing)) return existing;

        await using var scope = _scopes.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<ScanRepository>();
        var loaded = await repo.LoadAsync(id, ct);
        if (loaded is null) return null;
        // If two callers load the same id at once, GetOrAdd keeps whichever instance got in first,
        // so both get the same object.
        return _scans.GetOrAdd(id, loaded);
    }

    /// <summary>
    /// Copies the values into an array so callers can enumerate it while other scans are being
    /// added.
    /// </summary>
    public IReadOnlyCollection<FolderScan> All() => _scans.Values.ToArray();

    /// <param name="options">Scan configuration.</param>
    public FolderScan Start(FolderScanOptions options)
    {
        var scan = new FolderScan(options);
        _scans[scan.Id] = scan;
        // The scan is registered before its walk starts, so GetInMemory and Cancel see it at once;
        // the task is not awaited because RunAsync records failures on the scan itself.
        _ = Task.Run(() => RunAsync(scan));
        return scan;
    }

    public void Cancel(Guid id)
    {
        if (!_scans.TryGetValue(id, out var scan)) return;
        // Only a Running or Paused scan can move to Cancelling; for any other state, such as one
        // already stopping or finished, the call does nothing.
        if (!scan.TrySetState(ScanState.Running, ScanState.Cancelling)
            && !scan.TrySetState(ScanState.Paused, ScanState.Cancelling)) return;

        // Opening the gate first lets any walker parked on it resume and then meet the cancelled
        // token.
        scan.PauseGate.Set();
        scan.Cts.Cancel();
    }

    public void Pause(Guid id)
    {
        if (_scans.TryGetValue(id, out var scan) && scan.TrySetState(ScanState.Running, ScanState.Paused))
        {
            // Closing the gate blocks walkers only when they next enter a directory; the entries
            // of a directory already listed keep being processed.
            scan.PauseGate.Reset();
        }
    }

    public void Resume(Guid id)
    {
        if (_scans.TryGetValue(id, out var scan) && scan.TrySetState(ScanState.Paused, ScanState.Running))
        {
            scan.PauseGate.Set();
        }
    }

    private async Task RunAsync(FolderScan scan)
    {
        // State must be Running before the progress loop starts, because that loop exits as soon
        // as the state is not Running, Paused or Cancelling.
        scan.State = ScanState.Running;
        scan.Stopwatch.Start();
        var progressLoop = StartProgressLoop(scan);

        ShareConnection? share = null;

        try
        {
            share = await TryOpenShareAsync(scan);
            // The root is listed here rather than by WalkRecursive, so the root itself is not
            // added to FoldersScanned and its listing does not wait on the pause gate.
            var rootEntries = ReadDirectory(scan, scan.Root.FullPath);
            // Passing the token means a cancel that lands before the task starts surfaces as
            // OperationCanceledException in the catch below.
            await Task.Run(() => WalkParallel(scan, scan.Root, rootEntries), scan.Cts.Token);

            // Branch-level cancellations are swallowed inside WalkParallel, so the walk can return
            // normally after a cancel; the token then decides between Cancelled and Completed.
            if (scan.Cts.IsCancellationRequested)
            {
                scan.State = ScanState.Cancelled;
                _log.LogInformation("Scan {Id} cancelled after {Ms}ms", scan.Id, scan.Stopwatch.ElapsedMilliseconds);
            }
            else
            {
                scan.State = ScanState.Completed;
                _log.LogInformation("Scan {Id} completed: {Files} files, {Folders} folders, {Bytes} bytes in {Ms}ms",
                    scan.Id, scan.FilesScanned, scan.FoldersScanned, scan.BytesScanned, scan.Stopwatch.ElapsedMilliseconds);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when Parallel.ForEach or the Task.Run wrapper observes the token, or when
            // the credential lookup is cancelled.
            scan.State = ScanState.Cancelled;
        }
        catch (ShareConnectionException ex)
        {
            scan.State = ScanState.Failed;
            scan.FailureMessage = ex.Message;
            // Logged as a warning without the exception object, using the failure kind and share
            // root it carries.
            _log.LogWarning("Scan {Id} failed at share connect: {Kind} for {Share}", scan.Id, ex.Kind, ex.ShareRoot);
        }
        catch (Exception ex)
        {
            // This also catches the InvalidOperationException that TryOpenShareAsync throws when
            // no credential is stored, so that message becomes FailureMessage.
            scan.State = ScanState.Failed;
            scan.FailureMessage = ex.Message;
            _log.LogError(ex, "Scan {Id} failed", scan.Id);
        }
        finally
        {
            // The share connection stays open for the whole walk and is released here however the
            // walk ended.
            share?.Dispose();
            scan.Stopwatch.Stop();
            scan.CompletedUtc = DateTime.UtcNow;
            scan.CurrentPath = null;
            // State is already terminal, so the loop ends after its current delay; awaiting it
            // first means no loop push is still in flight when the final one goes out.
            await progressLoop;
            await Push(scan);

            // Cancelled scans are not saved; only Completed and Failed ones reach the repository.
            if (scan.State is ScanState.Completed or ScanState.Failed)
                await TryPersistAsync(scan);
        }
    }

    /// <summary>
    /// Looks up a stored credential for the server referenced by the scan
    /// root and opens a share connection with it. Returns null when the user
    /// has opted out (use service account) or the root isn't a UNC path.
    /// Throws <see cref="InvalidOperationException"/> when the user asked for
    /// stored credentials but none exists for that server — the caller
    /// surfaces a clear failure rather than silently scanning as the service
    /// account.
    /// </summary>
    private async Task<ShareConnection?> TryOpenShareAsync(FolderScan scan)
    {
        // Returning null means the walk runs under the service account.
        if (!scan.Options.UseStoredCredentials) return null;
        var shareRoot = PathUtils.ExtractUncShareRoot(scan.Options.RootPath);
        var server = PathUtils.ExtractUncServer(scan.Options.RootPath);
        // A root the UNC helpers cannot split into share root and server gets no connection, even
        // when stored credentials were requested.
        if (shareRoot is null || server is null) return null;

        await using var scope = _scopes.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<CredentialStore>();
        var resolved = await store.ResolveAsync(server, scan.Cts.Token);
        if (resolved is null)
            throw new InvalidOperationException(
                $"No stored credential for '{server}'. Save one under Credentials, or uncheck 'Use stored credentials' to scan as the service account.");

        // The caller owns the returned connection and disposes it in RunAsync's finally block.
        return ShareConnection.Open(shareRoot, resolved.FullUsername, resolved.Password);
    }

    private async Task TryPersistAsync(FolderScan scan)
    {
        // Every exception is logged and dropped, so a failed save never changes the scan's final
        // state or escapes RunAsync's finally.
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetRequiredService<ScanRepository>();
            await repo.SaveAsync(scan, null);
            _log.LogInformation("Saved scan {Id} to DB", scan.Id);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist scan {Id}", scan.Id);
        }
    }

    /// <summary>
    /// Two-stage parallelism: enumerate the root's immediate children, then
    /// fire a <see cref="Parallel.ForEach{TSource}(IEnumerable{TSource}, ParallelOptions, Action{TSource})"/>
    /// over those subdirectories so heavy directories don't block on
    /// single-threaded recursion.
    /// </summary>
    private void WalkParallel(FolderScan scan, FolderNode rootNode, List<FileEntry> rootEntries)
    {
        // Root files are recorded on this thread and only subfolders go to the parallel stage.
        // Example: a root with 3 subfolders and 2 files adds 3 to FoldersScanned and 2 to
        // FilesScanned before any branch starts.
        var subdirs = new List<(FolderNode Node, string FullPath)>();
        foreach (var entry in rootEntries)
        {
            if (entry.IsDirectory)
            {
                if (ShouldSkipDir(scan, entry)) continue;
                var childNode = rootNode.AddSubfolder(entry.Name, entry.FullPath);
                subdirs.Add((childNode, entry.FullPath));
                // The counters are shared with the parallel branches and the progress loop, hence
                // Interlocked even in this single-threaded loop.
                Interlocked.Increment(ref scan.FoldersScanned);
            }
            else
            {
                if (ShouldSkipFile(scan, entry)) continue;
                rootNode.AddFile(new FileLeaf(entry.Name, entry.FullPath, entry.Size, entry.LastWriteTimeUtcTicks));
                Interlocked.Increment(ref scan.FilesScanned);
                Interlocked.Add(ref scan.BytesScanned, entry.Size);
            }
        }

        // MaxDegreeOfParallelism caps concurrent branches, 8 by default in the options; each
        // branch is one root subfolder walked entirely by one thread, so a single huge subfolder
        // gets no extra parallelism.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = scan.Options.MaxDegreeOfParallelism,
            CancellationToken = scan.Cts.Token
        };

        Parallel.ForEach(subdirs, options, dir =>
        {
            try
            {
                // Each branch adds only to nodes it creates under its own subfolder, because the
                // root node was filled before the loop started.
                WalkRecursive(scan, dir.Node);
            }
            catch (OperationCanceledException)
            {
                // Stop the sub-walk; cancellation is observed by the caller.
            }
        });
    }

    private void WalkRecursive(FolderScan scan, FolderNode node)
    {
        // Honour pause + cancel between directories.
        scan.PauseGate.Wait(scan.Cts.Token);
        // Cancel opens the gate as part of stopping, so a walker released by it must still check
        // the token here.
        scan.Cts.Token.ThrowIfCancellationRequested();

        // Surface the directory we're currently inside. Cheap write — read
        // by the progress loop every 250 ms.
        scan.CurrentPath = node.FullPath;

        // A directory's whole listing is read before any child is recursed into, so each level of
        // the current path keeps its list in memory and recursion depth equals folder depth.
        List<FileEntry> entries = ReadDirectory(scan, node.FullPath);
        foreach (var entry in entries)
        {
            // Checking per entry lets a cancel stop inside a large directory instead of after it.
            scan.Cts.Token.ThrowIfCancellationRequested();

            if (entry.IsDirectory)
            {
                if (ShouldSkipDir(scan, entry)) continue;
                var child = node.AddSubfolder(entry.Name, entry.FullPath);
                Interlocked.Increment(ref scan.FoldersScanned);
                // Depth-first: a subfolder's whole tree is walked before the next sibling entry is
                // handled.
                WalkRecursive(scan, child);
            }
            else
            {
                if (ShouldSkipFile(scan, entry)) continue;
                node.AddFile(new FileLeaf(entry.Name, entry.FullPath, entry.Size, entry.LastWriteTimeUtcTicks));
                Interlocked.Increment(ref scan.FilesScanned);
                Interlocked.Add(ref scan.BytesScanned, entry.Size);
            }
        }
    }

    private static List<FileEntry> ReadDirectory(FolderScan scan, string path)
    {
        var list = new List<FileEntry>();
        // Non-Completed outcomes are recorded against the directory being listed, not an entry,
        // and add nothing to the returned list.
        foreach (var (entry, outcome) in FastFileEnumerator.EnumerateWithOutcome(path, scan.Cts.Token))
        {
            switch (outcome)
            {
                case FastFileEnumerator.Outcome.Completed:
                    list.Add(entry);
                    break;
                case FastFileEnumerator.Outcome.AccessDenied:
                    scan.Skipped.Add(new SkippedEntry(path, "Access denied"));
                    break;
                case FastFileEnumerator.Outcome.PathNotFound:
                    scan.Skipped.Add(new SkippedEntry(path, "Path not found"));
                    break;
                case FastFileEnumerator.Outcome.UnknownError:
                    scan.Skipped.Add(new SkippedEntry(path, "Enumeration error"));
                    break;
            }
        }
        return list;
    }

    private static bool ShouldSkipDir(FolderScan scan, in FileEntry entry)
    {
        // The link check runs first, so a link that is also a cloud root or excluded path is
        // reported as a link; when links are followed they are walked like ordinary folders.
        if (entry.IsDirectoryLink && !scan.Options.FollowReparsePoints)
        {
            scan.Skipped.Add(new SkippedEntry(
                entry.FullPath,
                $"Directory link (tag 0x{entry.ReparseTag:X}) — toggle 'Follow reparse points' to include"));
            return true;
        }

        // Both cloud rules apply to every directory the walk reaches, not only the root's
        // children.
        if (scan.Options.SkipCloudSyncRoots)
        {
            // Rule 1: cloud placeholder, even outside the named sync roots.
            // Catches nested placeholders deep inside a normal walk.
            if (entry.IsCloudPlaceholder)
            {
                scan.Skipped.Add(new SkippedEntry(
                    entry.FullPath,
                    $"Cloud placeholder (tag 0x{entry.ReparseTag:X}) — uncheck 'Skip cloud sync roots' to walk"));
                return true;
            }

            // Rule 2: top-level cloud sync root, matched on the bare folder
            // name so it works regardless of the user's drive/profile.
            if (IsCloudSyncRootName(entry.Name))
            {
                scan.Skipped.Add(new SkippedEntry(
                    entry.FullPath,
                    $"Cloud sync root ({entry.Name}) — uncheck 'Skip cloud sync roots' to walk"));
                return true;
            }
        }

        var excluded = scan.Options.ExcludedPaths;
        if (excluded is { Count: > 0 })
        {
            foreach (var pattern in excluded)
            {
                if (string.IsNullOrWhiteSpace(pattern)) continue;
                // A pattern names a folder: it and what lies under it, not a sibling whose name
                // only starts the same.
                var folder = Path.EndsInDirectorySeparator(pattern) ? pattern : pattern + Path.DirectorySeparatorChar;
                // Example: pattern C:\Data gives folder C:\Data\; C:\Data matches by equality,
                // C:\Data\Logs by prefix, and C:\Database matches neither. The prefix branch
                // matters when the root lies below the pattern, since children of an excluded
                // folder are otherwise never reached.
                if (entry.FullPath.Equals(pattern, StringComparison.OrdinalIgnoreCase)
                    || entry.FullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    scan.Skipped.Add(new SkippedEntry(entry.FullPath, $"Excluded by user pattern '{pattern}'"));
                    return true;
                }
            }
        }

        // Hidden and system checks run last, so a folder that also matches an earlier rule is
        // reported under that earlier reason.
        if (entry.IsHidden && !scan.Options.IncludeHidden)
        {
            scan.Skipped.Add(new SkippedEntry(entry.FullPath, "Hidden folder"));
            return true;
        }
        if (entry.IsSystem && !scan.Options.IncludeSystem)
        {
            scan.Skipped.Add(new SkippedEntry(entry.FullPath, "System folder"));
            return true;
        }

        return false;
    }

    private static bool IsCloudSyncRootName(string name)
    {
        // " - " tail catches "OneDrive - <organisation>" (business tenants
        // append the org after " - ") without false-matching plain
        // "OneDriveBackup".
        foreach (var r in CloudSyncRootNames)
        {
            // Example: "Dropbox" and "Box Sync" match exactly, "OneDrive - Team" matches the tail
            // form, and "Boxes" matches nothing.
            if (name.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith(r + " - ", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool ShouldSkipFile(FolderScan scan, in FileEntry entry)
    {
        // Skipped files get no Skipped entry and add nothing to FilesScanned or BytesScanned,
        // unlike skipped folders, which are listed with a reason.
        if (entry.IsHidden && !scan.Options.IncludeHidden) return true;
        if (entry.IsSystem && !scan.Options.IncludeSystem) return true;
        return false;
    }

    private async Task StartProgressLoop(FolderScan scan)
    {
        try
        {
            // Pushes first and then waits, so the first snapshot goes out as soon as the scan
            // starts; a terminal state ends the loop within one 250 ms delay.
            while (scan.State is ScanState.Running or ScanState.Paused or ScanState.Cancelling)
            {
                await Push(scan);
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
        catch
        {
            // Swallow — never fail the scan because a snapshot push threw.
        }
    }

    private async Task Push(FolderScan scan)
    {
        try
        {
            // Snapshot() is inside the try as well, so a failure while taking the snapshot is
            // dropped the same way as a send failure.
            await _broadcaster.BroadcastAsync(scan.Snapshot()).ConfigureAwait(false);
        }
        catch
        {
            // Broadcaster failures shouldn't surface as scan failures.
        }
    }
}

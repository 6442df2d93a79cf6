namespace SysAdminTools.Core.Scanning;

/// <summary>
/// Mutable disk-tree node. The scanner populates these bottom-up so the UI can do size-lookup
/// O(1). Files are stored as flat rows because the largest-files leaderboard consumes them
/// independent of their position in the tree.
/// </summary>
public sealed class FolderNode
{
    private readonly object _lock = new();

    public FolderNode(string name, string fullPath, FolderNode? parent)
    {
        Name = name;
        FullPath = fullPath;
        Parent = parent;
    }

    public string Name { get; }
    public string FullPath { get; }
    public FolderNode? Parent { get; }
    public List<FolderNode> Folders { get; } = new();
    public List<FileLeaf> Files { get; } = new();

    public long OwnBytes { get; private set; }
    public int OwnFileCount { get; private set; }
    public long TotalBytes { get; private set; }
    public long TotalFileCount { get; private set; }
    public long TotalFolderCount { get; private set; }

    /// <summary>Caller is the scanner's per-thread visitor. Lock is required because the
    /// thread-pool parallel walk can complete two siblings simultaneously.</summary>
    public void AddFile(FileLeaf file)
    {
        lock (_lock)
        {
            Files.Add(file);
            OwnBytes += file.Size;
            OwnFileCount++;
        }
        BubbleUp(file.Size, fileDelta: 1, folderDelta: 0);
    }

    public FolderNode AddSubfolder(string name, string fullPath)
    {
        var node = new FolderNode(name, fullPath, this);
        lock (_lock) { Folders.Add(node); }
        BubbleUp(bytes: 0, fileDelta: 0, folderDelta: 1);
        return node;
    }

    private void BubbleUp(long bytes, long fileDelta, long folderDelta)
    {
        for (var n = this; n is not null; n = n.Parent)
        {
            lock (n._lock)
            {
                n.TotalBytes += bytes;
                n.TotalFileCount += fileDelta;
                n.TotalFolderCount += folderDelta;
            }
        }
    }

    // Snapshot accessors -------------------------------------------------
    // The scanner populates nodes from a thread-pool while callers enumerate them for
    // reporting. Without these snapshots, callers iterate the live collections and can
    // intermittently see the "Collection was modified; enumeration operation may not execute"
    // InvalidOperationException if the visitor is still adding subfolders/files.

    /// <summary>Returns a point-in-time copy of the immediate subfolders. Safe to enumerate
    /// while the scanner is still populating the node.</summary>
    public IReadOnlyList<FolderNode> SnapshotFolders()
    {
        lock (_lock) { return Folders.ToArray(); }
    }

    /// <summary>Returns a point-in-time copy of the immediate file leaves.</summary>
    public IReadOnlyList<FileLeaf> SnapshotFiles()
    {
        lock (_lock) { return Files.ToArray(); }
    }

    /// <summary>Iterates the whole subtree, taking a snapshot before recursing so the
    /// scanner can keep populating while the report is being computed.</summary>
    public IEnumerable<FolderNode> EnumerateAllFolders()
    {
        var stack = new Stack<FolderNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            foreach (var c in n.SnapshotFolders()) stack.Push(c);
        }
    }

    public IEnumerable<FileLeaf> EnumerateAllFiles()
    {
        foreach (var folder in EnumerateAllFolders())
            foreach (var file in folder.SnapshotFiles())
                yield return file;
    }

    /// <summary>Reconstruct a node from a freshly hydrated persistence row. Parent/child
    /// wiring is done by the caller so the full tree can be sealed atomically.</summary>
    public static FolderNode Rehydrate(string name, string fullPath, FolderNode? parent,
        long ownBytes, long totalBytes,
        long ownFileCount, long totalFileCount, long totalFolderCount)
    {
        return new FolderNode(name, fullPath, parent)
        {
            OwnBytes = ownBytes,
            TotalBytes = totalBytes,
            OwnFileCount = (int)ownFileCount,
            TotalFileCount = totalFileCount,
            TotalFolderCount = totalFolderCount,
        };
    }

    public void AttachRehydratedChild(FolderNode child) => Folders.Add(child);
    public void AttachRehydratedFile(FileLeaf file) => Files.Add(file);
}

public readonly record struct FileLeaf(string Name, string FullPath, long Size, long LastWriteTimeUtcTicks);

/*
 * Saves a completed folder scan to SQLite and rebuilds it later. A save writes the Scans row, then
 * every folder node in breadth-first order, then the files under each folder, then the skipped
 * paths, all on the EF context's own connection in one transaction. Folder rows get new GUIDs at
 * save time, and the file rows point at those GUIDs. A load reads the rows back, orders folders by
 * depth so every parent exists before its children, and reattaches files by folder id. Listing,
 * renaming and metadata reads go through EF Core, while save and delete send raw SQL.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SysAdminTools.Core.Data;
using SysAdminTools.Core.Data.Entities;
using SysAdminTools.Core.Scanning;

namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// Persists full-fidelity scan trees (every node + every file) plus metadata.
///
/// The tree is written with parameterised multi-row INSERTs inside a single
/// transaction. EF Core's change tracker collapses when inserting thousands
/// of tracked entities; driving SQLite directly avoids that.
/// </summary>
public sealed class ScanRepository
{
    // SQLite's hard cap is 32,766 bound parameters per command.
    // 11 params/row × 500 = 5_500 → comfortably under the limit.
    private const int FolderBatch  = 500;
    /// <summary>
    /// Files bind 5 parameters per row, so a full batch is 2,500 parameters.
    /// </summary>
    private const int FileBatch    = 500;
    /// <summary>
    /// Skipped records bind 3 parameters per row, so a full batch is 1,500 parameters.
    /// </summary>
    private const int SkippedBatch = 500;

    /// <summary>
    /// The context is the only state here; the raw-SQL paths also borrow its underlying connection.
    /// </summary>
    private readonly AppDbContext _db;
    public ScanRepository(AppDbContext db) => _db = db;

    /// <summary>GUIDs are stored as uppercase text so every write uses the same string form.</summary>
    private static string IdText(Guid id) => id.ToString().ToUpperInvariant();

    // ──────────────────────────── Save

    /// <summary>Persists the full-fidelity tree via hand-rolled SQL inside one transaction.
    /// The scan row is INSERTed first; then folders; then files; then skipped entries.</summary>
    public async Task<Guid> SaveAsync(FolderScan scan, string? name, CancellationToken ct = default)
    {
        // The cast holds only if the context is configured for SQLite. The connection is opened
        // here if EF has not opened it yet.
        var conn = (SqliteConnection)_db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(ct);

        // Every INSERT below sets this transaction on its command. If anything throws before
        // Commit, disposing the transaction in the finally block discards the partial scan.
        var tx = conn.BeginTransaction();
        try
        {
            // The header's totals and counts are taken from the root node's aggregates, not
            // counted again here.
            var meta = new Scan
            {
                Id = scan.Id,
                ModuleId = "folder-size",
                RootPath = scan.Root.FullPath,
                StartedUtc = scan.StartedUtc,
                CompletedUtc = scan.CompletedUtc,
                DurationMs = scan.Stopwatch.ElapsedMilliseconds,
                FileCount = scan.Root.TotalFileCount,
                FolderCount = scan.Root.TotalFolderCount,
                TotalBytes = scan.Root.TotalBytes,
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Name = name,
                OptionsJson = JsonSerializer.Serialize(scan.Options),
                SkippedCount = scan.Skipped.Count,
                FailureMessage = scan.FailureMessage
            };

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Tags is always written as NULL. The other values are bound by name below.
                cmd.CommandText = @"
                INSERT INTO Scans (Id, ModuleId, RootPath, StartedUtc, CompletedUtc, DurationMs,
                                   FileCount, FolderCount, TotalBytes, MachineName, UserName,
                                   Name, Tags, OptionsJson, SkippedCount, FailureMessage)
                VALUES ($id, $mod, $root, $started, $completed, $dur,
                        $files, $folders, $bytes, $machine, $user,
                        $name, NULL, $opts, $skipped, $fail);";
                cmd.Parameters.AddWithValue("$id", IdText(meta.Id));
                cmd.Parameters.AddWithValue("$mod", meta.ModuleId);
                cmd.Parameters.AddWithValue("$root", meta.RootPath);
                // The "o" round-trip format keeps the full DateTime precision and Kind in the
                // stored text.
                cmd.Parameters.AddWithValue("$started", meta.StartedUtc.ToString("o"));
                // An unfinished scan has no completion time and is stored as NULL.
                cmd.Parameters.AddWithValue("$completed", meta.CompletedUtc?.ToString("o") ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$dur", meta.DurationMs);
                cmd.Parameters.AddWithValue("$files", meta.FileCount);
                cmd.Parameters.AddWithValue("$folders", meta.FolderCount);
                cmd.Parameters.AddWithValue("$bytes", meta.TotalBytes);
                cmd.Parameters.AddWithValue("$machine", meta.MachineName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$user", meta.UserName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$name", meta.Name ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$opts", meta.OptionsJson ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$skipped", meta.SkippedCount);
                cmd.Parameters.AddWithValue("$fail", meta.FailureMessage ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Folders must be written before files, because each file row carries the GUID
            // assigned to its folder in this step.
            await SaveFoldersAndFilesAsync(conn, tx, scan, ct);
            await SaveSkippedAsync(conn, tx, scan, ct);

            tx.Commit();
            // The returned id is the scan's own id; no new id is created for the header row.
            return scan.Id;
        }
        finally
        {
            tx?.Dispose();
        }
    }

    private static async Task SaveFoldersAndFilesAsync(SqliteConnection conn, SqliteTransaction tx,
        FolderScan scan, CancellationToken ct)
    {
        // ScanNodes -- BFS so parents are known before children.
        var folderQueue = new List<(FolderNode node, Guid assignedId, Guid? parentId, int depth)>();
        // Nodes are keyed by object identity, so two nodes that compare as equal still get
        // separate ids.
        var folderIds = new Dictionary<FolderNode, Guid>(ReferenceEqualityComparer.Instance);

        // The root's row id is a fresh GUID unrelated to scan.Id. Every save creates new node ids.
        var rootId = Guid.NewGuid();
        folderIds[scan.Root] = rootId;
        folderQueue.Add((scan.Root, rootId, null, 0));

        // The list doubles as the BFS queue: children appended inside the loop are visited later,
        // because Count is re-read on each pass. A parent's row therefore always comes before its
        // children's rows.
        for (int i = 0; i < folderQueue.Count; i++)
        {
            var (node, _, _, depth) = folderQueue[i];
            foreach (var child in node.SnapshotFolders())
            {
                var childId = Guid.NewGuid();
                folderIds[child] = childId;
                // The parent's id is already in folderIds, because each node is registered before
                // it is queued.
                folderQueue.Add((child, childId, folderIds[node], depth + 1));
            }
        }

        for (int offset = 0; offset < folderQueue.Count; offset += FolderBatch)
        {
            // For example, 1,234 folders give batches of 500, 500 and 234 rows.
            int n = Math.Min(FolderBatch, folderQueue.Count - offset);
            await ExecuteBatchAsync(conn, tx, n, ct,
                prefix: "INSERT INTO ScanNodes (Id, ScanId, ParentId, Name, FullPath, Depth, OwnBytes, TotalBytes, OwnFileCount, TotalFileCount, TotalFolderCount) VALUES ",
                rowTemplate: "($id{0}, $scan{0}, $par{0}, $name{0}, $path{0}, $dep{0}, $own{0}, $tot{0}, $ofc{0}, $tfc{0}, $tdc{0})",
                bindRow: (cmd, k) =>
                {
                    // k is the row's position within this batch, and offset + k is its position in
                    // the whole queue.
                    var (node, assignedId, parentId, depth) = folderQueue[offset + k];
                    cmd.Parameters.AddWithValue($"$id{k}", IdText(assignedId));
                    cmd.Parameters.AddWithValue($"$scan{k}", IdText(scan.Id));
                    cmd.Parameters.AddWithValue($"$par{k}", parentId.HasValue ? (object)IdText(parentId.Value) : DBNull.Value);
                    cmd.Parameters.AddWithValue($"$name{k}", node.Name);
                    cmd.Parameters.AddWithValue($"$path{k}", node.FullPath);
                    cmd.Parameters.AddWithValue($"$dep{k}", depth);
                    cmd.Parameters.AddWithValue($"$own{k}", node.OwnBytes);
                    cmd.Parameters.AddWithValue($"$tot{k}", node.TotalBytes);
                    cmd.Parameters.AddWithValue($"$ofc{k}", node.OwnFileCount);
                    cmd.Parameters.AddWithValue($"$tfc{k}", node.TotalFileCount);
                    cmd.Parameters.AddWithValue($"$tdc{k}", node.TotalFolderCount);
                });
        }

        // Files -- iterate snapshots and flush when full.
        var buffer = new List<(Guid folderId, FileLeaf leaf)>(FileBatch);
        // This local function captures buffer. It runs whenever the buffer reaches FileBatch and
        // once more at the end. For example, 1,203 files flush as 500, 500 and 203 rows.
        async Task FlushAsync()
        {
            // This check stops the final call from building an INSERT with no rows.
            if (buffer.Count == 0) return;
            await ExecuteBatchAsync(conn, tx, buffer.Count, ct,
                prefix: "INSERT INTO ScanFiles (ScanId, FolderId, Name, Size, LastWriteTimeUtcTicks) VALUES ",
                rowTemplate: "($scan{0}, $folder{0}, $name{0}, $size{0}, $ticks{0})",
                bindRow: (cmd, k) =>
                {
                    var (folderId, leaf) = buffer[k];
                    cmd.Parameters.AddWithValue($"$scan{k}", IdText(scan.Id));
                    cmd.Parameters.AddWithValue($"$folder{k}", IdText(folderId));
                    cmd.Parameters.AddWithValue($"$name{k}", leaf.Name);
                    cmd.Parameters.AddWithValue($"$size{k}", leaf.Size);
                    cmd.Parameters.AddWithValue($"$ticks{k}", leaf.LastWriteTimeUtcTicks);
                });
            // The buffer is cleared only after the batch succeeds, so k always indexes rows 0 to
            // Count-1 of the current batch.
            buffer.Clear();
        }

        // Files are grouped in the same breadth-first folder order, each tagged with the id its
        // folder got above.
        foreach (var (node, folderId, _, _) in folderQueue)
        {
            foreach (var leaf in node.SnapshotFiles())
            {
                buffer.Add((folderId, leaf));
                if (buffer.Count >= FileBatch)
                    await FlushAsync();
            }
        }
        await FlushAsync();
    }

    private static async Task SaveSkippedAsync(SqliteConnection conn, SqliteTransaction tx,
        FolderScan scan, CancellationToken ct)
    {
        // ToArray takes a fixed copy, so offset + k indexes a stable array while the batches run.
        var skipped = scan.Skipped.ToArray();
        for (int offset = 0; offset < skipped.Length; offset += SkippedBatch)
        {
            int n = Math.Min(SkippedBatch, skipped.Length - offset);
            await ExecuteBatchAsync(conn, tx, n, ct,
                prefix: "INSERT INTO ScanSkippedRecords (ScanId, Path, Reason) VALUES ",
                rowTemplate: "($scan{0}, $path{0}, $reason{0})",
                bindRow: (cmd, k) =>
                {
                    var s = skipped[offset + k];
                    cmd.Parameters.AddWithValue($"$scan{k}", IdText(scan.Id));
                    cmd.Parameters.AddWithValue($"$path{k}", s.Path);
                    cmd.Parameters.AddWithValue($"$reason{k}", s.Reason);
                });
        }
    }

    /// <summary>One multi-row INSERT. `rowTemplate` is the per-row column list with `{0}` as
    /// the zero-based row offset; `bindRow` adds the parameters for that row.</summary>
    private static async Task ExecuteBatchAsync(SqliteConnection conn, SqliteTransaction tx,
        int count, CancellationToken ct,
        string prefix, string rowTemplate, Action<SqliteCommand, int> bindRow)
    {
        // For count 2 and the skipped template, the built SQL is "INSERT INTO ScanSkippedRecords
        // (ScanId, Path, Reason) VALUES ($scan0, $path0, $reason0), ($scan1, $path1, $reason1);".
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        var sb = new StringBuilder(prefix);
        for (int k = 0; k < count; k++)
        {
            if (k > 0) sb.Append(", ");
            // string.Format replaces only {0}, so templates must not contain any other braces.
            sb.Append(string.Format(rowTemplate, k));
        }
        sb.Append(';');
        cmd.CommandText = sb.ToString();
        // Parameters are bound after the whole text is built. bindRow must use the same suffix k
        // that the template produced for that row.
        for (int k = 0; k < count; k++)
            bindRow(cmd, k);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ──────────────────────────── List / meta

    public async Task<IReadOnlyList<Scan>> ListAsync(string moduleId, CancellationToken ct = default)
        => await _db.Scans.Where(s => s.ModuleId == moduleId)
                          .OrderByDescending(s => s.StartedUtc)
                          .ToListAsync(ct);

    /// <summary>
    /// Returns null when no Scans row has this id.
    /// </summary>
    public async Task<Scan?> GetMetaAsync(Guid scanId, CancellationToken ct = default)
        => await _db.Scans.FirstOrDefaultAsync(s => s.Id == scanId, ct);

    // ──────────────────────────── Load

    /// <summary>Lightweight load: only the ScanNodes rows of a scan are read — total sizes
    /// and counts are already on each row, so the file table is not touched.</summary>
    public async Task<IReadOnlyList<ScanNode>> LoadFoldersAsync(Guid scanId, CancellationToken ct = default)
        => await _db.ScanNodes.Where(n => n.ScanId == scanId).ToListAsync(ct);

    /// <summary>
    /// Returns null if the header is missing, if it has no folder rows, or if no parentless root
    /// row is found.
    /// </summary>
    public async Task<FolderScan?> LoadAsync(Guid scanId, CancellationToken ct = default)
    {
        // Meta
        var meta = await GetMetaAsync(scanId, ct);
        if (meta is null) return null;

        // Folder nodes, ordered so the root is processed first (Depth = 0).
        var folders = await _db.ScanNodes.Where(n => n.ScanId == scanId)
                                         .OrderBy(n => n.Depth).ToListAsync(ct);
        // A header with no folder rows cannot be rebuilt into a tree, so the method returns null.
        if (folders.Count == 0) return null;

        // Files: all of them. We rehydrate them into the matching FolderNode.
        var files = await _db.ScanFiles.Where(f => f.ScanId == scanId).ToListAsync(ct);
        var skipped = await _db.ScanSkippedRecords.Where(s => s.ScanId == scanId).ToListAsync(ct);

        // Rebuild the FolderNode tree. ScanNode.Id is the persisted GUID and is used as
        // the dictionary key; the freshly-minted FolderNode object becomes the value.
        var nodeById = new Dictionary<Guid, FolderNode>(folders.Count);
        FolderNode? root = null;

        // Saved rows have depth equal to their parent's depth plus one. Ordering by depth
        // therefore puts every parent in nodeById before its children, so the indexer lookup finds
        // them.
        foreach (var f in folders.OrderBy(f => f.Depth))
        {
            // A row with a ParentId but no matching earlier node makes the indexer throw
            // KeyNotFoundException.
            FolderNode? parent = f.ParentId.HasValue ? nodeById[f.ParentId.Value] : null;
            var node = FolderNode.Rehydrate(f.Name, f.FullPath, parent,
                f.OwnBytes, f.TotalBytes, f.OwnFileCount, f.TotalFileCount, f.TotalFolderCount);
            nodeById[f.Id] = node;

            // A row with no ParentId becomes the root. Every other node is linked under its
            // parent.
            if (parent is null) root = node;
            else parent.AttachRehydratedChild(node);
        }

        if (root is null) return null;

        // Attach files to their owning folder node.
        foreach (var f in files)
        {
            // Files whose FolderId matches no loaded node are silently dropped.
            if (nodeById.TryGetValue(f.FolderId, out var folder))
                folder.AttachRehydratedFile(new FileLeaf(
                    f.Name, BuildFilePath(folder.FullPath, f.Name), f.Size, f.LastWriteTimeUtcTicks));
        }

        FolderScanOptions? options;
        try
        {
            // Missing options text gives null here. Text that fails to deserialize is also caught
            // and gives null. In both cases the defaults built from the root path are used below.
            options = string.IsNullOrEmpty(meta.OptionsJson) ? null
                : JsonSerializer.Deserialize<FolderScanOptions>(meta.OptionsJson);
        }
        catch
        {
            options = null;
        }
        // Counts, totals and duration come from the stored header, not from the rebuilt tree.
        return FolderScan.Rehydrate(meta.Id, options ?? new FolderScanOptions(meta.RootPath, 8, false, true, true, false, null, false),
            root, meta.StartedUtc, meta.CompletedUtc, meta.DurationMs,
            meta.FileCount, meta.FolderCount, meta.TotalBytes,
            skipped.Select(s => new SkippedEntry(s.Path, s.Reason)),
            meta.FailureMessage);
    }

    /// <summary>
    /// An unknown id is ignored without error.
    /// </summary>
    public async Task RenameAsync(Guid scanId, string newName, CancellationToken ct = default)
    {
        var s = await _db.Scans.FirstOrDefaultAsync(x => x.Id == scanId, ct);
        if (s is null) return;
        // A blank or whitespace name clears the name to NULL. Any other name is trimmed. For
        // example, "  Weekly  " becomes "Weekly".
        s.Name = string.IsNullOrWhiteSpace(newName) ? null : newName.Trim();
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid scanId, CancellationToken ct = default)
    {
        var conn = (SqliteConnection)_db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(ct);
        // All four deletes share one transaction, so a scan is either removed whole or left as it
        // was.
        var tx = conn.BeginTransaction();
        try
        {
            // Children first so the FK constraints don't trip on us.
            foreach (var sql in new[]
            {
                "DELETE FROM ScanFiles WHERE ScanId = $id;",
                "DELETE FROM ScanNodes WHERE ScanId = $id;",
                "DELETE FROM ScanSkippedRecords WHERE ScanId = $id;",
                "DELETE FROM Scans WHERE Id = $id;"
            })
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                // The id must go through IdText to match the uppercase text written at save time.
                cmd.Parameters.AddWithValue("$id", IdText(scanId));
                await cmd.ExecuteNonQueryAsync(ct);
            }
            tx.Commit();
        }
        finally { tx?.Dispose(); }
    }

    /// <summary>Builds a full path for a persisted file from its folder path and file name,
    /// adding a backslash separator when the folder path doesn't end in one.</summary>
    private static string BuildFilePath(string folderPath, string fileName)
    {
        // An empty folder path returns the bare file name.
        if (string.IsNullOrEmpty(folderPath)) return fileName;
        // For example, "C:\Data" plus "a.txt" gives "C:\Data\a.txt", while "C:\" plus "a.txt"
        // gives "C:\a.txt" with no doubled separator.
        var sep = folderPath.EndsWith('\\') || folderPath.EndsWith('/') ? "" : "\\";
        return folderPath + sep + fileName;
    }
}

/*
 * Compares two scans' folder lists by full path, ignoring case, and yields one row for every path
 * found in either list. Each row holds the byte and file totals from both sides and a status, and
 * the rows are ordered so the largest byte changes come first. DiffRow derives the byte change and
 * its percentage from the two totals.
 */
using SysAdminTools.Core.Data.Entities;

namespace SysAdminTools.Modules.FolderSize.Services;

public sealed record DiffRow(
    string Path,
    string DisplayName,
    DiffStatus Status,
    long BytesA,
    long BytesB,
    long FilesA,
    long FilesB)
{
    public long   Delta    => BytesB - BytesA;
    /// <summary>
    /// When BytesA is 0, the result is 0 if BytesB is also 0, and 100 otherwise. For example, 200
    /// growing to 300 gives 50.
    /// </summary>
    public double DeltaPct => BytesA == 0 ? (BytesB == 0 ? 0 : 100) : (double)(BytesB - BytesA) / BytesA * 100;
}

public static class ScanDiff
{
    public static List<DiffRow> Compare(
        IReadOnlyList<ScanNode> a,
        IReadOnlyList<ScanNode> b)
    {
        // If one list holds the same path more than once, only the first node is kept.
        var dictA = a.GroupBy(n => n.FullPath, StringComparer.OrdinalIgnoreCase)
                     .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var dictB = b.GroupBy(n => n.FullPath, StringComparer.OrdinalIgnoreCase)
                     .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var allPaths = new HashSet<string>(dictA.Keys, StringComparer.OrdinalIgnoreCase);
        allPaths.UnionWith(dictB.Keys);

        var rows = new List<DiffRow>(allPaths.Count);
        foreach (var path in allPaths)
        {
            var inA = dictA.TryGetValue(path, out var na);
            var inB = dictB.TryGetValue(path, out var nb);

            // A path missing from one side counts there as zero bytes and zero files.
            var bA = inA ? na!.TotalBytes : 0L;
            var bB = inB ? nb!.TotalBytes : 0L;
            var fA = inA ? na!.TotalFileCount : 0L;
            var fB = inB ? nb!.TotalFileCount : 0L;

            // Presence is checked before size, so a path in both scans with equal bytes is
            // Unchanged even if its file counts differ.
            var status = (inA, inB, bA, bB)
                switch
                {
                    (false, _,     _,   _  )   => DiffStatus.Added,
                    (true,  false, _,   _  )   => DiffStatus.Removed,
                    (_,     _,     var A, var B) when B > A => DiffStatus.Grew,
                    (_,     _,     var A, var B) when B < A => DiffStatus.Shrunk,
                    _                          => DiffStatus.Unchanged,
                };

            // The name comes from the newer scan when it has the path.
            var name = inB ? nb!.Name : na!.Name;
            rows.Add(new DiffRow(path, name, status, bA, bB, fA, fB));
        }

        // Sorts by absolute byte change, largest first, so a change of -500 comes before +300.
        // Ties are ordered by path, ignoring case.
        rows.Sort((x, y)
            => Math.Abs(y.Delta).CompareTo(Math.Abs(x.Delta)) is var cmp and not 0
               ? cmp
               : string.Compare(x.Path, y.Path, StringComparison.OrdinalIgnoreCase));
        return rows;
    }
}

/*
 * Lays out a treemap of one folder in a scan, where the current folder's non-empty subfolders and
 * files become tiles sized by byte count through Squarify. A trail list holds the drill-down path
 * from Root. Clicking a folder tile appends to it, a breadcrumb index cuts it back, and each
 * change re-runs Layout. OnParametersSet resets the trail only when Root changes by reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Services;
using static SysAdminTools.Modules.FolderSize.Services.Squarify;
using System.Globalization;

namespace SysAdminTools.Modules.FolderSize.Components;

/// <summary>
/// Treemap of a folder. Click to drill into a child folder; breadcrumb at
/// the top lets the user step back up to ancestors within the scan.
/// Tile color encodes file extension.
/// </summary>
public partial class TreemapView : ComponentBase
{
    [Parameter, EditorRequired] public FolderNode Root { get; set; } = default!;
    [Parameter] public int Width { get; set; } = 1200;
    [Parameter] public int Height { get; set; } = 700;

    /// <summary>
    /// Starts with Root at index 0 and ends with the folder currently shown.
    /// </summary>
    private List<FolderNode> _trail = new();
    private FolderNode? _current;
    private List<Tile<TileItem>> _tiles = new();

    private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

    protected override void OnParametersSet()
    {
        // A different root starts over; the same root handed again keeps the drill-down.
        if (_trail.Count == 0 || !ReferenceEquals(_trail[0], Root))
        {
            _trail = new() { Root };
            _current = Root;
        }
        Layout();
    }

    private void DrillTo(int trailIndex)
    {
        if (trailIndex < 0 || trailIndex >= _trail.Count) return;
        _current = _trail[trailIndex];
        // Keeps entries up to the chosen index, so index 1 of [root, a, b] leaves [root, a].
        _trail = _trail.Take(trailIndex + 1).ToList();
        Layout();
    }

    private void OnTileClick(TileItem item)
    {
        if (item.Folder is { } folder)
        {
            _trail.Add(folder);
            _current = folder;
            Layout();
        }
    }

    private void Layout()
    {
        // Build a flat list: subfolders + the current folder's files, then
        // order everything by size. Empty entries are left out.
        var items = new List<TileItem>();
        foreach (var kid in _current!.SnapshotFolders())
        {
            if (kid.TotalBytes <= 0) continue;
            items.Add(new TileItem(kid.Name, kid.Name, kid.TotalBytes, IsFolder: true, Folder: kid, Extension: ""));
        }
        foreach (var file in _current.SnapshotFiles())
        {
            if (file.Size <= 0) continue;
            var ext = ExtractExt(file.Name);
            items.Add(new TileItem(file.Name, file.Name, file.Size, IsFolder: false, Folder: null, Extension: ext));
        }

        // Sorts by descending size, so the largest entries are passed to Squarify first.
        items.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        _tiles = Squarify.Layout(items, t => t.Bytes, new Rect(0, 0, Width, Height));
    }

    private static string ExtractExt(string name)
    {
        var dot = name.LastIndexOf('.');
        // A name whose only dot is at index 0, such as ".gitignore", gets no extension, while
        // "Photo.JPG" gives ".jpg".
        return dot > 0 ? name[dot..].ToLowerInvariant() : "";
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double b = bytes; int u = 0;
        // Divides by 1024 until the value is under 1024 or the unit is PB, so 1536 bytes formats
        // as "1.5 KB".
        while (b >= 1024 && u < units.Length - 1) { b /= 1024; u++; }
        return $"{b:0.##} {units[u]}";
    }

    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so the result is max characters long.
    /// </summary>
    private static string Truncate(string s, int max) => max <= 1 ? "" :
        s.Length <= max ? s : s.AsSpan(0, Math.Max(0, max - 1)).ToString() + "…";

    private static string BuildLabel(double x, double y, string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The text is encoded because it is placed inside raw SVG markup, and the invariant
        // culture keeps decimal points as dots.
        var encoded = System.Net.WebUtility.HtmlEncode(text);
        return $"<text x=\"{x.ToString(_inv)}\" y=\"{y.ToString(_inv)}\" fill=\"#0b0d10\" font-size=\"10\" font-family=\"ui-monospace, JetBrains Mono\" style=\"pointer-events:none;\">{encoded}</text>";
    }

    private sealed record TileItem(string Label, string Name, long Bytes, bool IsFolder, FolderNode? Folder, string Extension);
}

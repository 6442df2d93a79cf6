/*
 * Renders a Blazor page for one folder-size scan, chosen by the GUID in the route: a header with
 * live counters and controls, then one of five tabs. On init it loads the scan through
 * FolderScanManager and marks the root as expanded. If the scan is running, paused or cancelling,
 * it also starts a 250 ms timer that rebuilds the rows and re-renders until the scan reaches a
 * terminal state. The Tree tab turns the expanded part of the folder graph into a flat row list
 * fed to a Virtualize component, and clicking a row toggles its expansion and rebuilds that list.
 * The other tabs pass the root node to separate view components or list skipped paths. Export
 * serialises the scan into memory and hands the bytes to a JavaScript download function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Components;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Pages;

/// <summary>
/// The guid constraint means a URL whose last segment is not a GUID never reaches this page.
/// </summary>
[Route("/tools/folder-size/{ScanId:guid}")]
public class ScanViewPage : ComponentBase, IAsyncDisposable
{
    [Parameter] public Guid ScanId { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private FolderScanManager Scans { get; set; } = default!;

    /// <summary>
    /// These labels are also the values stored in _activeTab and the case labels in RenderTabBody,
    /// so renaming one means changing the matching case too.
    /// </summary>
    private static readonly string[] _tabs = { "Tree", "Treemap", "Top files", "Top folders", "Skipped" };

    /// <summary>
    /// Visit descends only into nodes in this set; OnInitializedAsync adds the root so the first
    /// level of folders is visible.
    /// </summary>
    private readonly HashSet<FolderNode> _expanded = new();
    /// <summary>
    /// Rebuild replaces this list with a freshly built one instead of editing it in place.
    /// </summary>
    private List<TreeRow> _visibleRows = new();
    private FolderScan? _scan;
    private string _activeTab = "Tree";
    /// <summary>
    /// Created only for unfinished scans; disposed by the tick that sees a terminal state, or by
    /// DisposeAsync.
    /// </summary>
    private Timer? _ticker;

    /// <summary>
    /// Sequence numbers are fixed per code location and do not overlap across this method and its
    /// helpers (header 15–79, tabs 80–89, body 90–152), which Blazor's diffing relies on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Folder size — scan")));
        builder.CloseComponent();

        // Null when GetOrLoadAsync found nothing; it can also show briefly while that call is
        // pending, because Blazor renders once when OnInitializedAsync first yields.
        if (_scan is null)
        {
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "dashboard");
            builder.AddMarkupContent(5, "<h1>Scan not found</h1>\n");
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "subtle");
            builder.AddContent(8, "No scan with id ");
            builder.OpenElement(9, "code");
            builder.AddContent(10, ScanId);
            builder.CloseElement();
            builder.AddContent(11, ". Maybe the host restarted? ");
            builder.AddMarkupContent(12, "<a href=\"/tools/folder-size\">Start a new one.</a>");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        var s = _scan;

        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "scan-view");

        RenderHeader(builder, s);

        if (s.FailureMessage is not null)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "form-error");
            builder.AddContent(82, s.FailureMessage);
            builder.CloseElement();
        }

        builder.OpenElement(83, "nav");
        builder.AddAttribute(84, "class", "tabs");
        foreach (var tab in _tabs)
        {
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "tab " + (tab == _activeTab ? "is-active" : ""));
            // foreach gives each iteration its own tab variable, so each button sets its own
            // label; the EventCallback then re-renders the page.
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = tab));
            builder.AddContent(88, tab);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n\n");

        RenderTabBody(builder, s);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, FolderScan s)
    {
        builder.OpenElement(15, "header");
        builder.AddAttribute(16, "class", "scan-header");

        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h1");
        builder.AddContent(19, s.Root.FullPath);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "scan-meta");
        builder.OpenElement(23, "span");
        // The CSS class comes from the enum name in lower case, e.g. Running becomes
        // "state-running".
        builder.AddAttribute(24, "class", "scan-state state-" + s.State.ToString().ToLowerInvariant());
        builder.AddContent(25, s.State);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "span");
        builder.AddContent(28, s.FilesScanned);
        builder.AddContent(29, " files");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");
        builder.OpenElement(31, "span");
        builder.AddContent(32, s.FoldersScanned);
        builder.AddContent(33, " folders");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "num");
        builder.AddContent(37, FormatBytes(s.BytesScanned));
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n");
        builder.OpenElement(39, "span");
        builder.AddContent(40, FormatMs(s.ElapsedMs));
        builder.CloseElement();
        // The skipped counter appears only when something was skipped.
        if (s.Skipped.Count > 0)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "warn");
            builder.AddContent(43, s.Skipped.Count);
            builder.AddContent(44, " skipped");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(s.CurrentPath))
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "scan-current");
            builder.AddContent(47, s.CurrentPath);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "scan-actions");
        // Running offers Pause and Cancel, Paused offers Resume and Cancel; every other state,
        // including Cancelling, falls to the export and new-scan controls.
        if (s.State == ScanState.Running)
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn-secondary");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Scans.Pause(s.Id); }));
            builder.AddContent(54, "Pause");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn-danger");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Scans.Cancel(s.Id); }));
            builder.AddContent(59, "Cancel");
            builder.CloseElement();
        }
        else if (s.State == ScanState.Paused)
        {
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "class", "btn-secondary");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Scans.Resume(s.Id); }));
            builder.AddContent(63, "Resume");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "btn-danger");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Scans.Cancel(s.Id); }));
            builder.AddContent(68, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "btn-secondary");
            // Export returns a Task, which the EventCallback awaits before re-rendering.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export("csv")));
            builder.AddContent(72, "Export CSV");
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn-secondary");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export("json")));
            builder.AddContent(77, "Export JSON");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n");
            builder.AddMarkupContent(79, "<a class=\"btn-secondary\" href=\"/tools/folder-size\">New scan</a>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTabBody(RenderTreeBuilder builder, FolderScan s)
    {
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "tab-body");
        // There is no default case, so a value not in _tabs renders an empty tab-body div.
        switch (_activeTab)
        {
            case "Tree":
                // The column headings are a separate table outside the virtualised body, so they
                // are not part of the virtualised rows.
                builder.AddMarkupContent(92,
                    "<table class=\"tree-head\"><thead><tr><th class=\"col-name\">Name</th>\n" +
                    "<th class=\"col-size\">Size</th>\n" +
                    "<th class=\"col-pct\">% of parent</th>\n" +
                    "<th class=\"col-num\">Files</th>\n" +
                    "<th class=\"col-num\">Folders</th></tr></thead></table>\n");
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "tree-body");
                // Virtualize renders only the rows in view plus 20 extra on each side; ItemSize 28
                // is the assumed row height in pixels used to size the scroll area.
                builder.OpenComponent<Virtualize<TreeRow>>(95);
                builder.AddComponentParameter(96, "Items", _visibleRows);
                builder.AddComponentParameter(97, "ItemSize", 28f);
                builder.AddComponentParameter(98, "OverscanCount", 20);
                builder.AddComponentParameter(99, "ChildContent", (RenderFragment<TreeRow>)RenderTreeRow);
                builder.CloseComponent();
                builder.CloseElement();
                break;

            case "Treemap":
                builder.OpenComponent<TreemapView>(136);
                builder.AddComponentParameter(137, "Root", s.Root);
                builder.CloseComponent();
                break;

            case "Top files":
                builder.OpenComponent<TopFilesView>(138);
                builder.AddComponentParameter(139, "Root", s.Root);
                builder.CloseComponent();
                break;

            case "Top folders":
                builder.OpenComponent<TopFoldersView>(140);
                builder.AddComponentParameter(141, "Root", s.Root);
                builder.CloseComponent();
                break;

            case "Skipped":
                builder.OpenElement(142, "table");
                builder.AddAttribute(143, "class", "topn-table");
                builder.AddMarkupContent(144, "<thead><tr><th>Path</th><th>Reason</th></tr></thead>\n");
                builder.OpenElement(145, "tbody");
                // Skipped entries are re-sorted by path on every render of this tab.
                foreach (var sk in s.Skipped.OrderBy(entry => entry.Path))
                {
                    builder.OpenElement(146, "tr");
                    builder.OpenElement(147, "td");
                    builder.AddAttribute(148, "class", "path");
                    builder.AddContent(149, sk.Path);
                    builder.CloseElement();
                    builder.OpenElement(150, "td");
                    builder.AddContent(151, sk.Reason);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Keeps the table from rendering with an empty body when nothing was skipped.
                if (s.Skipped.IsEmpty)
                {
                    builder.AddMarkupContent(152, "<tr><td colspan=\"2\" class=\"empty\">No paths skipped.</td></tr>");
                }
                builder.CloseElement();
                builder.CloseElement();
                break;
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Produces the fragment Virtualize uses per row; its sequence numbers 100–135 belong to this
    /// fragment's own builder.
    /// </summary>
    private RenderFragment RenderTreeRow(TreeRow row) => rowBuilder =>
    {
        rowBuilder.OpenElement(100, "div");
        rowBuilder.AddAttribute(101, "class", "tree-row");
        // Toggle ignores rows without subfolders, so clicking a leaf does nothing.
        rowBuilder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(row)));
        // Indent grows 16 px per level from an 8 px base, e.g. depth 2 gives 2*16+8 = 40px.
        rowBuilder.AddAttribute(103, "style", $"padding-left: {row.Depth * 16 + 8}px");

        rowBuilder.OpenElement(104, "span");
        rowBuilder.AddAttribute(105, "class", "tree-chev");
        // ▾ marks an expanded folder, ▸ a collapsed one and · a folder with no subfolders; files
        // never count as children here.
        rowBuilder.AddContent(106, row.HasChildren ? (_expanded.Contains(row.Node) ? "▾" : "▸") : "·");
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(107, "\n");

        rowBuilder.OpenElement(108, "span");
        rowBuilder.AddAttribute(109, "class", "tree-name");
        rowBuilder.AddAttribute(110, "title", row.Node.FullPath);
        rowBuilder.AddContent(111, row.Node.Name);
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(112, "\n");

        rowBuilder.OpenElement(113, "span");
        rowBuilder.AddAttribute(114, "class", "tree-size num");
        rowBuilder.AddContent(115, FormatBytes(row.Node.TotalBytes));
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(116, "\n");

        rowBuilder.OpenElement(117, "span");
        rowBuilder.AddAttribute(118, "class", "tree-pct");
        rowBuilder.OpenElement(119, "span");
        rowBuilder.AddAttribute(120, "class", "bar");
        rowBuilder.OpenElement(121, "span");
        rowBuilder.AddAttribute(122, "class", "fill");
        // Invariant culture keeps a dot as the decimal separator in the CSS width, e.g. 12.345
        // becomes "width: 12.35%", whatever the user's culture.
        rowBuilder.AddAttribute(123, "style", string.Create(CultureInfo.InvariantCulture, $"width: {row.PercentOfParent:0.##}%"));
        rowBuilder.CloseElement();
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(124, "\n");
        rowBuilder.OpenElement(125, "span");
        rowBuilder.AddAttribute(126, "class", "num");
        // The visible text is rounded to one decimal and formatted with the current culture,
        // unlike the bar width above.
        rowBuilder.AddContent(127, $"{row.PercentOfParent:0.#}%");
        rowBuilder.CloseElement();
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(128, "\n");

        rowBuilder.OpenElement(129, "span");
        rowBuilder.AddAttribute(130, "class", "tree-num num");
        rowBuilder.AddContent(131, row.Node.TotalFileCount);
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(132, "\n");

        rowBuilder.OpenElement(133, "span");
        rowBuilder.AddAttribute(134, "class", "tree-num num");
        rowBuilder.AddContent(135, row.Node.TotalFolderCount);
        rowBuilder.CloseElement();

        rowBuilder.CloseElement();
    };

    protected override async Task OnInitializedAsync()
    {
        // May return null, which BuildRenderTree shows as "Scan not found".
        _scan = await Scans.GetOrLoadAsync(ScanId);
        if (_scan is not null)
        {
            _expanded.Add(_scan.Root);
            // Cancelling is polled too because the scan has not yet reached Completed, Cancelled
            // or Failed.
            if (_scan.State == ScanState.Running ||
                _scan.State == ScanState.Paused ||
                _scan.State == ScanState.Cancelling)
            {
                // The Timer fires on a thread-pool thread; InvokeAsync runs the body on the
                // component's dispatcher, so _scan, _expanded and _visibleRows are only touched
                // there. First tick after 250 ms, then every 250 ms.
                _ticker = new Timer(_ => InvokeAsync(() =>
                {
                    if (_scan is null) return;
                    // The state is read before Rebuild, so the tick that first sees a terminal
                    // state still rebuilds and renders once more before the timer stops.
                    var ended = _scan.State is ScanState.Completed or ScanState.Cancelled or ScanState.Failed;
                    Rebuild();
                    StateHasChanged();
                    if (ended)
                    {
                        _ticker?.Dispose();
                        _ticker = null;
                    }
                }), null, 250, 250);
            }
            // For a scan that was already finished, this is the only rebuild until the user
            // toggles a row.
            Rebuild();
        }
    }

    /// <summary>
    /// HashSet.Add returns false when the node is already present, so one call either expands or
    /// collapses it.
    /// </summary>
    private void Toggle(TreeRow row)
    {
        if (!row.HasChildren) return;
        if (!_expanded.Add(row.Node)) _expanded.Remove(row.Node);
        // The re-render comes from the EventCallback that invoked Toggle, once this returns.
        Rebuild();
    }

    /// <summary>
    /// Builds into a new list and assigns it only on success, so if reading the folder graph
    /// throws, the previous rows stay on screen.
    /// </summary>
    private void Rebuild()
    {
        if (_scan is null) return;
        try
        {
            var rows = new List<TreeRow>();
            // The root is passed its own total as the parent size, so it shows 100%, or 0% when
            // its total is zero.
            Visit(_scan.Root, 0, _scan.Root.TotalBytes, rows);
            _visibleRows = rows;
        }
        catch (InvalidOperationException)
        {
            // Folder graph mutated mid-read; next tick will sort it out.
        }
    }

    /// <summary>
    /// Pre-order depth-first walk: each node is appended before its children, and the children are
    /// sorted by size, largest first. Example: expanded root of 100 bytes with children A 70 and B
    /// 30 gives root (depth 0, 100%), A (1, 70%), B (1, 30%).
    /// </summary>
    private void Visit(FolderNode node, int depth, long parentBytes, List<TreeRow> rows)
    {
        // A zero-byte parent yields 0% instead of dividing by zero.
        double pct = parentBytes > 0 ? (double)node.TotalBytes / parentBytes * 100.0 : 0.0;
        // One snapshot serves both the HasChildren flag and the recursion, so the chevron and the
        // expanded children come from the same read.
        var folders = node.SnapshotFolders();
        rows.Add(new TreeRow(node, depth, folders.Count > 0, pct));
        if (!_expanded.Contains(node)) return;
        foreach (var child in folders.OrderByDescending(f => f.TotalBytes))
            Visit(child, depth + 1, node.TotalBytes, rows);
    }

    /// <summary>
    /// Any format other than "csv" produces JSON.
    /// </summary>
    private async Task Export(string format)
    {
        if (_scan is null) return;
        using var ms = new MemoryStream();
        string mime, filename;
        if (format == "csv")
        {
            ScanExporter.WriteCsv(_scan, ms);
            mime = "text/csv";
            filename = $"folder-size-{_scan.Id:N}.csv";
        }
        else
        {
            ScanExporter.WriteJson(_scan, ms);
            mime = "application/json";
            filename = $"folder-size-{_scan.Id:N}.json";
        }
        // The whole file is copied out of the memory stream as a byte array and sent through JS
        // interop to the global sysadmintools.download function with its name and MIME type.
        await JS.InvokeVoidAsync("sysadmintools.download", ms.ToArray(), filename, mime);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches PB. Example: 1,572,864
    /// becomes 1536 KB, then 1.5, giving "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {u[i]}";
    }

    /// <summary>
    /// Under a second shows raw ms, under a minute one-decimal seconds, otherwise whole minutes and
    /// leftover seconds by integer division. Examples: 45,300 gives "45.3 s"; 125,000 gives 2 m and
    /// 125 % 60 = 5, so "2 m 5 s".
    /// </summary>
    private static string FormatMs(long ms)
    {
        if (ms < 1000) return $"{ms} ms";
        if (ms < 60_000) return $"{ms / 1000.0:0.0} s";
        return $"{ms / 60_000} m {(ms / 1000) % 60} s";
    }

    public ValueTask DisposeAsync()
    {
        // Stops the polling timer so it no longer schedules renders for a page that has gone.
        _ticker?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One visible row of the flattened tree: the folder, its nesting depth, whether it has
    /// subfolders and its share of the parent's bytes.
    /// </summary>
    private sealed record TreeRow(FolderNode Node, int Depth, bool HasChildren, double PercentOfParent);
}

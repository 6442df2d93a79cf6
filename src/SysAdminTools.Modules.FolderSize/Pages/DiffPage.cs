/*
 * Blazor page, written directly as a render tree, that compares two stored scans identified by the
 * route GUIDs A and B. OnParametersSetAsync loads both scans' metadata and, only when both exist,
 * their folder lists, which ScanDiff.Compare turns into DiffRow entries. BuildRenderTree shows a
 * summary of each side with the net byte change, one filter tab per status with its count, and a
 * table of the rows that pass the active filter. Clicking a tab only changes _activeFilter; the
 * rows are not reloaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Core.Data.Entities;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Pages;

[Route("/tools/folder-size/diff/{a:guid}/{b:guid}")]
public class DiffPage : ComponentBase
{
    [Inject] private ScanRepository Repo { get; set; } = default!;

    [Parameter] public Guid A { get; set; }
    [Parameter] public Guid B { get; set; }

    private Scan? _metaA;
    private Scan? _metaB;
    private List<DiffRow> _rows = new();

    private string _activeFilter = "All";
    private static readonly string[] _filters = { "All", "Added", "Removed", "Grew", "Shrunk", "Unchanged" };

    /// <summary>
    /// A missing side counts as 0 bytes, though the delta is only rendered once both sides are
    /// loaded. Example: A at 10 GB and B at 12 GB give +2 GB.
    /// </summary>
    private long NetDelta  => (_metaB?.TotalBytes  ?? 0) - (_metaA?.TotalBytes  ?? 0);

    /// <summary>
    /// Every filter other than All is compared with the row's Status.ToString(). A filter string
    /// therefore selects rows only when it equals that text exactly, case included, and the tab
    /// counts use the same comparison.
    /// </summary>
    private IEnumerable<DiffRow> Visible => _activeFilter == "All"
        ? _rows
        : _rows.Where(r => r.Status.ToString() == _activeFilter);

    /// <summary>
    /// Runs on first load and whenever A or B changes, so moving from one diff link to another
    /// reloads both sides. The folder lists are fetched only after both metadata lookups return a
    /// scan.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _metaA = await Repo.GetMetaAsync(A);
        _metaB = await Repo.GetMetaAsync(B);
        // If either scan is not found, no folders are loaded and the render keeps showing the
        // Loading text for this pair.
        if (_metaA is null || _metaB is null) return;

        var foldersA = await Repo.LoadFoldersAsync(A);
        var foldersB = await Repo.LoadFoldersAsync(B);
        _rows = ScanDiff.Compare(foldersA, foldersB);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's renderer can match frames between
    /// renders. Inside the two loops the same numbers repeat on every iteration, which is how the
    /// renderer expects repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = t => t.AddMarkupContent(2, "Folder size — diff");
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "dashboard");
        builder.AddMarkupContent(6, "<h1>Diff</h1>");

        if (_metaA is null || _metaB is null)
        {
            builder.AddMarkupContent(7, "<p class=\"subtle\">Loading…</p>");
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "diff-summary");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "diff-side");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "diff-label");
            builder.AddMarkupContent(14, "A · ");
            // Start times are converted from UTC with the running machine's time zone before
            // formatting.
            builder.AddContent(15, _metaA.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n                ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "diff-path");
            builder.AddContent(20, _metaA.RootPath);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                ");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "subtle");
            builder.AddContent(24, FormatBytes(_metaA.TotalBytes));
            builder.AddMarkupContent(25, " · ");
            builder.AddContent(26, _metaA.FileCount);
            builder.AddContent(27, " files");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(28, "\n            ");
            builder.AddMarkupContent(29, "<div class=\"diff-arrow\">→</div>\n            ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "diff-side");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "diff-label");
            builder.AddMarkupContent(34, "B · ");
            builder.AddContent(35, _metaB.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n                ");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "diff-path");
            builder.AddContent(40, _metaB.RootPath);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "subtle");
            builder.AddContent(44, FormatBytes(_metaB.TotalBytes));
            builder.AddMarkupContent(45, " · ");
            builder.AddContent(46, _metaB.FileCount);
            builder.AddContent(47, " files");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(48, "\n            ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "diff-net");
            builder.AddMarkupContent(51, "<div class=\"diff-label\">Net delta</div>\n                ");
            builder.OpenElement(52, "div");
            // Zero counts as growth for styling, so an unchanged total gets the delta-pos class.
            builder.AddAttribute(53, "class", "num " + (NetDelta >= 0 ? "delta-pos" : "delta-neg"));
            builder.AddContent(54, FormatDelta(NetDelta));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(55, "nav");
            builder.AddAttribute(56, "class", "tabs");
            builder.AddAttribute(57, "style", "margin-top: var(--space-4);");
            foreach (var filter in _filters)
            {
                // Counts are recomputed from the full _rows on each render, so they do not depend
                // on the active filter.
                var count = filter == "All" ? _rows.Count : _rows.Count(r => r.Status.ToString() == filter);
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "class", "tab " + (filter == _activeFilter ? "is-active" : ""));
                // Each iteration's foreach variable is captured separately, so each button sets
                // its own filter. The callback is created with this page as receiver, so a click
                // re-renders the page with the new filter.
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeFilter = filter; }));
                builder.AddContent(61, filter);
                builder.AddContent(62, " ");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "tab-count");
                builder.AddContent(65, count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "tab-body");
            builder.OpenElement(68, "table");
            builder.AddAttribute(69, "class", "topn-table diff-table");
            builder.AddMarkupContent(70, "<thead><tr><th>Path</th>\n                        <th class=\"col-status\">Status</th>\n                        <th class=\"col-size\">A</th>\n                        <th class=\"col-size\">B</th>\n                        <th class=\"col-size\">Δ bytes</th>\n                        <th class=\"col-num\">Δ %</th></tr></thead>\n                ");
            builder.OpenElement(71, "tbody");
            foreach (var row in Visible)
            {
                builder.OpenElement(72, "tr");
                // The row class adds the lowercased status, for example diff-grew for a row whose
                // Status prints as Grew.
                builder.AddAttribute(73, "class", "diff-row diff-" + row.Status.ToString().ToLowerInvariant());
                builder.OpenElement(74, "td");
                builder.AddAttribute(75, "class", "path");
                builder.AddAttribute(76, "title", row.Path);
                builder.AddContent(77, row.Path);
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                            ");
                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "class", "col-status");
                builder.AddContent(81, row.Status);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                            ");
                builder.OpenElement(83, "td");
                builder.AddAttribute(84, "class", "num col-size");
                builder.AddContent(85, FormatBytes(row.BytesA));
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                            ");
                builder.OpenElement(87, "td");
                builder.AddAttribute(88, "class", "num col-size");
                builder.AddContent(89, FormatBytes(row.BytesB));
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n                            ");
                builder.OpenElement(91, "td");
                builder.AddAttribute(92, "class", "num col-size " + (row.Delta >= 0 ? "delta-pos" : "delta-neg"));
                builder.AddContent(93, FormatDelta(row.Delta));
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                            ");
                builder.OpenElement(95, "td");
                builder.AddAttribute(96, "class", "num col-num");
                builder.AddContent(97, FormatPct(row.DeltaPct));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Visible is enumerated again here. When the filter leaves no rows, a single
            // placeholder row spanning all six columns is added.
            if (!Visible.Any())
            {
                builder.AddMarkupContent(98, "<tr><td colspan=\"6\" class=\"empty\">No matching folders.</td></tr>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches PB, then prints at most
    /// two decimals with trailing zeros dropped. Example: 1536 becomes 1.5 KB, 1048576 becomes 1
    /// MB, and 0 stays 0 B. A negative input skips the loop and prints in bytes.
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
    /// Zero prints as a bare 0 with no unit. Otherwise the sign is a plus or the Unicode minus and
    /// the magnitude goes through FormatBytes, so -2048 gives −2 KB.
    /// </summary>
    private static string FormatDelta(long bytes)
    {
        if (bytes == 0) return "0";
        var sign = bytes > 0 ? "+" : "−";
        return sign + FormatBytes(Math.Abs(bytes));
    }

    /// <summary>
    /// NaN and infinities print as an em dash. Other values keep one decimal in the current
    /// culture's format. Positives get a plus and negatives keep the minus from ToString, so 12.34
    /// gives +12.3% and -5 gives -5%.
    /// </summary>
    private static string FormatPct(double pct)
    {
        if (double.IsNaN(pct) || double.IsInfinity(pct)) return "—";
        if (pct == 0) return "0%";
        return (pct > 0 ? "+" : "") + pct.ToString("0.#") + "%";
    }
}

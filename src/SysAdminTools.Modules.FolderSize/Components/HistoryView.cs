/*
 * Lists saved folder-size scans in a table filtered to either UNC or non-UNC root paths, and lets
 * the user rename, delete, or pick two scans to compare. OnInitializedAsync calls Reload to fill
 * _scans, and each change to the repository (rename, delete) is followed by another Reload so the
 * table shows stored values. The _selected set holds at most two scan ids, fed by the row
 * checkboxes and read by the toolbar and OpenDiff. Only one row at a time is in rename mode,
 * tracked by _renaming together with the edit buffer _renameValue.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Core.Common;
using SysAdminTools.Core.Data.Entities;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Components;

public class HistoryView : ComponentBase
{
    /// <summary>
    /// True on the network-storage History page: lists only UNC scans and routes back to
    /// the network tab. False on the local History page, which excludes UNC scans.
    /// </summary>
    [Parameter] public bool NetworkMode { get; set; }

    /// <summary>
    /// Target of the "Run one" link shown when the filtered list is empty.
    /// </summary>
    private string NewScanRoute => NetworkMode ? "/tools/network-storage" : "/tools/folder-size";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ScanRepository Repo { get; set; } = default!;

    /// <summary>
    /// Null until the first Reload finishes, which the render shows as "Loading…"; an empty list
    /// instead shows the "No saved scans" message.
    /// </summary>
    private List<Scan>? _scans;
    /// <summary>
    /// Ids of ticked rows; ToggleSelect keeps this at two or fewer.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    /// <summary>
    /// Id of the row whose name cell shows the edit box; null means no row is being renamed.
    /// </summary>
    private Guid? _renaming;
    /// <summary>
    /// Edit buffer for the rename box, seeded by StartRename and sent to the repository by
    /// CommitRename.
    /// </summary>
    private string _renameValue = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddMarkupContent(1, "Saved scans — ");
        builder.AddContent(2, NetworkMode ? "network storage" : "local storage");
        builder.CloseElement();

        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "subtle");
        builder.AddContent(5, "Every completed ");
        builder.AddContent(6, NetworkMode ? "network share" : "local");
        builder.AddContent(7, " scan is saved here. Pick two to diff them.");
        builder.CloseElement();

        if (_scans == null)
        {
            builder.AddMarkupContent(8, "<p class=\"subtle\">Loading…</p>");
            return;
        }

        if (_scans.Count == 0)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "subtle");
            builder.AddContent(11, "No saved scans yet. ");
            builder.OpenElement(12, "a");
            builder.AddAttribute(13, "href", NewScanRoute);
            builder.AddContent(14, "Run one");
            builder.CloseElement();
            builder.AddContent(15, ".");
            builder.CloseElement();
            return;
        }

        // Selection toolbar
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-row");
        builder.AddAttribute(18, "style", "margin-bottom: var(--space-4); align-items: center;");

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "subtle");
        builder.AddContent(21, _selected.Count);
        builder.AddContent(22, " selected");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn-primary");
        // Enabled only with exactly two picks, matching the guard in OpenDiff.
        builder.AddAttribute(26, "disabled", _selected.Count != 2);
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDiff));
        builder.AddContent(28, "Diff selected");
        builder.CloseElement();

        if (_selected.Count > 0)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn-secondary");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
            builder.AddContent(32, "Clear selection");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Scan table
        builder.OpenElement(33, "table");
        builder.AddAttribute(34, "class", "topn-table history-table");
        builder.AddMarkupContent(35,
            "<thead><tr>" +
            "<th class=\"col-pick\"></th>" +
            "<th>Root path</th>" +
            "<th>Name</th>" +
            "<th class=\"col-size\">Total</th>" +
            "<th class=\"col-num\">Files</th>" +
            "<th class=\"col-num\">Folders</th>" +
            "<th class=\"col-num\">Duration</th>" +
            "<th>Started</th>" +
            "<th class=\"col-actions\"></th>" +
            "</tr></thead>");

        builder.OpenElement(36, "tbody");
        foreach (var scan in _scans)
        {
            // Drives both the row highlight class and the checkbox state, so they always agree
            // with _selected.
            var isSelected = _selected.Contains(scan.Id);

            builder.OpenElement(37, "tr");
            builder.AddAttribute(38, "class", isSelected ? "is-selected" : "");

            // Pick checkbox
            builder.OpenElement(39, "td");
            builder.AddAttribute(40, "class", "col-pick");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "checkbox");
            builder.AddAttribute(43, "checked", isSelected);
            // A checkbox change event carries a bool; a missing value is treated as unticked.
            builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ToggleSelect(scan.Id, (bool)(e.Value ?? false))));
            // The box's own tick is recorded, so a refused third pick is unticked on the next render.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            // Root path
            builder.OpenElement(45, "td");
            builder.AddAttribute(46, "class", "path");
            builder.OpenElement(47, "a");
            builder.AddAttribute(48, "href", $"/tools/folder-size/{scan.Id}");
            builder.AddContent(49, scan.RootPath);
            builder.CloseElement();
            builder.CloseElement();

            // Name (inline rename)
            builder.OpenElement(50, "td");
            // Only the row matching _renaming gets the input and buttons; every other row shows
            // its clickable name.
            if (_renaming == scan.Id)
            {
                builder.OpenElement(51, "input");
                builder.AddAttribute(52, "class", "form-input");
                builder.AddAttribute(53, "style", "font-size: 12px;");
                builder.AddAttribute(54, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
                    (KeyboardEventArgs e) => OnRenameKey(e, scan.Id)));
                // Value plus oninput binder plus SetUpdatesAttributeName form a manual two-way
                // binding that updates _renameValue on every keystroke rather than on blur.
                builder.AddAttribute(55, "value", BindConverter.FormatValue(_renameValue));
                builder.AddAttribute(56, "oninput", EventCallback.Factory.CreateBinder(this,
                    (string value) => _renameValue = value, _renameValue));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n");

                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "class", "btn-secondary");
                builder.AddAttribute(60, "style", "margin-left: 4px;");
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CommitRename(scan.Id)));
                builder.AddContent(62, "Save");
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n");

                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "btn-secondary");
                // Leaving rename mode discards the buffer without calling the repository.
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _renaming = null; }));
                builder.AddContent(67, "Cancel");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "scan-name");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(scan)));
                builder.AddAttribute(71, "title", "Click to rename");
                // A scan with no name shows a dash, which still acts as the click target for
                // renaming.
                builder.AddContent(72, scan.Name ?? "—");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Totals
            builder.OpenElement(73, "td");
            builder.AddAttribute(74, "class", "num col-size");
            builder.AddContent(75, FormatBytes(scan.TotalBytes));
            builder.CloseElement();

            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "class", "num col-num");
            builder.AddContent(78, scan.FileCount);
            builder.CloseElement();

            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "class", "num col-num");
            builder.AddContent(81, scan.FolderCount);
            builder.CloseElement();

            builder.OpenElement(82, "td");
            builder.AddAttribute(83, "class", "num col-num");
            builder.AddContent(84, FormatMs(scan.DurationMs));
            builder.CloseElement();

            builder.OpenElement(85, "td");
            // Converted with the time zone of the process running the component, e.g. 2024 UTC
            // 22:30 becomes the next day in UTC+2.
            builder.AddContent(86, scan.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();

            // Actions
            builder.OpenElement(87, "td");
            builder.AddAttribute(88, "class", "col-actions");
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "class", "btn-danger btn-mini");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(scan.Id)));
            builder.AddAttribute(92, "title", "Delete");
            builder.AddMarkupContent(93, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first render happens before this await completes, so "Loading…" appears briefly.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Reload();
    }

    private async Task Reload()
    {
        // Fetches every "folder-size" scan, then keeps only UNC paths in network mode and only
        // non-UNC paths otherwise.
        var all = await Repo.ListAsync("folder-size");
        _scans = all.Where(s => PathUtils.IsUnc(s.RootPath) == NetworkMode).ToList();
    }

    /// <summary>
    /// Refuses a third new id while two are already selected; re-ticking an already selected id is
    /// a harmless no-op on the set.
    /// </summary>
    private void ToggleSelect(Guid id, bool on)
    {
        if (on)
        {
            if (_selected.Count >= 2 && !_selected.Contains(id)) return;
            _selected.Add(id);
        }
        else
        {
            _selected.Remove(id);
        }
    }

    /// <summary>
    /// Sorting by StartedUtc puts the earlier scan first in the route, whichever order the boxes
    /// were ticked.
    /// </summary>
    private void OpenDiff()
    {
        if (_selected.Count != 2) return;
        var ids = _selected.ToArray();
        var ordered = ids
            .OrderBy(id => _scans!.First(s => s.Id == id).StartedUtc)
            .ToArray();
        Nav.NavigateTo($"/tools/folder-size/diff/{ordered[0]}/{ordered[1]}");
    }

    /// <summary>
    /// Starting a rename on another row replaces the current edit without saving it.
    /// </summary>
    private void StartRename(Scan s)
    {
        _renaming = s.Id;
        _renameValue = s.Name ?? "";
    }

    /// <summary>
    /// The name is sent exactly as typed; rename mode closes before the reload, and the reload
    /// fetches the stored name.
    /// </summary>
    private async Task CommitRename(Guid id)
    {
        await Repo.RenameAsync(id, _renameValue);
        _renaming = null;
        await Reload();
    }

    /// <summary>
    /// Enter saves and Escape cancels; every other key leaves rename mode as it is.
    /// </summary>
    private async Task OnRenameKey(KeyboardEventArgs e, Guid id)
    {
        if (e.Key == "Enter") await CommitRename(id);
        else if (e.Key == "Escape") _renaming = null;
    }

    /// <summary>
    /// The id is also dropped from the selection so the toolbar count and the diff guard stay in
    /// line with the rows still listed.
    /// </summary>
    private async Task Delete(Guid id)
    {
        await Repo.DeleteAsync(id);
        _selected.Remove(id);
        await Reload();
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or the last unit is reached, e.g. 1536 gives "1.5 KB" and
    /// 1024 gives "1 KB"; negative input skips the loop and keeps "B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {units[i]}";
    }

    /// <summary>
    /// Under a second shows ms, under a minute shows one decimal of seconds (1500 gives "1.5 s"),
    /// else integer minutes and leftover seconds (125000 gives "2 m 5 s").
    /// </summary>
    private static string FormatMs(long ms)
    {
        if (ms < 1000) return $"{ms} ms";
        if (ms < 60_000) return $"{ms / 1000.0:0.0} s";
        return $"{ms / 60_000} m {(ms / 1000) % 60} s";
    }
}

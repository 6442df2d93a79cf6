/*
 * Shows the largest folders under a given root as a ranked table. OnParametersSet recomputes the
 * ranked list into _top each time parameters are set, and BuildRenderTree reads that list to emit
 * one row per folder. Each row has a glyph that copies the folder's path to the clipboard through
 * JS interop, and sizes are shown in binary units by FormatBytes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SysAdminTools.Core.Scanning;

namespace SysAdminTools.Modules.FolderSize.Components;

// Top-N view of the largest folders below the root, computed in memory.
public class TopFoldersView : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired] public FolderNode Root { get; set; } = default!;
    [Parameter] public int Limit { get; set; } = 100;

    private List<FolderNode> _top = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "topn-table");
        builder.AddMarkupContent(2,
            "<thead><tr><th class=\"col-rank\">#</th><th>Path</th>" +
            "<th class=\"col-size\">Total size</th><th class=\"col-num\">Files</th>" +
            "<th class=\"col-num\">Folders</th></tr></thead>");
        builder.OpenElement(3, "tbody");
        // The rank is just the row position, starting at 1, because _top is already sorted by
        // size, largest first.
        int rank = 1;
        foreach (var f in _top)
        {
            builder.OpenElement(4, "tr");

            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "class", "num col-rank");
            builder.AddContent(7, rank++);
            builder.CloseElement();

            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "path");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "copy");
            // Each foreach iteration has its own f, so every row's handler copies that row's path,
            // not the last one.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(f.FullPath)));
            builder.AddAttribute(13, "title", "Copy path");
            builder.AddContent(14, "⧉");
            builder.CloseElement();
            builder.AddContent(15, " ");
            builder.AddContent(16, f.FullPath);
            builder.CloseElement();

            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "num col-size");
            builder.AddContent(19, FormatBytes(f.TotalBytes));
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "class", "num col-num");
            builder.AddContent(22, f.TotalFileCount);
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddAttribute(24, "class", "num col-num");
            builder.AddContent(25, f.TotalFolderCount);
            builder.CloseElement();

            builder.CloseElement();
        }
        // The placeholder row spans all five header columns.
        if (_top.Count == 0)
        {
            builder.AddMarkupContent(26, "<tr><td colspan=\"5\" class=\"empty\">No folders yet.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The root itself is excluded, so only its descendants are ranked; a Limit of zero or less
        // makes Take return nothing, which renders the placeholder row.
        _top = Root.EnumerateAllFolders()
            .Where(f => f != Root)
            .OrderByDescending(f => f.TotalBytes)
            .Take(Limit)
            .ToList();
    }

    private async Task Copy(string text)
    {
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); }
        catch { /* clipboard API requires https/localhost; ignore failures */ }
    }

    private static string FormatBytes(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches PB; for example,
        // 1572864 becomes 1536 KB, then 1.5 MB. Negative values skip the loop and stay in B.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {u[i]}";
    }
}

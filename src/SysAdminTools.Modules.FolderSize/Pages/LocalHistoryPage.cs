/*
 * A routable Blazor page at /tools/folder-size/history. It sets the browser title, then renders
 * the local storage tabs above a HistoryView with NetworkMode false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.FolderSize.Components;

namespace SysAdminTools.Modules.FolderSize.Pages;

/// <summary>The saved local scans, under the local storage tabs.</summary>
[Route("/tools/folder-size/history")]
public class LocalHistoryPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle receives its text as a RenderFragment lambda. Sequence 2 belongs to that
        // fragment's own builder.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Storage scan — history")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.OpenComponent<LocalStorageTabs>(5);
        builder.CloseComponent();
        builder.OpenComponent<HistoryView>(8);
        // Passed explicitly as false, the same flag NewScanForm uses to tell local roots from UNC
        // roots.
        builder.AddComponentParameter(9, "NetworkMode", false);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

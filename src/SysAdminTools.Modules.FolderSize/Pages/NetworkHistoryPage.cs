/*
 * Renders the saved network scans at their route: a page title, then the network storage tab strip
 * and the shared history view with NetworkMode set to true, inside one dashboard section. Unlike
 * the two scan pages, it adds no heading or hint markup before the view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.FolderSize.Components;

namespace SysAdminTools.Modules.FolderSize.Pages;

/// <summary>The saved network scans, under the network storage tabs.</summary>
[Route("/tools/network-storage/history")]
public class NetworkHistoryPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Network storage scan — history")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.OpenComponent<NetworkStorageTabs>(5);
        builder.CloseComponent();
        builder.OpenComponent<HistoryView>(8);
        builder.AddComponentParameter(9, "NetworkMode", true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

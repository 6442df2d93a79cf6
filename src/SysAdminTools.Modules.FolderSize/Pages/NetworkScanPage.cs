/*
 * Renders the network share scan page at its route. The page shows a page title, then the network
 * storage tab strip, a heading, a hint line and the shared scan form, inside one dashboard
 * section.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.FolderSize.Components;

namespace SysAdminTools.Modules.FolderSize.Pages;

/// <summary>The new-scan form for network shares, under the network storage tabs.</summary>
[Route("/tools/network-storage")]
public class NetworkScanPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Network storage scan")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.OpenComponent<NetworkStorageTabs>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<h1>Network storage scan</h1>\n");
        builder.AddMarkupContent(7, "<p class=\"subtle\">Scan an SMB share, optionally connecting with the stored credential for its server.</p>\n");
        builder.OpenComponent<NewScanForm>(8);
        // True switches the shared form into network mode; LocalScanPage renders the same form
        // with false.
        builder.AddComponentParameter(9, "NetworkMode", true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

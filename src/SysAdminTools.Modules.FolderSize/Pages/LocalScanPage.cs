/*
 * Renders the local-folder scan page at its route. The page shows a page title, then the local
 * storage tab strip, a heading, a hint line and the shared scan form, all inside one dashboard
 * section. It holds no state or logic of its own, so all interaction happens inside the form
 * component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.FolderSize.Components;

namespace SysAdminTools.Modules.FolderSize.Pages;

/// <summary>The new-scan form for local folders, under the local storage tabs.</summary>
[Route("/tools/folder-size")]
public class LocalScanPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Storage scan")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.OpenComponent<LocalStorageTabs>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<h1>Storage scan</h1>\n");
        builder.AddMarkupContent(7, "<p class=\"subtle\">Scan a local folder: see which folders and files take the space.</p>\n");
        builder.OpenComponent<NewScanForm>(8);
        // False here is the only thing that sets this page apart from NetworkScanPage, which
        // renders the same form with true.
        builder.AddComponentParameter(9, "NetworkMode", false);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

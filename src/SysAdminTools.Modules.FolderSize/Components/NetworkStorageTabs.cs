/*
 * Renders the tab bar for the network-storage tool with three NavLinks: "New scan", "History" and
 * "Share credentials". Each gets the "is-active" class when the current URL matches its href.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace SysAdminTools.Modules.FolderSize.Components;

public class NetworkStorageTabs : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "tabs tool-tabs");

        builder.OpenComponent<NavLink>(2);
        builder.AddComponentParameter(3, "class", "tab");
        builder.AddComponentParameter(4, "ActiveClass", "is-active");
        builder.AddComponentParameter(5, "href", "/tools/network-storage");
        // Exact matching stops "New scan" from also lighting up on the history and credentials
        // pages, which share this href as a prefix.
        builder.AddComponentParameter(6, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "New scan")));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n");

        builder.OpenComponent<NavLink>(10);
        builder.AddComponentParameter(11, "class", "tab");
        builder.AddComponentParameter(12, "ActiveClass", "is-active");
        // History and credentials use the default prefix matching, so each stays highlighted on
        // any path beneath its href.
        builder.AddComponentParameter(13, "href", "/tools/network-storage/history");
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "History")));
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n");

        builder.OpenComponent<NavLink>(17);
        builder.AddComponentParameter(18, "class", "tab");
        builder.AddComponentParameter(19, "ActiveClass", "is-active");
        builder.AddComponentParameter(20, "href", "/tools/network-storage/credentials");
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, "Share credentials")));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

/*
 * Renders the tab bar for the local folder-size tool with two NavLinks, "New scan" and "History",
 * each styled "is-active" when the current URL matches its href.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace SysAdminTools.Modules.FolderSize.Components;

public class LocalStorageTabs : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "tabs tool-tabs");

        builder.OpenComponent<NavLink>(2);
        builder.AddComponentParameter(3, "class", "tab");
        builder.AddComponentParameter(4, "ActiveClass", "is-active");
        builder.AddComponentParameter(5, "href", "/tools/folder-size");
        // Exact matching keeps "New scan" unhighlighted on the history page, whose URL starts with
        // this href.
        builder.AddComponentParameter(6, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "New scan")));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n");

        builder.OpenComponent<NavLink>(10);
        builder.AddComponentParameter(11, "class", "tab");
        builder.AddComponentParameter(12, "ActiveClass", "is-active");
        // Default prefix matching highlights this tab on the history URL and any path below it.
        builder.AddComponentParameter(13, "href", "/tools/folder-size/history");
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "History")));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

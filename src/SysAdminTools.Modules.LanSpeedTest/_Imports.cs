/*
 * Declares an empty component in the module's root namespace, with no route, parameters or state;
 * its render method emits nothing.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.LanSpeedTest.Pages;

namespace SysAdminTools.Modules.LanSpeedTest;

public class _Imports : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    }
}

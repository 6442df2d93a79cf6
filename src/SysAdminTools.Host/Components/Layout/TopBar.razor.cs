/*
 * Holds the top bar's state: a breadcrumb built from the current URI, a tooltip from Env, the
 * account and privilege level read once on Windows, and a theme kept in step with JavaScript
 * functions under sysadmintools. The theme is fetched after the first render and again on each
 * toggle. A JSException from either call is swallowed, so the "light" default stays.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SysAdminTools.Core.Machine;
using SysAdminTools.Core.Security;

namespace SysAdminTools.Host.Components.Layout;

public partial class TopBar
{
    [Inject] private IJSRuntime JsRuntime { get; set; } = default!;

    private PrivilegeLevel _priv;
    private string _account = "";
    private string _theme = "light";

    private string RoleTooltip
    {
        get
        {
            var domainOrWorkgroup = Env.DomainOrWorkgroup;
            return string.IsNullOrEmpty(domainOrWorkgroup) ? Env.Label : $"{Env.Label} — {domainOrWorkgroup}";
        }
    }

    private string Breadcrumb
    {
        get
        {
            // rel has no leading slash. For example, a URI of base + "disks/" gives "disks/",
            // which is shown as "/disks", while the base itself gives "" and shows "Dashboard".
            var rel = Nav.ToBaseRelativePath(Nav.Uri);
            return rel switch
            {
                "" or "/" => "Dashboard",
                _         => "/" + rel.Trim('/')
            };
        }
    }

    private async Task OpenPalette()
    {
        await JsRuntime.InvokeVoidAsync("sysadmintools.openCommandPalette");
    }

    private async Task ToggleTheme()
    {
        try
        {
            _theme = await JsRuntime.InvokeAsync<string>("sysadmintools.toggleTheme");
        }
        catch (JSException)
        {
            // If JS hasn't loaded yet, ignore
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _theme = await JsRuntime.InvokeAsync<string>("sysadmintools.getTheme");
                StateHasChanged();
            }
            catch (JSException) { }
        }
    }

    protected override void OnInitialized()
    {
        // On other platforms _priv keeps its enum default and _account stays empty.
        if (OperatingSystem.IsWindows())
        {
            _priv    = PrivilegeInspector.Current();
            _account = PrivilegeInspector.CurrentAccountName();
        }
        // InvokeAsync moves the re-render onto the component's dispatcher, so Breadcrumb is
        // recomputed after each navigation.
        Nav.LocationChanged += (_, _) => InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Values not matched here fall back to the enum member's name.
    /// </summary>
    private static string PrivLabel(PrivilegeLevel p) => p switch
    {
        PrivilegeLevel.LocalSystem => "SYSTEM",
        PrivilegeLevel.LocalAdmin  => "Admin",
        PrivilegeLevel.Standard    => "User",
        _                          => p.ToString()
    };
}

using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.NetworkScanner.Pages;
using SysAdminTools.Modules.NetworkScanner.Services;
using SysAdminTools.Modules.NetworkScanner.Services.Snmp;

namespace SysAdminTools.Modules.NetworkScanner;

/// <summary>
/// The SNMP topology tool: registers the discovery engine, the remembered target lists and the
/// vendor lookup they use, with the topology page and its sidebar entry.
/// </summary>
public sealed class NetworkScannerModule : ISysAdminModule
{
    /// <summary>The route of the topology page.</summary>
    public const string TopologyRoute = "/tools/network-scanner/topology";

    public string Id => "network-scanner";
    public string Name => "SNMP topology";
    public string Description => "Maps switches, routers and the hosts on their ports from SNMP (v2c, read-only): LLDP/CDP links, bridge tables and gateway ARP.";
    public string Icon => "network";
    public ModuleCategory Category => ModuleCategory.Network;
    public ModuleMode SupportedModes => ModuleMode.Client | ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.Standard;
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    public void Register(IModuleRegistrationContext ctx)
    {
        ctx.Services.AddSingleton<OuiLookup>();
        ctx.Services.AddSingleton<TopologyDiscovery>();
        ctx.Services.AddScoped<TopologyTargetRepository>();

        ctx.AddNavigation(new NavEntry(Id, "SNMP topology", TopologyRoute, Icon, Category, 20));
        ctx.MapPage(TopologyRoute, typeof(TopologyPage));
    }
}

/*
 * Plugs the LAN speed test into the host by declaring its metadata and registering its options,
 * background services, test clients, navigation entry and page in one Register call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.LanSpeedTest.Pages;
using SysAdminTools.Modules.LanSpeedTest.Services;

namespace SysAdminTools.Modules.LanSpeedTest;

public sealed class LanSpeedTestModule : ISysAdminModule
{
    public string Id => "lan-speed-test";
    public string Name => "LAN speed test";
    public string Description => "Throughput test — raw TCP between instances, or over an existing SMB share (no firewall change on the far side).";
    public string Icon => "activity";
    public ModuleCategory Category => ModuleCategory.Diagnostics;
    public ModuleMode SupportedModes => ModuleMode.Client | ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.Standard;
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    public void Register(IModuleRegistrationContext ctx)
    {
        // A missing or empty configuration section falls back to default options, so consumers
        // always receive a non-null instance.
        ctx.Services.AddSingleton(ctx.Configuration.GetSection(SpeedTestOptions.SectionName).Get<SpeedTestOptions>() ?? new SpeedTestOptions());
        ctx.Services.AddSingleton<PeerDiscoveryService>();
        // Resolving through the singleton makes the hosted service the same discovery instance
        // other services inject, not a second copy.
        ctx.Services.AddHostedService(sp => sp.GetRequiredService<PeerDiscoveryService>());
        ctx.Services.AddHostedService<SpeedTestServer>();
        // Transient, so each resolution gets a fresh client.
        ctx.Services.AddTransient<SpeedTestClient>();
        ctx.Services.AddTransient<SmbSpeedTestClient>();

        // The route here must match the MapPage path below.
        ctx.AddNavigation(new NavEntry(Id, "LAN speed test", "/tools/lan-speed-test", Icon, Category, 30));
        ctx.MapPage("/tools/lan-speed-test", typeof(SpeedTestPage));
    }
}

/*
 * Registers the event-log analyzer with the host. The properties describe the module: its ID,
 * Diagnostics category, client and domain modes, and local-admin privilege. Register adds the
 * analyzer service to dependency injection and exposes a single page through both a navigation
 * entry and a mapped route.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.EventLogAnalyzer.Pages;
using SysAdminTools.Modules.EventLogAnalyzer.Services;

namespace SysAdminTools.Modules.EventLogAnalyzer;

/// <summary>Scan Windows event logs for the problems a sysadmin cares about.</summary>
public sealed class EventLogAnalyzerModule : ISysAdminModule
{
    public string Id => "event-log";
    public string Name => "Event log analyzer";
    public string Description => "Scan the Application / System / Security logs and flag likely PC/server problems.";
    public string Icon => "alert-triangle";
    public ModuleCategory Category => ModuleCategory.Diagnostics;
    /// <summary>
    /// A flags value: one module serves both client and domain modes.
    /// </summary>
    public ModuleMode SupportedModes => ModuleMode.Client | ModuleMode.Domain;

    // The Security log needs admin; the scan degrades gracefully without it.
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.LocalAdmin;
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    public void Register(IModuleRegistrationContext ctx)
    {
        // Scoped lifetime gives one analyzer per DI scope; the instance holds only a logger,
        // because all scan state lives in locals of Analyze.
        ctx.Services.AddScoped<Services.EventLogAnalyzer>();

        // The route here must equal the one passed to MapPage, or the nav link points at no page.
        ctx.AddNavigation(new NavEntry(Id, Name, "/tools/event-log", Icon, Category, Order: 60));
        ctx.MapPage("/tools/event-log", typeof(EventLogPage));
    }
}

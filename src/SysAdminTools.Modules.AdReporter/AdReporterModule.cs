/*
 * Describes the AD reporter module to the host through ISysAdminModule properties, and in Register
 * adds the AdReports service, a navigation entry and the page route for AdReportPage.
 */
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.AdReporter.Pages;
using SysAdminTools.Modules.AdReporter.Services;

namespace SysAdminTools.Modules.AdReporter;

public sealed class AdReporterModule : ISysAdminModule
{
    public string Id => "ad-reporter";
    public string Name => "AD reporter";
    public string Description => "Active Directory reports — who's in the privileged groups, and more.";
    public string? Icon => "shield";
    public ModuleCategory Category => ModuleCategory.DirectoryServices;
    public ModuleMode SupportedModes => ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.Standard;
    public IReadOnlyList<string> RequiredWindowsFeatures => [];

    public void Register(IModuleRegistrationContext ctx)
    {
        // Scoped registration, so each dependency-injection scope gets its own AdReports instance.
        ctx.Services.AddScoped<AdReports>();

        // This link and the MapPage call below use the same route string, so change both together.
        ctx.AddNavigation(new NavEntry(Id, "AD reporter", "/tools/ad-reporter", Icon, Category, Order: 40));
        ctx.MapPage("/tools/ad-reporter", typeof(AdReportPage));
    }
}

/*
 * Describes the permissions tool to the host through its module metadata. Register then adds the
 * scanner service, a navigation entry and the page route.
 */
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.PermissionsReporter.Pages;
using SysAdminTools.Modules.PermissionsReporter.Services;

namespace SysAdminTools.Modules.PermissionsReporter;

public sealed class PermissionsReporterModule : ISysAdminModule
{
    public string Id => "permissions";
    public string Name => "Permissions reporter";
    public string Description => "Report NTFS folder owners and ACLs; flag inheritance breaks, broad grants and orphaned SIDs.";
    public string Icon => "lock";
    public ModuleCategory Category => ModuleCategory.Security;
    public ModuleMode SupportedModes => ModuleMode.Client | ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.LocalAdmin;
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    /// <summary>
    /// The scanner is scoped, so each scope gets its own instance. The route string here must match
    /// the page's Route attribute.
    /// </summary>
    public void Register(IModuleRegistrationContext ctx)
    {
        ctx.Services.AddScoped<PermissionsScanner>();

        ctx.AddNavigation(new NavEntry(Id, Name, "/tools/permissions", Icon, Category, Order: 50));
        ctx.MapPage("/tools/permissions", typeof(PermissionsPage));
    }
}

using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.LockoutInvestigator.Pages;
using SysAdminTools.Modules.LockoutInvestigator.Services;

namespace SysAdminTools.Modules.LockoutInvestigator;

/// <summary>
/// Lockout Investigator — given a user, surface the *cause* of their lockouts rather than just
/// listing the events.
/// </summary>
public sealed class LockoutInvestigatorModule : ISysAdminModule
{
    public string Id => "lockout-investigator";
    public string Name => "Lockout investigator";
    public string Description => "Find why an AD account keeps locking out — pinpoint the source and fix stale credentials.";
    public string Icon => "unlock";
    public ModuleCategory Category => ModuleCategory.DirectoryServices;
    /// <summary>
    /// The tool reads Active Directory, so it is offered in domain mode only.
    /// </summary>
    public ModuleMode SupportedModes => ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.Standard;
    /// <summary>
    /// An empty list means the tool needs no extra Windows features installed.
    /// </summary>
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    public void Register(IModuleRegistrationContext ctx)
    {
        // Both services are scoped, so each request or circuit gets its own instance.
        ctx.Services.AddScoped<LockoutService>();
        ctx.Services.AddScoped<LockoutSourceScanner>();
        // The navigation path must match the route mapped on the next line, or the menu entry
        // leads to no page.
        ctx.AddNavigation(new NavEntry(Id, Name, "/tools/lockout-investigator", Icon, Category, Order: 50));
        ctx.MapPage("/tools/lockout-investigator", typeof(LockoutPage));
    }
}

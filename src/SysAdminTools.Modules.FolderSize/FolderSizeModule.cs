/*
 * Describes the storage-scan tool to the host through ISysAdminModule metadata. Register then adds
 * its services, two navigation entries and seven page routes to the registration context, and both
 * navigation entries share the module's Id and Storage category.
 */
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Modules;
using SysAdminTools.Modules.FolderSize.Pages;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize;

public sealed class FolderSizeModule : ISysAdminModule
{
    public string Id => "folder-size";
    public string Name => "Storage scan";
    public string Description => "Scan local folders or network shares — see what's eating disk.";
    public string Icon => "folder-tree";
    public ModuleCategory Category => ModuleCategory.Storage;
    public ModuleMode SupportedModes => ModuleMode.Client | ModuleMode.Domain;
    public RequiredPrivilege RequiredPrivilege => RequiredPrivilege.None;
    public IReadOnlyList<string> RequiredWindowsFeatures => Array.Empty<string>();

    public void Register(IModuleRegistrationContext ctx)
    {
        // The scan manager is a singleton, so every scope shares one instance. The repository and
        // the credential store are scoped and get a new instance per DI scope.
        ctx.Services.AddSingleton<FolderScanManager>();
        ctx.Services.AddScoped<ScanRepository>();
        ctx.Services.AddScoped<CredentialStore>();

        ctx.AddNavigation(new NavEntry(Id, "Storage scan", "/tools/folder-size", Icon, Category, Order: 10));
        ctx.AddNavigation(new NavEntry(Id, "Network storage scan", "/tools/network-storage", "server", Category, Order: 11));

        ctx.MapPage("/tools/folder-size",                    typeof(LocalScanPage));
        ctx.MapPage("/tools/folder-size/history",            typeof(LocalHistoryPage));
        ctx.MapPage("/tools/network-storage",                typeof(NetworkScanPage));
        ctx.MapPage("/tools/network-storage/history",        typeof(NetworkHistoryPage));
        ctx.MapPage("/tools/network-storage/credentials",    typeof(CredentialsPage));
        // The guid constraints make these routes match only when each segment parses as a GUID, so
        // other text after /tools/folder-size/ reaches neither DiffPage nor ScanViewPage.
        ctx.MapPage("/tools/folder-size/diff/{a:guid}/{b:guid}", typeof(DiffPage));
        ctx.MapPage("/tools/folder-size/{scanId:guid}", typeof(ScanViewPage));
    }
}

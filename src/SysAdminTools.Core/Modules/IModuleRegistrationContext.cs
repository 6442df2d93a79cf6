using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SysAdminTools.Core.Modules;

/// <summary>What the host hands a module while it registers.</summary>
public interface IModuleRegistrationContext
{
    IServiceCollection Services { get; }
    IConfiguration Configuration { get; }

    void AddNavigation(NavEntry entry);
    void MapPage(string route, Type componentType);
    void AddMigration<TMigration>() where TMigration : IModuleMigration;
}

/// <summary>Marks a module's database migration, registered through
/// <see cref="IModuleRegistrationContext.AddMigration{TMigration}"/>.</summary>
public interface IModuleMigration
{
}

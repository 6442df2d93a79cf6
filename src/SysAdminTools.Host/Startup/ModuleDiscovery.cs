/*
 * Finds plug-in modules at startup by loading each file in the app's base directory that matches
 * SysAdminTools.Modules.*.dll. For every concrete ISysAdminModule type with a parameterless
 * constructor, it creates an instance and lets it register services, navigation, pages and
 * migrations through a ModuleRegistrationContext that writes into one shared ModuleRegistry. That
 * registry is added to the services as a singleton and also returned. A failure while loading,
 * scanning, creating or registering is logged, and only that assembly or type is skipped.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SysAdminTools.Core.Modules;

namespace SysAdminTools.Host.Startup;

public static class ModuleDiscovery
{
    private const string ModuleDllPattern = "SysAdminTools.Modules.*.dll";

    public static ModuleRegistry DiscoverAndRegister(
        IServiceCollection services,
        IConfiguration configuration,
        ILogger logger)
    {
        var registry = new ModuleRegistry();
        // This is the same instance the modules fill below, so resolving it later yields their
        // entries.
        services.AddSingleton(registry);

        var appDir = AppContext.BaseDirectory;
        // Subdirectories are not searched.
        var dllPaths = Directory.EnumerateFiles(appDir, ModuleDllPattern, SearchOption.TopDirectoryOnly);

        foreach (var dllPath in dllPaths)
        {
            Assembly asm;
            try
            {
                asm = Assembly.LoadFrom(dllPath);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to load module assembly {Dll}", dllPath);
                continue;
            }

            IEnumerable<Type> moduleTypes;
            try
            {
                // GetTypes runs here, inside the try, so a load failure is caught below even
                // though Where is deferred.
                moduleTypes = asm.GetTypes().Where(IsConcreteModule);
            }
            catch (ReflectionTypeLoadException rtle)
            {
                logger.LogWarning(rtle, "ReflectionTypeLoadException scanning {Asm} — using loadable types only", asm.FullName);
                // rtle.Types holds null in place of each type that failed to load, so those
                // entries are dropped before filtering.
                moduleTypes = rtle.Types.Where(t => t is not null).Cast<Type>().Where(IsConcreteModule);
            }

            foreach (var moduleType in moduleTypes)
            {
                ISysAdminModule module;
                try
                {
                    module = (ISysAdminModule)Activator.CreateInstance(moduleType)!;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to instantiate module type {Type}", moduleType.FullName);
                    continue;
                }

                try
                {
                    var ctx = new ModuleRegistrationContext(services, configuration, registry, module);
                    // If Register throws, the module and its assembly are not recorded. Anything
                    // it had already added to services or the registry before throwing stays.
                    module.Register(ctx);
                    registry.AddModule(module);
                    // Several modules in one assembly add it repeatedly, and the registry keeps it
                    // only once.
                    registry.AddAssembly(asm);
                    logger.LogInformation("Registered module {ModuleId} ({Name})", module.Id, module.Name);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Module {Type} threw during Register()", moduleType.FullName);
                }
            }
        }

        logger.LogInformation("Module discovery complete: {Count} module(s) registered", registry.Modules.Count);
        return registry;
    }

    private static bool IsConcreteModule(Type t) =>
        t is not null
        && !t.IsAbstract
        && !t.IsInterface
        && typeof(ISysAdminModule).IsAssignableFrom(t)
        && t.GetConstructor(Type.EmptyTypes) is not null;
}

/// <summary>
/// Each module gets its own context, so everything it adds goes into the shared registry and
/// service collection.
/// </summary>
internal sealed class ModuleRegistrationContext : IModuleRegistrationContext
{
    private readonly ModuleRegistry _registry;
    private readonly ISysAdminModule _module;

    public ModuleRegistrationContext(
        IServiceCollection services,
        IConfiguration configuration,
        ModuleRegistry registry,
        ISysAdminModule module)
    {
        Services      = services;
        Configuration = configuration;
        _registry     = registry;
        _module       = module;
    }

    public IServiceCollection Services      { get; }
    public IConfiguration     Configuration { get; }

    public void AddNavigation(NavEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _registry.AddNav(entry);
    }

    /// <summary>
    /// The route is only validated. What is recorded is the component's assembly, which
    /// AdditionalAssemblies then exposes.
    /// </summary>
    public void MapPage(string route, Type componentType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        ArgumentNullException.ThrowIfNull(componentType);
        _registry.AddAssembly(componentType.Assembly);
    }

    public void AddMigration<TMigration>() where TMigration : IModuleMigration
    {
        _registry.AddMigration(typeof(TMigration));
        // Each migration type is registered as a transient IModuleMigration, so resolving an
        // enumerable of IModuleMigration yields one instance per registered type.
        Services.AddTransient(typeof(IModuleMigration), typeof(TMigration));
    }
}

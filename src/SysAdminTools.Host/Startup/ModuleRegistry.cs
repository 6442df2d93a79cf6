/*
 * Accumulates what module discovery found: module instances, navigation entries, distinct
 * assemblies and migration types. NavByCategory filters navigation by a mode and groups it for
 * display.
 */
using System.Collections.Concurrent;
using System.Reflection;
using SysAdminTools.Core.Modules;

namespace SysAdminTools.Host.Startup;

public sealed class ModuleRegistry
{
    private readonly List<ISysAdminModule>                         _modules        = new();
    private readonly List<NavEntry>                                _nav            = new();
    /// <summary>
    /// Used as a set: TryAdd ignores an assembly already present.
    /// </summary>
    private readonly ConcurrentDictionary<Assembly, byte>          _assemblies     = new();
    private readonly List<Type>                                    _migrationTypes = new();

    public IReadOnlyList<ISysAdminModule> Modules            => _modules;
    public IReadOnlyList<NavEntry>        NavEntries         => _nav;
    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public IReadOnlyList<Assembly>        AdditionalAssemblies => _assemblies.Keys.ToList();
    public IReadOnlyList<Type>            MigrationTypes       => _migrationTypes;

    internal void AddModule(ISysAdminModule module) => _modules.Add(module);
    internal void AddNav(NavEntry entry)            => _nav.Add(entry);
    internal void AddAssembly(Assembly asm)         => _assemblies.TryAdd(asm, 0);
    internal void AddMigration(Type migrationType)  => _migrationTypes.Add(migrationType);

    public IEnumerable<IGrouping<ModuleCategory, NavEntry>> NavByCategory(ModuleMode mode)
    {
        // ToDictionary throws if two modules share an Id.
        var modeById = _modules.ToDictionary(m => m.Id, m => m.SupportedModes);
        return _nav
            .Where(n =>
                !modeById.TryGetValue(n.ModuleId, out var supported) ||
                (supported & mode) != 0)
            .OrderBy(n => n.Order)
            .ThenBy(n => n.Label, StringComparer.OrdinalIgnoreCase)
            .GroupBy(n => n.Category);
    }
}

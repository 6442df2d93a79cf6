namespace SysAdminTools.Core.Modules;

/// <summary>A tool module the host discovers in a <c>SysAdminTools.Modules.*.dll</c> next to it
/// and lets register its services, navigation and pages.</summary>
public interface ISysAdminModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string? Icon { get; }
    ModuleCategory Category { get; }
    ModuleMode SupportedModes { get; }
    RequiredPrivilege RequiredPrivilege { get; }
    IReadOnlyList<string> RequiredWindowsFeatures { get; }

    void Register(IModuleRegistrationContext ctx);
}

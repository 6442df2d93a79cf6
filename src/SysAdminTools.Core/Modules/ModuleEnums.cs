namespace SysAdminTools.Core.Modules;

/// <summary>The sidebar bucket a module's entries are grouped under.</summary>
public enum ModuleCategory
{
    Storage,
    Network,
    DirectoryServices,
    Security,
    Diagnostics,
    System,
}

/// <summary>The machine modes a module is offered in; a module may support several.</summary>
[Flags]
public enum ModuleMode
{
    Client = 1,
    Domain = 2,
}

/// <summary>The rights a module needs to do its full work.</summary>
public enum RequiredPrivilege
{
    None,
    Standard,
    LocalAdmin,
}

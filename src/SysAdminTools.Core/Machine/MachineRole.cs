namespace SysAdminTools.Core.Machine;

/// <summary>The machine's Windows role, as <see cref="MachineEnvironment"/> labels it.</summary>
public enum MachineRole
{
    Unknown,
    WorkgroupWorkstation,
    DomainWorkstation,
    WorkgroupServer,
    DomainServer,
    DomainController,
}

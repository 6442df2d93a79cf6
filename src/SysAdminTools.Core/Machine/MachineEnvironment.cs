/*
 * Derives host classification flags, a suggested module mode and display labels from one
 * MachineRole value, alongside an optional domain or workgroup name. Every property is recomputed
 * from Role on each read, and nothing is cached. An Unknown role reaches only the default arms, so
 * it is neither domain-joined nor a server and suggests Client mode.
 */
using SysAdminTools.Core.Modules;

namespace SysAdminTools.Core.Machine;

/// <summary>Everything a module needs to know about the host to pick the right mode and render
/// the right working/error messaging.</summary>
public sealed record MachineEnvironment(
    MachineRole Role,
    string? DomainOrWorkgroup)
{
    /// <summary>
    /// DomainController is both domain-joined and a server, so IsDomainJoined and IsServer are both
    /// true for it.
    /// </summary>
    public bool IsDomainJoined => Role is MachineRole.DomainWorkstation
                                       or MachineRole.DomainServer
                                       or MachineRole.DomainController;

    public bool IsServer => Role is MachineRole.WorkgroupServer
                                 or MachineRole.DomainServer
                                 or MachineRole.DomainController;

    public bool IsDomainController => Role == MachineRole.DomainController;

    /// <summary>
    /// A WorkgroupServer is a server but not domain-joined, so it gets Client mode.
    /// </summary>
    public ModuleMode SuggestedMode => IsDomainJoined ? ModuleMode.Domain : ModuleMode.Client;

    /// <summary>
    /// The discard arm catches Unknown and any role value not listed.
    /// </summary>
    public string Label => Role switch
    {
        MachineRole.WorkgroupWorkstation => "Workgroup workstation",
        MachineRole.DomainWorkstation => "Domain-joined workstation",
        MachineRole.WorkgroupServer => "Workgroup server",
        MachineRole.DomainServer => "Domain-joined server",
        MachineRole.DomainController => "AD domain controller",
        _ => "Unknown role",
    };

    public string ShortLabel => Role switch
    {
        MachineRole.WorkgroupWorkstation => "Workgroup PC",
        MachineRole.DomainWorkstation => "Domain PC",
        MachineRole.WorkgroupServer => "Workgroup Server",
        MachineRole.DomainServer => "Member Server",
        MachineRole.DomainController => "Domain Controller",
        _ => "Unknown",
    };

    /// <summary>CSS modifier suffix matching <see cref="MachineRole"/>.</summary>
    public string CssModifier => Role switch
    {
        MachineRole.WorkgroupWorkstation => "workgroup-workstation",
        MachineRole.DomainWorkstation => "domain-workstation",
        MachineRole.WorkgroupServer => "workgroup-server",
        MachineRole.DomainServer => "domain-server",
        MachineRole.DomainController => "domain-controller",
        _ => "unknown",
    };

    /// <summary>
    /// Shared default instance with a null domain or workgroup name.
    /// </summary>
    public static MachineEnvironment Unknown { get; } = new(MachineRole.Unknown, DomainOrWorkgroup: null);
}

using SysAdminTools.Core.Machine;
using SysAdminTools.Platform.Windows.Domain;

namespace SysAdminTools.Host.Startup;

/// <summary>Finds the machine's role for the host's <see cref="MachineEnvironment"/> singleton.</summary>
public static class MachineEnvironmentDetector
{
    /// <summary>
    /// <see cref="MachineRoleInfo.Detect"/> answers on Windows; when it returns Unknown (or off
    /// Windows) the environment variables decide: USERDNSDOMAIN set means domain-joined in that
    /// domain, USERDOMAIN alone a workgroup machine, neither Unknown.
    /// </summary>
    public static MachineEnvironment Detect(Func<string, string?> getVariable)
    {
        var detected = OperatingSystem.IsWindows() ? MachineRoleInfo.Detect() : MachineEnvironment.Unknown;
        if (detected.Role != MachineRole.Unknown)
        {
            return detected;
        }

        var dnsDomain = getVariable("USERDNSDOMAIN");
        if (!string.IsNullOrWhiteSpace(dnsDomain))
        {
            return new MachineEnvironment(MachineRole.DomainWorkstation, dnsDomain);
        }

        return string.IsNullOrWhiteSpace(getVariable("USERDOMAIN"))
            ? MachineEnvironment.Unknown
            : new MachineEnvironment(MachineRole.WorkgroupWorkstation, DomainOrWorkgroup: null);
    }
}

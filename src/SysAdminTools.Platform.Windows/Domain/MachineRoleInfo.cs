using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SysAdminTools.Core.Machine;

namespace SysAdminTools.Platform.Windows.Domain;

/// <summary>
/// Reports the machine's Windows role — workstation, server or Domain Controller — via
/// <c>DsRoleGetPrimaryDomainInformation</c>. This is the reliable signal on a DC,
/// where <c>%LOGONSERVER%</c> is absent or wrong because a DC does not log on
/// against another DC.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineRoleInfo
{
    /// <summary>
    /// Queries the role. Returns <see cref="MachineEnvironment.Unknown"/> when the API
    /// is unavailable or errors — callers fall back to env-var signals.
    /// </summary>
    public static MachineEnvironment Detect()
    {
        nint bufferPtr = nint.Zero;
        try
        {
            int rc = DsRoleGetPrimaryDomainInformation(
                null,
                DsRolePrimaryDomainInfoLevel.Basic,
                out bufferPtr);

            if (rc != 0 || bufferPtr == nint.Zero)
                return MachineEnvironment.Unknown;

            var info = Marshal.PtrToStructure<DSROLE_PRIMARY_DOMAIN_INFO_BASIC>(bufferPtr);

            string? domain = info.DomainNameDns != nint.Zero
                ? Marshal.PtrToStringUni(info.DomainNameDns)
                : Marshal.PtrToStringUni(info.DomainNameFlat);

            if (string.IsNullOrWhiteSpace(domain))
                domain = Marshal.PtrToStringUni(info.DomainNameFlat);

            var role = info.MachineRole switch
            {
                DsRoleMachineRole.StandaloneWorkstation => MachineRole.WorkgroupWorkstation,
                DsRoleMachineRole.MemberWorkstation => MachineRole.DomainWorkstation,
                DsRoleMachineRole.StandaloneServer => MachineRole.WorkgroupServer,
                DsRoleMachineRole.MemberServer => MachineRole.DomainServer,
                DsRoleMachineRole.PrimaryDomainController or DsRoleMachineRole.BackupDomainController
                                                => MachineRole.DomainController,
                _ => MachineRole.Unknown,
            };

            return new MachineEnvironment(role, string.IsNullOrWhiteSpace(domain) ? null : domain);
        }
        catch (DllNotFoundException)
        {
            // Non-Windows or stripped Netapi32 — fall through.
            return MachineEnvironment.Unknown;
        }
        catch (EntryPointNotFoundException)
        {
            // DsRoleGetPrimaryDomainInformation missing on embedded SKUs.
            return MachineEnvironment.Unknown;
        }
        finally
        {
            if (bufferPtr != nint.Zero)
                DsRoleFreeMemory(bufferPtr);
        }
    }

#pragma warning disable SYSLIB1054

    [DllImport("Netapi32.dll", EntryPoint = "DsRoleGetPrimaryDomainInformation", CharSet = CharSet.Unicode)]
    private static extern int DsRoleGetPrimaryDomainInformation(
        string? lpServer,
        DsRolePrimaryDomainInfoLevel infoLevel,
        out nint buffer);

    [DllImport("Netapi32.dll", EntryPoint = "DsRoleFreeMemory")]
    private static extern void DsRoleFreeMemory(nint buffer);

#pragma warning restore SYSLIB1054

    private enum DsRolePrimaryDomainInfoLevel
    {
        Basic = 1,
    }
    private enum DsRoleMachineRole : uint
    {
        StandaloneWorkstation = 0,
        MemberWorkstation = 1,
        StandaloneServer = 2,
        MemberServer = 3,
        PrimaryDomainController = 4,
        BackupDomainController = 5,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DSROLE_PRIMARY_DOMAIN_INFO_BASIC
    {
        public DsRoleMachineRole MachineRole;
        public uint Flags;
        public nint DomainNameFlat;
        public nint DomainNameDns;
        public nint DomainForestName;
        public Guid DomainGuid;
    }
}

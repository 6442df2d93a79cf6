using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SysAdminTools.Platform.Windows.Domain;

/// <summary>
/// Answers "which AD domain is this machine a member of?" by calling the Win32 NetAPI
/// function <c>NetGetJoinInformation</c>. Workgroup and unjoined machines return
/// null; Entra-joined (AzureAD / MDM) machines also return null because they are not
/// members of a classic AD domain.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DomainInfo
{
    /// <summary>
    /// Returns the domain name when the machine is domain-joined to an AD domain,
    /// or null when it is workgroup, unjoined, or Entra-only.
    /// </summary>
    public static string? GetJoinedDomain()
    {
        nint nameBufferPtr = nint.Zero;
        try
        {
            int rc = NetGetJoinInformation(null, out nameBufferPtr, out var status);
            if (rc != 0) return null;

            if (status != NetJoinStatus.NetSetupDomainName) return null;

            return Marshal.PtrToStringUni(nameBufferPtr);
        }
        finally
        {
            if (nameBufferPtr != nint.Zero)
                NetApiBufferFree(nameBufferPtr);
        }
    }

    /// <summary>Convenience wrapper. True when <see cref="GetJoinedDomain"/> is non-null.</summary>
    public static bool IsDomainJoined() => GetJoinedDomain() is not null;

    [DllImport("Netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetGetJoinInformation(string? server, out nint domain, out NetJoinStatus status);

    [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    private enum NetJoinStatus
    {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined = 1,
        NetSetupWorkgroupName = 2,
        NetSetupDomainName = 3,
    }
}

/*
 * Declares the Windows native calls of the platform layer: FindFirstFileExW, FindNextFileW and
 * FindClose for listing directories, SendARP for resolving a MAC, and the WNet pair for SMB
 * connections. The find calls fill WIN32_FIND_DATA, whose properties join split halves of size and
 * time, and hand back a SafeFindHandle that closes itself. Only the kernel32 calls set the last
 * error; the iphlpapi and mpr calls report failure in their return value.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SysAdminTools.Platform.Windows.Native;

/// <summary>kernel32 directory enumeration: <c>FindFirstFileExW</c> / <c>FindNextFileW</c> /
/// <c>FindClose</c>, with the constants the enumerator reads.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Win32 error codes to compare with Marshal.GetLastWin32Error after a find call.
    /// </summary>
    public const int ERROR_SUCCESS = 0;
    public const int ERROR_FILE_NOT_FOUND = 2;
    public const int ERROR_PATH_NOT_FOUND = 3;
    public const int ERROR_ACCESS_DENIED = 5;
    public const int ERROR_NO_MORE_FILES = 18;

    /// <summary>
    /// Passed as dwAdditionalFlags so FindFirstFileExW uses a larger buffer per directory query.
    /// </summary>
    public const int FIND_FIRST_EX_LARGE_FETCH = 2;

    /// <summary>
    /// Compared with WIN32_FIND_DATA.ReparseTag to tell junctions, symbolic links and cloud
    /// placeholders apart.
    /// </summary>
    public const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
    public const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
    public const uint IO_REPARSE_TAG_CLOUD = 0x9000001A;

    public enum FINDEX_INFO_LEVELS
    {
        FindExInfoStandard = 0,
        FindExInfoBasic = 1,
    }

    public enum FINDEX_SEARCH_OPS
    {
        FindExSearchNameMatch = 0,
        FindExSearchLimitToDirectories = 1,
        FindExSearchLimitToDevices = 2,
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFindHandle FindFirstFileExW(
        string lpFileName,
        FINDEX_INFO_LEVELS fInfoLevelId,
        out WIN32_FIND_DATA lpFindFileData,
        FINDEX_SEARCH_OPS fSearchOp,
        IntPtr lpSearchFilter,
        int dwAdditionalFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextFileW(SafeFindHandle hFindFile, out WIN32_FIND_DATA lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindClose(IntPtr hFindFile);

    /// <summary>A find handle that closes with <c>FindClose</c>.</summary>
    public sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The marshaller needs this parameterless constructor to create the handle
        /// FindFirstFileExW returns; ownsHandle true makes disposal call ReleaseHandle.
        /// </summary>
        public SafeFindHandle()
            : base(ownsHandle: true)
        {
        }

        /// <summary>
        /// The base class treats 0 and -1 as invalid, so a failed FindFirstFileExW, which returns
        /// -1, never reaches FindClose.
        /// </summary>
        protected override bool ReleaseHandle() => FindClose(handle);
    }
}

/// <summary>The Win32 <c>WIN32_FIND_DATAW</c> structure.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WIN32_FIND_DATA
{
    /// <summary>
    /// Fields must stay in native order; each FILETIME is split into two uints so no 64-bit
    /// alignment padding enters the layout.
    /// </summary>
    public FileAttributes dwFileAttributes;
    public uint ftCreationTimeLow;
    public uint ftCreationTimeHigh;
    public uint ftLastAccessTimeLow;
    public uint ftLastAccessTimeHigh;
    public uint ftLastWriteTimeLow;
    public uint ftLastWriteTimeHigh;
    /// <summary>
    /// The high size half comes first; FileSize shifts it up 32 bits, so high 1 and low 0 give
    /// 4,294,967,296 bytes.
    /// </summary>
    public uint nFileSizeHigh;
    public uint nFileSizeLow;
    public uint dwReserved0;
    public uint dwReserved1;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string cFileName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string cAlternateFileName;

    public readonly bool IsDotOrDotDot => cFileName is "." or "..";

    public readonly bool IsDirectory => (dwFileAttributes & FileAttributes.Directory) != 0;

    public readonly long FileSize => ((long)nFileSizeHigh << 32) | nFileSizeLow;

    /// <summary>The last write time as UTC ticks, converted from its FILETIME.</summary>
    public readonly long LastWriteTimeUtcTicks =>
        DateTime.FromFileTimeUtc(((long)ftLastWriteTimeHigh << 32) | ftLastWriteTimeLow).Ticks;

    /// <summary>The reparse tag, which Windows leaves in dwReserved0 for reparse points.</summary>
    public readonly uint ReparseTag =>
        (dwFileAttributes & FileAttributes.ReparsePoint) != 0 ? dwReserved0 : 0;
}

/// <summary>iphlpapi: ARP resolution.</summary>
internal static class IpHlpApiNativeMethods
{
    /// <summary>
    /// pMacAddr receives the MAC; phyAddrLen goes in as the buffer size and comes back as the bytes
    /// written. The result is an error code, 0 on success.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    public static extern int SendARP(uint destIp, uint srcIp, byte[] pMacAddr, ref int phyAddrLen);
}

/// <summary>mpr: SMB connections through the Windows network redirector.</summary>
internal static class WNetNativeMethods
{
    public const uint RESOURCETYPE_DISK = 1;
    public const uint CONNECT_NONE = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NETRESOURCEW
    {
        /// <summary>
        /// Field order and Unicode strings must match the native NETRESOURCEW, since the struct is
        /// passed by ref.
        /// </summary>
        public uint dwScope;
        public uint dwType;
        public uint dwDisplayType;
        public uint dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetAddConnection2W(ref NETRESOURCEW lpNetResource, string? lpPassword, string? lpUserName, uint dwFlags);

    /// <summary>
    /// fForce true drops the connection even with files open on it.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetCancelConnection2W(string lpName, uint dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fForce);
}

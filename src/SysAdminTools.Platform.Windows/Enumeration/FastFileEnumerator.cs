using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SysAdminTools.Core.Common;
using SysAdminTools.Platform.Windows.Native;

namespace SysAdminTools.Platform.Windows.Enumeration;

/// <summary>
/// <c>FindFirstFileEx</c>-based directory enumerator. Yields the non-dot children of
/// a directory as <see cref="FileEntry"/> structs. The iterator owns its find handle.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FastFileEnumerator
{
    public enum Outcome
    {
        Completed,
        AccessDenied,
        PathNotFound,
        UnknownError,
    }

    /// <summary>
    /// Enumerates the children of <paramref name="path"/>. Errors surface as default entries;
    /// use <see cref="EnumerateWithOutcome"/> to tell them apart.
    /// </summary>
    public static IEnumerable<FileEntry> EnumerateDirectory(string path, CancellationToken ct = default)
    {
        foreach (var (entry, _) in EnumerateWithOutcome(path, ct))
            yield return entry;
    }

    public static IEnumerable<(FileEntry Entry, Outcome Outcome)> EnumerateWithOutcome(
        string path, CancellationToken ct = default)
    {
        string searchPath = PathUtils.EnsureLongPathPrefix(path) + "\\*";

        using var handle = NativeMethods.FindFirstFileExW(
            searchPath,
            NativeMethods.FINDEX_INFO_LEVELS.FindExInfoBasic,
            out var first,
            NativeMethods.FINDEX_SEARCH_OPS.FindExSearchNameMatch,
            IntPtr.Zero,
            NativeMethods.FIND_FIRST_EX_LARGE_FETCH);

        if (handle.IsInvalid)
        {
            int err = Marshal.GetLastPInvokeError();
            handle.Dispose();
            yield return (default, ClassifyError(err));
            yield break;
        }

        // Emit first before entering the loop.
        do
        {
            ct.ThrowIfCancellationRequested();
            if (first.IsDotOrDotDot) continue;
            yield return (ToEntry(path, first), Outcome.Completed);
        } while (NativeMethods.FindNextFileW(handle, out first));

        int terminalError = Marshal.GetLastPInvokeError();          // ERROR_NO_MORE_FILES (18) is expected.
        if (terminalError is not (NativeMethods.ERROR_NO_MORE_FILES or NativeMethods.ERROR_SUCCESS))
            yield return (default, terminalError == NativeMethods.ERROR_ACCESS_DENIED ? Outcome.AccessDenied : Outcome.UnknownError);
    }

    private static FileEntry ToEntry(string parent, in WIN32_FIND_DATA d) => new(
        fullPath: Path.Combine(parent, d.cFileName),
        name: d.cFileName,
        size: d.IsDirectory ? 0L : d.FileSize,
        attributes: d.dwFileAttributes,
        lastWriteTimeUtcTicks: d.LastWriteTimeUtcTicks,
        reparseTag: d.ReparseTag);

    private static Outcome ClassifyError(int err) => err switch
    {
        NativeMethods.ERROR_ACCESS_DENIED => Outcome.AccessDenied,
        NativeMethods.ERROR_FILE_NOT_FOUND or NativeMethods.ERROR_PATH_NOT_FOUND => Outcome.PathNotFound,
        _ => Outcome.UnknownError,
    };
}

/// <summary>One row from a directory enumeration — populated straight from <c>WIN32_FIND_DATA</c>.</summary>
public readonly struct FileEntry
{
    public FileEntry(string fullPath, string name, long size, FileAttributes attributes,
        long lastWriteTimeUtcTicks, uint reparseTag = 0)
    {
        FullPath = fullPath;
        Name = name;
        Size = size;
        Attributes = attributes;
        LastWriteTimeUtcTicks = lastWriteTimeUtcTicks;
        ReparseTag = reparseTag;
    }

    public string FullPath { get; }
    public string Name { get; }
    public long Size { get; }
    public FileAttributes Attributes { get; }
    public long LastWriteTimeUtcTicks { get; }

    /// <summary>Raw reparse tag when <see cref="Attributes"/> carries <c>FILE_ATTRIBUTE_REPARSE_POINT</c>; otherwise 0.</summary>
    public uint ReparseTag { get; }

    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
    public bool IsHidden => (Attributes & FileAttributes.Hidden) != 0;
    public bool IsSystem => (Attributes & FileAttributes.System) != 0;

    /// <summary>True for NTFS junctions and symbolic links.</summary>
    public bool IsDirectoryLink => IsReparsePoint &&
        (ReparseTag == NativeMethods.IO_REPARSE_TAG_MOUNT_POINT || ReparseTag == NativeMethods.IO_REPARSE_TAG_SYMLINK);

    /// <summary>True for OneDrive / iCloud / Dropbox placeholder files (cloud-only, not yet hydrated).</summary>
    public bool IsCloudPlaceholder => IsReparsePoint &&
        (ReparseTag & 0xFFFF0FFFu) == NativeMethods.IO_REPARSE_TAG_CLOUD;

    /// <summary>Extension including the leading dot (".exe"); empty for directories and files with no dot.</summary>
    public string Extension
    {
        get
        {
            if (IsDirectory) return string.Empty;
            int dot = Name.LastIndexOf('.');
            return dot > 0 ? Name[dot..] : string.Empty;
        }
    }
}

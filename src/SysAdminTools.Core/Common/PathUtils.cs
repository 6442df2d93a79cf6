namespace SysAdminTools.Core.Common;

/// <summary>Helpers for Windows paths: UNC parts and the <c>\\?\</c> long-path prefix.</summary>
public static class PathUtils
{
    private const string LongPrefix = @"\\?\";
    private const string LongUncPrefix = @"\\?\UNC\";

    /// <summary>True for <c>\\server\share…</c> paths (device paths such as <c>\\?\C:\</c> aside).</summary>
    public static bool IsUnc(string? path) =>
        path is { Length: > 2 } && path.StartsWith(@"\\", StringComparison.Ordinal) && path[2] is not ('?' or '.' or '\\');

    /// <summary>The server of a UNC path (<c>\\server\share\x</c> → <c>server</c>), or null.</summary>
    public static string? ExtractUncServer(string? path)
    {
        var parts = UncParts(path);
        return parts.Length >= 1 ? parts[0] : null;
    }

    /// <summary>The share root of a UNC path (<c>\\server\share\x</c> → <c>\\server\share</c>), or null
    /// when the path names no share.</summary>
    public static string? ExtractUncShareRoot(string? path)
    {
        var parts = UncParts(path);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : null;
    }

    /// <summary>Adds the <c>\\?\</c> (or <c>\\?\UNC\</c>) prefix that lifts the MAX_PATH limit from
    /// a fully qualified path; prefixed and relative paths come back unchanged.</summary>
    public static string EnsureLongPathPrefix(string path)
    {
        if (path.StartsWith(LongPrefix, StringComparison.Ordinal)) return path;
        if (IsUnc(path)) return LongUncPrefix + path[2..];
        return Path.IsPathFullyQualified(path) ? LongPrefix + path : path;
    }

    private static string[] UncParts(string? path) =>
        IsUnc(path)
            ? path![2..].Split('\\', StringSplitOptions.RemoveEmptyEntries)
            : [];
}

using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace SysAdminTools.Modules.PermissionsReporter.Services;

public sealed record PermissionScanOptions(string RootPath, int MaxDepth, bool IncludeInherited);

public sealed record PermissionScanResult(
    string RootPath,
    int FoldersScanned,
    int InheritanceBreaks,                // folders where access rules are protected (inheritance off)
    IReadOnlyList<AceRow> Aces,
    IReadOnlyList<string> Skipped)
{
    public int BroadGrants { get; } = Aces.Count(a => a.BroadPrincipal);
    public int OrphanSids { get; } = Aces.Count(a => a.OrphanSid);
}

/// <summary>
/// Walks a subtree and reads each folder's NTFS DACL — who's granted access, with what rights,
/// where inheritance is broken. Reads the DACL directly rather than shelling out to icacls
/// (faster, and the data is structured). Read-only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PermissionsScanner
{
    private readonly ILogger<PermissionsScanner> _log;
    public PermissionsScanner(ILogger<PermissionsScanner> log) => _log = log;

    // Hard safety: a deep recursion into the wrong place reads a lot of ACLs — and slightly
    // overloading the target device is a real cost, so this stays cautious.
    private const int MaxFolders = 25_000;

    public PermissionScanResult Scan(PermissionScanOptions options, CancellationToken ct = default)
    {
        var root = options.RootPath.Trim().TrimEnd('\\');
        // A drive root keeps its backslash: a bare "C:" is the drive's current folder, not its root.
        if (root.EndsWith(':')) root += '\\';
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            throw new DirectoryNotFoundException($"Path doesn't exist or isn't accessible: {options.RootPath}");

        var aces = new List<AceRow>();
        var skipped = new List<string>();
        int breaks = 0, folders = 0;
        var capped = false;

        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (path, depth) = stack.Pop();

            if (folders >= MaxFolders) { capped = true; break; }
            folders++;

            var failure = ReadFolder(path, options.IncludeInherited, aces, ref breaks);
            if (failure is not null) skipped.Add($"{path} — {failure}");

            if (depth < options.MaxDepth)
            {
                foreach (var d in SysAdminTools.Platform.Windows.Enumeration.FastFileEnumerator.EnumerateDirectory(path, ct))
                    if (d.IsDirectory && !d.IsDirectoryLink) stack.Push((d.FullPath, depth + 1));
            }
        }

        if (capped) skipped.Add($"(scan stopped at the {MaxFolders:N0}-folder safety cap — narrow the path or reduce depth)");

        _log.LogInformation("Permissions scan of {Root}: {Folders} folders, {Aces} ACEs, {Breaks} inheritance breaks, {Skipped} skipped",
            root, folders, aces.Count, breaks, skipped.Count);

        return new PermissionScanResult(root, folders, breaks, aces, skipped);
    }

    // Read one folder's DACL (+ inheritance state) into the accumulator. Returns a failure reason, or null.
    private static string? ReadFolder(string path, bool includeInherited, List<AceRow> aces, ref int breaks)
    {
        DirectorySecurity ds;
        try
        {
            ds = new DirectorySecurity(path, AccessControlSections.Access | AccessControlSections.Owner);
        }
        catch (PrivilegeNotHeldException) { return "insufficient privilege"; }
        catch (UnauthorizedAccessException) { return "access denied"; }
        catch (Exception ex) { return ex.GetType().Name; }

        var inheritanceProtected = ds.AreAccessRulesProtected;
        if (inheritanceProtected) breaks++;

        AuthorizationRuleCollection rules;
        try { rules = ds.GetAccessRules(true, includeInherited, typeof(SecurityIdentifier)); }
        catch (Exception ex) { return $"ACL read failed: {ex.GetType().Name}"; }

        foreach (var rule in rules.OfType<FileSystemAccessRule>())
        {
            var sid = rule.IdentityReference.Value;
            var (name, unmapped) = ResolveSid(rule.IdentityReference);
            aces.Add(new AceRow(
                path,
                name,
                sid,
                rule.AccessControlType.ToString(),
                rule.FileSystemRights.ToString(),
                rule.IsInherited,
                inheritanceProtected,
                IsBroad(sid),
                unmapped,
                IsBuiltIn(sid)));
        }
        return null;
    }

    private static (string Name, bool Unmapped) ResolveSid(IdentityReference id)
    {
        var sid = id.Value;
        try
        {
            var account = (NTAccount)id.Translate(typeof(NTAccount));
            return (account.Value, false);
        }
        catch (IdentityNotMappedException)
        {
            // A domain SID we can't resolve — usually a removed user or a stale migration SID.
            var isDomainSid = sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase);
            return ("(unresolved SID)", isDomainSid);
        }
        catch (Exception) { return ("(unresolved SID)", false); }
    }

    // Everyone and Authenticated Users — the grants that bite during a migration audit.
    private static bool IsBroad(string sid) => sid is "S-1-1-0" or "S-1-5-11";

    // SYSTEM / Administrators / TrustedInstaller etc. — expected.
    private static bool IsBuiltIn(string sid) =>
        !sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) && !IsBroad(sid);
}

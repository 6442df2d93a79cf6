/*
 * Exercises PermissionsScanner's folder walk on a temporary root/a/b/c tree, created for each test
 * and deleted afterwards. Each walked folder lands in Skipped as its path, a dash separator and
 * the exception name. Walked recovers the visited paths by cutting at that separator and sorting
 * them. The tests check the folder count, the depth limit and that a directory link is not
 * followed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysAdminTools.Modules.PermissionsReporter.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.PermissionsReporter.Tests;

/// <summary>The folder walk over a temporary tree root/a/b/c; reading ACLs is Windows-only, so here
/// every folder walked lands in Skipped with its reason.</summary>
public sealed class PermissionsScannerTests : IDisposable
{
    /// <summary>
    /// Unique per instance, and xUnit creates one instance per test, so tests never share a tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sat-perms-").FullName;

    public PermissionsScannerTests() => Directory.CreateDirectory(Path.Combine(_root, "a", "b", "c"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds a new scanner on each use, with a no-op logger and without the host.
    /// </summary>
    private static PermissionsScanner Scanner => new(NullLogger<PermissionsScanner>.Instance);

    /// <summary>
    /// Sorted so the comparison does not depend on enumeration order.
    /// </summary>
    private static IEnumerable<string> Walked(PermissionScanResult result) =>
        result.Skipped.Select(s => s[..s.IndexOf(" — ", StringComparison.Ordinal)]).Order();

    [Fact]
    public async Task Scan_through_the_host_walks_every_folder_and_skips_each_with_its_reason()
    {
        using var factory = new HostFactory();
        using var client = factory.CreateClient();
        // The page is fetched first, which checks that the module is wired into the host.
        Assert.Contains("Hide built-in / system principals", await client.GetStringAsync("/tools/permissions"));
        using var scope = factory.Services.CreateScope();
        var scanner = scope.ServiceProvider.GetRequiredService<PermissionsScanner>();

        // Depth 20 exceeds the tree's three levels, so all four folders are reached.
        var result = scanner.Scan(new PermissionScanOptions(_root, 20, IncludeInherited: true));

        Assert.Equal(4, result.FoldersScanned);
        Assert.Empty(result.Aces);
        Assert.All(result.Skipped, s => Assert.EndsWith(" — PlatformNotSupportedException", s));
        Assert.Equal(new[] { _root, Path.Combine(_root, "a"), Path.Combine(_root, "a", "b"), Path.Combine(_root, "a", "b", "c") }, Walked(result));
        // A missing root throws at once instead of giving an empty result.
        Assert.Throws<DirectoryNotFoundException>(() => scanner.Scan(new PermissionScanOptions(Path.Combine(_root, "missing"), 3, false)));
    }

    [Fact]
    public void The_walk_stops_at_the_maximum_depth()
    {
        // Depth 0 scans only the root; depth 2 reaches a/b but not c.
        Assert.Equal(1, Scanner.Scan(new PermissionScanOptions(_root, 0, false)).FoldersScanned);
        Assert.Equal(new[] { _root, Path.Combine(_root, "a"), Path.Combine(_root, "a", "b") }, Walked(Scanner.Scan(new PermissionScanOptions(_root, 2, false))));
    }

    [Fact]
    public void The_walk_does_not_follow_directory_links()
    {
        // The link points back at a, so following it would walk and count a's folders a second
        // time.
        Directory.CreateSymbolicLink(Path.Combine(_root, "link"), Path.Combine(_root, "a"));

        var result = Scanner.Scan(new PermissionScanOptions(_root, 20, false));

        // Still four folders: the link is neither counted nor listed in Skipped.
        Assert.Equal(4, result.FoldersScanned);
        Assert.DoesNotContain(result.Skipped, s => s.Contains("link"));
    }
}

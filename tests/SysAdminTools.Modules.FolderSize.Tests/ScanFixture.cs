/*
 * Builds a test host, a DI scope from it and a bUnit context that falls back to that scope, then
 * writes a small folder tree under the host's data directory for scans to walk. Tests start scans
 * through FolderScanManager and poll the in-memory scan until it ends. Completed and failed scans
 * are also awaited until their metadata has been saved. Dispose releases the bUnit context first,
 * then the scope and host it draws services from.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.FolderSize.Tests;

/// <summary>A host with the module joined, a folder tree to scan, and a bUnit context that
/// renders the module's components with the host's services.</summary>
public sealed class ScanFixture : IDisposable
{
    public ScanFixture(IReadOnlyDictionary<string, string?>? settings = null)
    {
        Host = new HostFactory(settings);
        Scope = Host.Services.CreateScope();
        Ui = new BunitContext();
        // Loose mode makes unplanned JS interop calls from components return defaults instead of
        // throwing.
        Ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services that bUnit lacks are resolved from the host scope, so pages share
        // CredentialStore and AppDbContext with the tests.
        Ui.Services.AddFallbackServiceProvider(Scope.ServiceProvider);
        Tree = Path.Combine(Host.DataDirectory, "tree");
        // Each entry feeds a skip rule or a quoting case in the scan tests. The hidden, OneDrive,
        // excluded and link folders are meant to be skipped, and the name with a comma and quotes
        // exercises escaping.
        Write("a/big.bin", 3000);
        Write("a/b/note, \"x\".txt", 100);
        Write("top.csv", 10);
        Write(".hidden/h.txt", 7);
        Write("OneDrive - Org/o.txt", 5);
        Write("OneDriveBackup/k.txt", 5);
        Write("excluded/e.txt", 5);
        // This link points back at a, so a walk that followed it would count a's files twice.
        Directory.CreateSymbolicLink(Path.Combine(Tree, "link"), Path.Combine(Tree, "a"));
    }

    public HostFactory Host { get; }
    public IServiceScope Scope { get; }
    public BunitContext Ui { get; }
    public string Tree { get; }
    public FolderScanManager Manager => Host.Services.GetRequiredService<FolderScanManager>();
    public ScanRepository Repository => Scope.ServiceProvider.GetRequiredService<ScanRepository>();

    public void Write(string relative, int bytes)
    {
        var path = Path.Combine(Tree, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    /// <summary>Waits until the scan has ended and, when it completed or failed, was saved.</summary>
    public async Task<FolderScan> FinishedAsync(Guid id)
    {
        // Up to 300 polls 100 ms apart, about 30 seconds, before giving up.
        for (var i = 0; i < 300; i++)
        {
            var scan = Manager.GetInMemory(id)!;
            // Cancelled scans return at once, with no wait for the repository.
            if (scan.State is ScanState.Cancelled
                || (scan.State is ScanState.Completed or ScanState.Failed && await Repository.GetMetaAsync(id) is not null))
                return scan;
            await Task.Delay(100);
        }
        throw new TimeoutException($"Scan {id} did not finish.");
    }

    public Task<FolderScan> ScanAsync(FolderScanOptions options) => FinishedAsync(Manager.Start(options).Id);

    public void Dispose()
    {
        Ui.Dispose();
        Scope.Dispose();
        Host.Dispose();
    }
}

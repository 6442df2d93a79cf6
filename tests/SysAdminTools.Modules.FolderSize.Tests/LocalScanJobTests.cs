/*
 * Drives the storage scan module through its Blazor pages with bUnit, on a ScanFixture. The tests
 * use its Ui to render, its Manager to start and look up scans, its Tree as the folder to scan and
 * its Host for the database. Scans are started from the form or the manager and awaited until
 * finished. Tests then check the counters, the live pause, resume and cancel controls, the scan
 * view's tabs and exports, and saved scans reopened by a second host on the same database.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Components;
using SysAdminTools.Modules.FolderSize.Pages;
using SysAdminTools.Modules.FolderSize.Services;
using SysAdminTools.Tests;

namespace SysAdminTools.Modules.FolderSize.Tests;

/// <summary>The storage scan's jobs, through the module as the host joins it.</summary>
public sealed class LocalScanJobTests
{
    [Fact]
    public async Task New_scan_refuses_an_empty_path_then_starts_with_the_options_and_opens_the_scan_view()
    {
        using var f = new ScanFixture();
        var page = f.Ui.Render<LocalScanPage>();

        // Submitting without a path shows the form error and leaves the page in place.
        page.Find("button.btn-primary").Click();
        Assert.Equal("Enter a folder to scan.", page.Find(".form-error").TextContent);

        // The second submit carries a parallelism of 2, link following on, hidden files off and
        // one excluded folder.
        page.Find("input.root-path").Input(f.Tree);
        page.Find("input.parallelism").Change("2");
        page.Find("input[name=follow-reparse]").Change(true);
        page.Find("input[name=include-hidden]").Change(false);
        page.Find("textarea.excluded-paths").Change(Path.Combine(f.Tree, "excluded"));
        page.Find("button.btn-primary").Click();

        var uri = f.Ui.Services.GetRequiredService<NavigationManager>().Uri;
        // A started scan navigates to its own view. The URL ends in the scan's 36-character GUID,
        // which is parsed back to await the scan.
        Assert.Matches("/tools/folder-size/[0-9a-f-]{36}$", uri);
        var scan = await f.FinishedAsync(Guid.Parse(uri[^36..]));
        Assert.Equal(ScanState.Completed, scan.State);
        // The excluded paths are taken from the stored options as the scan parsed them, so only
        // the other fields are compared literally.
        Assert.Equal(new FolderScanOptions(f.Tree, 2, true, false, true, false, scan.Options.ExcludedPaths), scan.Options);
        // a/ twice (also through the followed link), top.csv and the two OneDrive folders' files.
        Assert.Equal(2 * 3100 + 10 + 5 + 5, scan.BytesScanned);
        // The excluded folder adds neither files nor bytes.
        Assert.Equal(7, scan.FilesScanned);
    }

    [Fact]
    public async Task Scan_view_shows_live_counters_pauses_resumes_and_cancels()
    {
        using var f = new ScanFixture();
        // /usr gives a real tree large enough to watch a scan running, which ties this test to a
        // Unix host.
        var id = f.Manager.Start(new FolderScanOptions("/usr", MaxDegreeOfParallelism: 2)).Id;
        var view = f.Ui.Render<ScanViewPage>(p => p.Add(v => v.ScanId, id));

        // WaitForAssertion re-checks after each render until the check passes or ten seconds run
        // out, since the scan progresses on other threads.
        view.WaitForAssertion(() => Assert.Contains("/usr/", view.Find(".scan-current").TextContent), TimeSpan.FromSeconds(10));
        // The secondary button toggles pause and resume, and the click runs on the renderer's
        // dispatcher.
        await view.InvokeAsync(() => view.Find(".scan-actions .btn-secondary").Click());
        view.WaitForAssertion(() => Assert.Equal("Paused", view.Find(".scan-state").TextContent), TimeSpan.FromSeconds(10));
        // After 300 ms to settle, the file count must stay the same for another 500 ms, so the
        // workers have stopped and not just the display.
        await Task.Delay(300);
        var paused = f.Manager.GetInMemory(id)!.FilesScanned;
        await Task.Delay(500);
        Assert.Equal(paused, f.Manager.GetInMemory(id)!.FilesScanned);

        await view.InvokeAsync(() => view.Find(".scan-actions .btn-secondary").Click());
        // Resuming shows as the count rising past its paused value.
        view.WaitForAssertion(() => Assert.True(f.Manager.GetInMemory(id)!.FilesScanned > paused), TimeSpan.FromSeconds(10));
        await view.InvokeAsync(() => view.Find(".scan-actions .btn-danger").Click());
        // Cancel ends the scan as Cancelled, and the view then shows that state.
        Assert.Equal(ScanState.Cancelled, (await f.FinishedAsync(id)).State);
        view.WaitForAssertion(() => Assert.Equal("Cancelled", view.Find(".scan-state").TextContent), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Scan_view_tabs_and_exports_work_on_a_finished_scan()
    {
        using var f = new ScanFixture();
        var scan = await f.ScanAsync(new FolderScanOptions(f.Tree));
        var view = f.Ui.Render<ScanViewPage>(p => p.Add(v => v.ScanId, scan.Id));
        Assert.Contains("Completed", view.Find(".scan-meta").TextContent);
        Assert.Contains("7 files", view.Find(".scan-meta").TextContent);

        // The first click collapses the root to a single row, and the second expands it back to
        // six rows.
        view.FindAll(".tree-row")[0].Click();
        Assert.Single(view.FindAll(".tree-row"));
        view.FindAll(".tree-row")[0].Click();
        Assert.Equal(6, view.FindAll(".tree-row").Count);

        Tab(view, "Treemap");
        var treemap = view.FindComponent<TreemapView>();
        // Clicking a folder rectangle zooms the treemap into it, shown by the breadcrumb reading
        // the root and then a.
        treemap.FindAll("rect.tm-folder")[0].Click();
        view.Render(_ => { }); // the page renders again, handing the treemap the same root
        Assert.Equal([f.Tree, "a"], treemap.FindAll(".bc-link").Select(b => b.TextContent));
        // The first breadcrumb link returns to the root and leaves one link.
        treemap.FindAll(".bc-link")[0].Click();
        Assert.Single(treemap.FindAll(".bc-link"));

        Tab(view, "Top files");
        Assert.Contains("big.bin", view.Find(".topn-table tbody tr").TextContent);
        Tab(view, "Top folders");
        Assert.Contains(Path.Combine(f.Tree, "a"), view.Find(".topn-table tbody tr").TextContent);
        Tab(view, "Skipped");
        Assert.Contains("Directory link", view.Find(".topn-table tbody").TextContent);

        // The first two actions export CSV and JSON through sysadmintools.download. Its first
        // argument is the file's bytes, and its second is the name built from the scan ID without
        // hyphens.
        view.FindAll(".scan-actions button")[0].Click();
        view.FindAll(".scan-actions button")[1].Click();
        var downloads = f.Ui.JSInterop.Invocations["sysadmintools.download"];
        Assert.Equal([$"folder-size-{scan.Id:N}.csv", $"folder-size-{scan.Id:N}.json"], downloads.Select(d => d.Arguments[1]));
        // The CSV opens with its header row.
        Assert.StartsWith("FullPath,Size,LastWriteUtc,Folder", System.Text.Encoding.UTF8.GetString((byte[])downloads[0].Arguments[0]!));
    }

    [Fact]
    public async Task Saved_scans_are_listed_reopened_after_a_restart_and_diffed()
    {
        Guid first, second;
        string database;
        // Only the database path leaves this block, and the fixture is disposed before the second
        // host starts.
        using (var f = new ScanFixture())
        {
            first = (await f.ScanAsync(new FolderScanOptions(f.Tree))).Id;
            // 500 more bytes under a/ between the two scans give the diff its +500 B and its two
            // entries under Grew.
            f.Write("a/grown.bin", 500);
            second = (await f.ScanAsync(new FolderScanOptions(f.Tree))).Id;
            var history = f.Ui.Render<LocalHistoryPage>();
            history.WaitForAssertion(() => Assert.Equal(2, history.FindAll(".history-table tbody tr").Count));
            // The network history page lists none of these local scans.
            var other = f.Ui.Render<NetworkHistoryPage>();
            other.WaitForAssertion(() => Assert.Contains("No saved scans yet.", other.Markup));
            database = f.Host.DatabasePath;
        }

        // HostFactory applies test settings after its own Database:Path, so this host opens the
        // first host's database and its saved scans.
        using var restarted = new HostFactory(new Dictionary<string, string?> { ["Database:Path"] = database });
        using var client = restarted.CreateClient();
        Assert.Contains("folder-size/" + first, await client.GetStringAsync("/tools/folder-size/history"));
        Assert.Contains("7 files", await client.GetStringAsync($"/tools/folder-size/{first}"));
        var diff = await client.GetStringAsync($"/tools/folder-size/diff/{first}/{second}");
        // The plus sign is HTML-encoded in the page, hence &#x2B;.
        Assert.Contains("&#x2B;500 B", diff);
        Assert.Matches(@"Grew <span class=""tab-count"">2</span>", diff);
        Assert.Matches(@"Unchanged <span class=""tab-count"">\d+</span>", diff);
    }

    /// <summary>
    /// Switches the scan view to the tab with this exact text. Single fails if no tab or more than
    /// one matches.
    /// </summary>
    private static void Tab(IRenderedComponent<ScanViewPage> view, string name) =>
        view.FindAll("nav.tabs .tab").Single(t => t.TextContent == name).Click();
}

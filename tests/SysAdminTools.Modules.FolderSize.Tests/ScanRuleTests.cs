/*
 * Checks the FolderSize scan rules, both on the ScanFixture tree and on data built in memory. The
 * walk and repository tests run real scans through the fixture and read back what was skipped and
 * saved. The diff, Top files and CSV tests need no host: they build nodes, a FolderNode tree or a
 * FolderScan directly and check ordering, filtering and quoting. Expected values are derived from
 * the fixed sizes and names given in each test.
 */
using Bunit;
using SysAdminTools.Core.Data.Entities;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Components;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Tests;

/// <summary>The storage scan's rules: what a walk skips, what is saved, how scans diff,
/// how Top files filters and how CSV export quotes.</summary>
public sealed class ScanRuleTests
{
    [Fact]
    public async Task Walk_skips_directory_links_cloud_sync_roots_excluded_prefixes_and_hidden_folders()
    {
        using var f = new ScanFixture();
        // The exclusion is given as EXCLUDED while the folder is named excluded, so prefix
        // matching must ignore case.
        var scan = await f.ScanAsync(new FolderScanOptions(f.Tree, IncludeHidden: false, SkipCloudSyncRoots: true,
            ExcludedPaths: [Path.Combine(f.Tree, "EXCLUDED")]));

        // Keyed by folder name, so ToDictionary would throw if two skipped folders shared a name.
        var reasons = scan.Skipped.ToDictionary(s => Path.GetFileName(s.Path), s => s.Reason);
        Assert.StartsWith("Directory link (tag 0xA000000C)", reasons["link"]);
        Assert.StartsWith("Cloud sync root (OneDrive - Org)", reasons["OneDrive - Org"]);
        Assert.StartsWith("Excluded by user pattern", reasons["excluded"]);
        Assert.Equal("Hidden folder", reasons[".hidden"]);
        Assert.Equal(4, reasons.Count);
        // 3000 from a/big.bin, plus 100 from the note, 10 from top.csv and 5 from k.txt. The
        // hidden, OneDrive - Org, excluded and link folders add nothing.
        Assert.Equal(3000 + 100 + 10 + 5, scan.BytesScanned); // OneDriveBackup is no sync root
    }

    [Fact]
    public async Task Repository_saves_loads_lists_renames_and_deletes_a_scan()
    {
        using var f = new ScanFixture();
        var scan = await f.ScanAsync(new FolderScanOptions(f.Tree));
        var repo = f.Repository;

        var loaded = (await repo.LoadAsync(scan.Id))!;
        Assert.Equal(ScanState.Completed, loaded.State);
        Assert.Equal(scan.Root.TotalBytes, loaded.Root.TotalBytes);
        // Sorting both sides makes the comparison independent of the order the tree is loaded in.
        Assert.Equal(scan.Root.EnumerateAllFiles().Select(x => (x.Name, x.Size)).Order(),
            loaded.Root.EnumerateAllFiles().Select(x => (x.Name, x.Size)).Order());
        Assert.Equal(scan.Skipped.Select(s => s.Path), loaded.Skipped.Select(s => s.Path));
        Assert.Equal(scan.Options, loaded.Options);

        // The folder-size key lists only this module's scans, and this scan is the only one saved.
        Assert.Equal([scan.Id], (await repo.ListAsync("folder-size")).Select(s => s.Id));
        // Rename trims surrounding whitespace.
        await repo.RenameAsync(scan.Id, "  before cleanup ");
        Assert.Equal("before cleanup", (await repo.GetMetaAsync(scan.Id))!.Name);

        // Delete removes both the metadata and the stored tree.
        await repo.DeleteAsync(scan.Id);
        Assert.Null(await repo.GetMetaAsync(scan.Id));
        Assert.Null(await repo.LoadAsync(scan.Id));
    }

    [Fact]
    public void Diff_classifies_each_folder_and_orders_by_size_of_change_then_path()
    {
        static ScanNode N(string path, long bytes) => new() { FullPath = path, Name = Path.GetFileName(path), TotalBytes = bytes };
        var a = new[] { N("/r", 95), N("/r/x", 50), N("/r/gone", 10), N("/r/same", 5), N("/r/shrink", 30) };
        // /R/X in b pairs with /r/x in a, so paths are compared case-insensitively and the row
        // shows a's spelling.
        var b = new[] { N("/r", 112), N("/R/X", 80), N("/r/new", 7), N("/r/same", 5), N("/r/shrink", 20) };

        var rows = ScanDiff.Compare(a, b);

        // Rows sort by the size of the change, largest first, with ties broken by path. That gives
        // x at 30, r at 17, then gone and shrink at 10 each with gone first by path, new at 7 and
        // same at 0. Removed rows carry minus a's size and Added rows carry b's size.
        Assert.Equal(
            ["/r/x Grew 30", "/r Grew 17", "/r/gone Removed -10", "/r/shrink Shrunk -10", "/r/new Added 7", "/r/same Unchanged 0"],
            rows.Select(r => $"{r.Path} {r.Status} {r.Delta}"));
    }

    [Fact]
    public void Top_files_parse_sizes_and_filter_by_extension_size_date_and_name()
    {
        const long MB = 1024 * 1024;
        var root = new FolderNode("/r", "/r", null);
        // Sizes are 150 MB, 100 MB, 1536 bytes and 10 bytes, each dated at noon UTC.
        foreach (var (name, size, day) in new[] { ("big.iso", 150 * MB, "2024-01-10"), ("backup-1.bak", 100 * MB, "2025-02-01"),
                     ("report.pdf", 1536L, "2025-06-01"), ("tiny.txt", 10L, "2023-01-01") })
            root.AddFile(new FileLeaf(name, "/r/" + name, size, DateTime.Parse(day + "T12:00:00Z").ToUniversalTime().Ticks));
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var view = ui.Render<TopFilesView>(p => p.Add(v => v.Root, root));
        // The first two characters of each path cell are dropped before comparing.
        string[] Shown() => view.FindAll("tbody td.path").Select(td => td.TextContent[2..]).ToArray();
        // Filter positions as used below: 0 extensions, 1 minimum size, 2 maximum size, 3 from
        // date, 4 to date, 5 name regex.
        void Filter(int input, string value) => view.FindAll(".filter-bar input")[input].Input(value);
        void Clear() => view.Find(".filter-bar button").Click();

        // The minimum is inclusive, so backup-1.bak at exactly 100 MB stays.
        Filter(1, "100 MB");
        Assert.Equal(["/r/big.iso", "/r/backup-1.bak"], Shown());
        // Units parse without a space and in any case, and 120mb drops the 150 MB file.
        Filter(2, "120mb");
        Assert.Equal(["/r/backup-1.bak"], Shown());
        Clear();
        // 1.5 KB parses to 1536 bytes, so the maximum is inclusive too and report.pdf stays.
        Filter(2, "1.5 KB");
        Assert.Equal(["/r/report.pdf", "/r/tiny.txt"], Shown());
        // Unparseable size text turns the filter off instead of hiding every file.
        Filter(2, "no size");
        Assert.Equal(4, Shown().Length);
        Clear();
        // Extensions are comma-separated and case-insensitive, and they match with or without the
        // leading dot.
        Filter(0, ".BAK, iso");
        Assert.Equal(["/r/big.iso", "/r/backup-1.bak"], Shown());
        Clear();
        // Dates are applied on change, not on input, and only backup-1.bak falls inside the range.
        view.FindAll(".filter-bar input")[3].Change("2025-01-01");
        view.FindAll(".filter-bar input")[4].Change("2025-03-01");
        Assert.Equal(["/r/backup-1.bak"], Shown());
        Clear();
        // The pattern is matched against the file name, not the full path.
        Filter(5, "^(rep|ti)");
        Assert.Equal(["/r/report.pdf", "/r/tiny.txt"], Shown());
        // An invalid pattern shows an error and hides every row rather than being ignored.
        Filter(5, "(");
        Assert.StartsWith("Invalid name regex: ", view.Find(".form-error").TextContent);
        Assert.Empty(Shown());
        // Clear resets every filter and removes the error.
        Clear();
        Assert.Equal(4, Shown().Length);
        Assert.Empty(view.FindAll(".form-error"));
    }

    [Fact]
    public void Csv_export_quotes_fields_with_commas_quotes_and_line_breaks()
    {
        var scan = new FolderScan(new FolderScanOptions("/r"));
        var odd = scan.Root.AddSubfolder("we,ird", "/r/we,ird");
        odd.AddFile(new FileLeaf("say \"hi\".txt", "/r/we,ird/say \"hi\".txt", 3, 0));
        scan.Root.AddFile(new FileLeaf("plain.txt", "/r/plain.txt", 5, new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc).Ticks));
        odd.AddFile(new FileLeaf("two\nlines", "/r/we,ird/two\nlines", 1, 0));
        using var output = new MemoryStream();

        // plain.txt was added second but is written first, so output order is not insertion order.
        ScanExporter.WriteCsv(scan, output);

        // Fields with a comma, quote or line break are wrapped in quotes with inner quotes
        // doubled. A zero tick value leaves LastWriteUtc empty, other times use the round-trip
        // format ending in Z, and every line ends with a bare newline.
        Assert.Equal(
            "FullPath,Size,LastWriteUtc,Folder\n" +
            "/r/plain.txt,5,2025-01-02T03:04:05.0000000Z,/r\n" +
            "\"/r/we,ird/say \"\"hi\"\".txt\",3,,\"/r/we,ird\"\n" +
            "\"/r/we,ird/two\nlines\",1,,\"/r/we,ird\"\n",
            System.Text.Encoding.UTF8.GetString(output.ToArray()));
    }
}

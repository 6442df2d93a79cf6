/*
 * Lets the user scan a folder path with a depth limit and an inherited-entries option, shows the
 * resulting access entries, and exports them as CSV. Run validates input, shows a loading state,
 * and runs the scanner on a background task. Rows applies two filter toggles to the last result,
 * and both the display and ExportCsv read it. The CSV bytes go to a browser download function
 * through JS interop.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SysAdminTools.Modules.PermissionsReporter.Services;

namespace SysAdminTools.Modules.PermissionsReporter.Pages;

[Route("/tools/permissions")]
public partial class PermissionsPage
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PermissionsScanner Scanner { get; set; } = default!;

    private string _path = "";
    private int    _maxDepth = 3;
    private bool   _includeInherited;
    private bool   _riskyOnly;
    private bool   _hideBuiltIn;
    private bool   _loading;
    private string? _error;
    private PermissionScanResult? _result;

    /// <summary>
    /// Rows is rebuilt on every read. The built-in filter runs first, then the risky filter keeps
    /// rows that are broad, orphaned or inheritance-broken.
    /// </summary>
    private IReadOnlyList<AceRow> Rows
    {
        get
        {
            if (_result is null) return Array.Empty<AceRow>();
            IEnumerable<AceRow> rows = _result.Aces;
            if (_hideBuiltIn) rows = rows.Where(a => !a.BuiltIn);
            if (_riskyOnly)   rows = rows.Where(a => a.BroadPrincipal || a.OrphanSid || a.InheritanceBrokenHere);
            return rows.ToList();
        }
    }

    private async Task Run()
    {
        _error = null;
        // A blank path stops here and leaves any earlier _result in place.
        if (string.IsNullOrWhiteSpace(_path)) { _error = "Path is required."; return; }

        _loading = true;
        // Rendering now shows the loading state before the scan is awaited.
        StateHasChanged();

        // Depth is clamped to 0–20, so 50 becomes 20 and -1 becomes 0.
        var opts = new PermissionScanOptions(_path, Math.Clamp(_maxDepth, 0, 20), _includeInherited);
        try
        {
            // The synchronous scan runs on a pool thread. Any exception clears the result and
            // shows its message.
            _result = await Task.Run(() => Scanner.Scan(opts));
        }
        catch (Exception ex) { _error = ex.Message; _result = null; }
        finally { _loading = false; }
    }

    private async Task ExportCsv()
    {
        if (_result is null) return;
        var sb = new StringBuilder("Folder,Principal,SID,Access,Rights,Inherited,InheritanceBroken,Broad,Orphan\n");
        // The export reads Rows, so the CSV matches the filters currently applied.
        foreach (var a in Rows)
            sb.Append(Csv(a.FolderPath)).Append(',')
              .Append(Csv(a.Principal)).Append(',')
              .Append(Csv(a.Sid)).Append(',')
              .Append(a.Access).Append(',')
              .Append(Csv(a.Rights)).Append(',')
              .Append(a.Inherited ? "Yes" : "No").Append(',')
              .Append(a.InheritanceBrokenHere ? "Yes" : "No").Append(',')
              .Append(a.BroadPrincipal ? "Yes" : "No").Append(',')
              .Append(a.OrphanSid ? "Yes" : "No").Append('\n');
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        await JS.InvokeVoidAsync("sysadmintools.download", bytes, "permissions.csv", "text/csv");
    }

    /// <summary>
    /// A field containing a comma, quote or newline is wrapped in quotes, with inner quotes
    /// doubled: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
}

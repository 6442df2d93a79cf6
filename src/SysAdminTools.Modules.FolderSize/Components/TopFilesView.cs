/*
 * A Blazor component that lists a folder tree's largest files and lets the user narrow them with
 * filters. OnParametersSet copies every file under Root into _all once per parameter set. Each
 * filter input writes its field and calls Apply. Apply parses the raw filter texts, keeps the
 * files that pass every active filter, and records the match count and bytes. It also keeps the
 * largest Limit matches in _shown, which the table renders. Copy writes a path to the clipboard
 * through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SysAdminTools.Core.Scanning;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysAdminTools.Modules.FolderSize.Components;

// File viewer with filters. Takes every file in memory once per root and
// filters in-memory on demand.
public class TopFilesView : ComponentBase
{
    /// <summary>
    /// Used only by Copy, to call the browser clipboard API.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired] public FolderNode Root { get; set; } = default!;
    /// <summary>
    /// Caps the rows rendered, not the match count or byte total, which cover every match.
    /// </summary>
    [Parameter] public int Limit { get; set; } = 100;

    /// <summary>
    /// The full snapshot is taken from Root in OnParametersSet. _shown holds at most Limit of its
    /// matches, largest first.
    /// </summary>
    private List<FileLeaf> _all = new();
    private List<FileLeaf> _shown = new();
    /// <summary>
    /// Totals over all matches, so the summary can report more files than the table shows.
    /// </summary>
    private int _matchCount;
    private long _matchBytes;

    // Filter state. Empty = no filter on that axis.
    private string _ext = "";             // ".pst,.ost" -> parsed to {.pst, .ost}
    /// <summary>
    /// Parsed by TryParseSize on each Apply. Text that does not parse imposes no bound at all.
    /// </summary>
    private string _minSizeText = "";     // "100MB", "1.5GB", or raw byte count
    private string _maxSizeText = "";
    /// <summary>
    /// Compared as local calendar days, and both ends are inclusive.
    /// </summary>
    private DateTime? _after;
    private DateTime? _before;
    private string _nameRegex = "";
    private string? _regexError;

    /// <summary>
    /// Tests the raw texts, not the parsed values. For example, "abc" typed as a minimum size
    /// counts as a filter, so the match summary shows even though no size bound applies.
    /// </summary>
    private bool HasFilter =>
           !string.IsNullOrWhiteSpace(_ext)
        || !string.IsNullOrWhiteSpace(_minSizeText)
        || !string.IsNullOrWhiteSpace(_maxSizeText)
        || _after.HasValue
        || _before.HasValue
        || !string.IsNullOrWhiteSpace(_nameRegex);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filter-bar");
        TextFilter(builder, 2, "Extension", null, "width: 120px;", ".pst, .zip", _ext, v => _ext = v);
        TextFilter(builder, 3, "Size ≥", null, "width: 90px;", "100 MB", _minSizeText, v => _minSizeText = v);
        TextFilter(builder, 4, "Size ≤", null, "width: 90px;", "2 GB", _maxSizeText, v => _maxSizeText = v);
        DateFilter(builder, 5, "Modified after", _after, v => _after = v);
        DateFilter(builder, 6, "before", _before, v => _before = v);
        // This filter styles its label to stretch instead of its input, so the regex box takes the
        // remaining row width.
        TextFilter(builder, 7, "Name regex", "flex: 1; min-width: 160px;", null, "backup.*\\.bak", _nameRegex, v => _nameRegex = v);
        if (HasFilter)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn-secondary btn-mini");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(11, "Clear");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_regexError is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-error");
            builder.AddContent(14, "Invalid name regex: ");
            builder.AddContent(15, _regexError);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "filter-summary subtle");
        if (HasFilter)
        {
            builder.OpenElement(18, "span");
            builder.AddContent(19, $"{_matchCount} matching file(s) · {FormatBytes(_matchBytes)}");
            builder.CloseElement();
            // The "largest N" note appears only when matches outnumber the rows shown.
            if (_matchCount > Limit)
            {
                builder.OpenElement(20, "span");
                builder.AddContent(21, $" — showing the largest {Limit}");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(22, "span");
            builder.AddContent(23, $"Top {Limit} files by size. Add a filter to narrow down.");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(24, "table");
        builder.AddAttribute(25, "class", "topn-table");
        builder.AddMarkupContent(26,
            "<thead><tr><th class=\"col-rank\">#</th><th>Path</th>" +
            "<th class=\"col-size\">Size</th><th class=\"col-ext\">Ext</th></tr></thead>");
        builder.OpenElement(27, "tbody");
        // Ranks follow _shown's order, which is descending size, so rank 1 is the largest match.
        int rank = 1;
        foreach (var f in _shown)
        {
            builder.OpenElement(28, "tr");

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "class", "num col-rank");
            builder.AddContent(31, rank++);
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "class", "path");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "copy");
            // The foreach variable is fresh per iteration, so each copy button's lambda captures
            // its own row's path.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(f.FullPath)));
            builder.AddAttribute(37, "title", "Copy path");
            builder.AddContent(38, "⧉");
            builder.CloseElement();
            builder.AddContent(39, " ");
            builder.AddContent(40, f.FullPath);
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "class", "num col-size");
            builder.AddContent(43, FormatBytes(f.Size));
            builder.CloseElement();

            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "class", "col-ext");
            builder.AddContent(46, Ext(f.Name));
            builder.CloseElement();

            builder.CloseElement();
        }
        // A single placeholder row whose text tells "no match" apart from "no data".
        if (_shown.Count == 0)
        {
            builder.OpenElement(47, "tr");
            builder.OpenElement(48, "td");
            builder.AddAttribute(49, "colspan", "4");
            builder.AddAttribute(50, "class", "empty");
            builder.AddContent(51, HasFilter ? "No files match the filter." : "No files yet.");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // A labelled text input that re-applies the filters on every keystroke.
    private void TextFilter(RenderTreeBuilder builder, int seq, string label, string? labelStyle,
        string? inputStyle, string placeholder, string value, Action<string> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-inline");
        builder.AddAttribute(2, "style", labelStyle);
        builder.OpenElement(3, "span");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "form-input");
        builder.AddAttribute(7, "style", inputStyle);
        builder.AddAttribute(8, "placeholder", placeholder);
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        // The setter runs first and then Apply, so the filter uses the new text. The regex is
        // rebuilt on each keystroke.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => { set(v ?? ""); Apply(); }, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    // A labelled date input that re-applies the filters when changed.
    private void DateFilter(RenderTreeBuilder builder, int seq, string label, DateTime? value, Action<DateTime?> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-inline");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "date");
        builder.AddAttribute(6, "class", "form-input");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Dates travel as invariant "yyyy-MM-dd". An emptied date input binds to null, which
        // removes that bound.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => { set(v); Apply(); }, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnParametersSet()
    {
        // Runs each time the parent supplies parameters. The snapshot is rebuilt from Root and the
        // current filters reapplied, so filter state survives a refresh.
        _all = Root.EnumerateAllFiles().ToList();
        Apply();
    }

    private void Apply()
    {
        // Clears any earlier regex error first. The extension text is then split on commas, spaces
        // or semicolons and lowercased, with a dot added where missing. For example, ".PST, zip"
        // gives [".pst", ".zip"].
        _regexError = null;

        // Parsed filter state. Nulls mean "no filter on that axis".
        var exts = (_ext ?? "")
            .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.StartsWith('.') ? e.ToLowerInvariant() : "." + e.ToLowerInvariant())
            .ToArray();
        // A failed parse yields null, meaning no bound on that side.
        long? minSize  = TryParseSize(_minSizeText, out var m1) ? m1 : null;
        long? maxSize  = TryParseSize(_maxSizeText, out var m2) ? m2 : null;
        // Time of day is dropped, so "before" keeps files from the whole of that day.
        var after      = _after?.Date;
        var before     = _before?.Date;
        Regex? rx      = null;
        if (!string.IsNullOrWhiteSpace(_nameRegex))
        {
            // Matching is case-insensitive. A bad pattern throws ArgumentException, whose message
            // is shown under the filter bar.
            try { rx = new Regex(_nameRegex, RegexOptions.IgnoreCase); }
            catch (ArgumentException ex) { _regexError = ex.Message; }
        }

        // With an invalid pattern, no file matches. The summary shows 0 files and 0 B, and the
        // table says no files match.
        var matches = ((_regexError is not null && !string.IsNullOrWhiteSpace(_nameRegex))
            ? Enumerable.Empty<FileLeaf>()
            : _all.Where(f =>
            {
                // Any one extension suffices, compared case-insensitively. For example, ".gz"
                // matches "a.tar.gz".
                if (exts.Length > 0 && !exts.Any(e => f.Name.EndsWith(e, StringComparison.OrdinalIgnoreCase))) return false;
                // Both size bounds are inclusive. A 100 MB file passes a 100 MB minimum.
                if (minSize.HasValue && f.Size < minSize.Value) return false;
                if (maxSize.HasValue && f.Size > maxSize.Value) return false;
                if (after.HasValue || before.HasValue)
                {
                    // UTC ticks are turned into a local date before comparing. In a zone ahead of
                    // UTC, a file written at 23:30 UTC can fall on the next local day.
                    var dt = new DateTime(f.LastWriteTimeUtcTicks, DateTimeKind.Utc).ToLocalTime().Date;
                    if (after.HasValue  && dt < after.Value)   return false;
                    if (before.HasValue && dt > before.Value)  return false;
                }
                // IsMatch finds the pattern anywhere in the name unless the pattern anchors itself
                // with ^ or $.
                if (rx is not null && !rx.IsMatch(f.Name)) return false;
                return true;
            })).ToList();

        _matchCount = matches.Count;
        // Summed over every match, not just the rows shown.
        _matchBytes = matches.Sum(f => f.Size);
        // OrderByDescending is stable, so equal sizes keep their order from _all.
        _shown      = matches.OrderByDescending(f => f.Size).Take(Limit).ToList();
    }

    private void Clear()
    {
        // Resets every axis and then reapplies, which shows the unfiltered top Limit again.
        _ext = _minSizeText = _maxSizeText = _nameRegex = "";
        _after = _before = null;
        Apply();
    }

    // Accepts: "123", "10KB", "5.5 MB", "1.2GB", etc. IEC suffixes (matches NTFS).
    private static bool TryParseSize(string s, out long bytes)
    {
        bytes = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Accepts an optional unit letter and optional B, separated from the number by optional
        // spaces. For example, "1.5 GB" gives n=1.5 and u=g, ".5k" is allowed, and "1,5GB" fails.
        var m = Regex.Match(s.Trim(), @"^(?<n>[0-9]*\.?[0-9]+)\s*(?<u>[kKmMgGtT])?[bB]?$");
        if (!m.Success) return false;
        // The invariant culture makes the dot the decimal separator whatever the server's locale.
        var n = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
        double factor = m.Groups["u"].Value.ToLowerInvariant() switch
        {
            "k" => 1024.0,
            "m" => 1024.0 * 1024,
            "g" => 1024.0 * 1024 * 1024,
            "t" => 1024.0 * 1024 * 1024 * 1024,
            _   => 1.0,
        };
        // The cast truncates toward zero. For example, "1.5 GB" gives 1610612736, "1.5k" gives
        // 1536, and "0.3" gives 0.
        bytes = (long)(n * factor);
        return true;
    }

    private async Task Copy(string text)
    {
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); }
        catch { /* clipboard API requires https/localhost; ignore failures */ }
    }

    private static string FormatBytes(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the unit reaches PB. For example, 1536
        // gives "1.5 KB". The number is formatted in the current culture.
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {u[i]}";
    }

    private static string Ext(string name)
    {
        // idx > 0 treats a leading dot as no extension, so ".gitignore" gives "". Only the last
        // dot counts, so "a.tar.gz" gives ".gz".
        int idx = name.LastIndexOf('.');
        return idx > 0 ? name[idx..].ToLowerInvariant() : "";
    }
}

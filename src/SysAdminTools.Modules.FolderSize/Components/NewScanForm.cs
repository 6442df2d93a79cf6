/*
 * A Blazor form, built by hand in BuildRenderTree, that collects a scan root and the scan options
 * into private fields. The inputs bind two-way to these fields. Start validates the root, maps the
 * fields onto a FolderScanOptions record and hands it to FolderScanManager.Start. It then
 * navigates to the new scan's page by the Id that Start returns. NetworkMode changes the labels,
 * requires a UNC root and shows the stored-credentials checkbox. When NetworkMode is off, the
 * credential flag is forced false whatever the field holds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Core.Common;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Components;

/// <summary>
/// The new-scan form: a root path and the knobs of <see cref="FolderScanOptions"/>. Start hands
/// them to <see cref="FolderScanManager.Start"/> and opens the scan view. In network mode the root
/// is a UNC path and the scan may connect with the stored credential for its server.
/// </summary>
public class NewScanForm : ComponentBase
{
    /// <summary>True on the network-storage page: the root must be a UNC path.</summary>
    [Parameter] public bool NetworkMode { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private FolderScanManager Scans { get; set; } = default!;

    private string _rootPath = "";
    /// <summary>
    /// Defaults to 8. The change handler clamps every later value into 1..64.
    /// </summary>
    private int _parallelism = 8;
    private bool _followReparsePoints;
    private bool _includeHidden = true;
    private bool _includeSystem = true;
    private bool _skipCloudSyncRoots;
    private string _excludedPaths = "";
    /// <summary>
    /// Starts true, but only reaches the options when NetworkMode is set, because Start ANDs it
    /// with NetworkMode.
    /// </summary>
    private bool _useStoredCredentials = true;
    /// <summary>
    /// Set by Start on invalid input and rendered above the Start button. Start clears it before
    /// each attempt.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "max-width: 760px;");

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "form-label");
        builder.OpenElement(5, "span");
        builder.AddContent(6, NetworkMode ? "Share (UNC path)" : "Folder");
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-input root-path");
        builder.AddAttribute(9, "placeholder", NetworkMode ? @"\\server\share" : @"C:\Users  or  /home");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(_rootPath));
        // oninput, so _rootPath follows every keystroke. A null value from the browser is stored
        // as "".
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _rootPath = v ?? "", _rootPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-row");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "form-inline");
        builder.OpenElement(16, "span");
        builder.AddContent(17, "Parallelism");
        builder.CloseElement();
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "number");
        builder.AddAttribute(20, "min", "1");
        builder.AddAttribute(21, "max", "64");
        builder.AddAttribute(22, "class", "form-input parallelism");
        builder.AddAttribute(23, "style", "width: 80px;");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_parallelism));
        // The min/max attributes only guide the browser; the clamp enforces the range here. For
        // example, 100 is stored as 64 and 0 as 1.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _parallelism = Math.Clamp(v, 1, 64), _parallelism));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        // Each call passes one outer sequence number, 26 to 30, and Checkbox wraps its markup in a
        // region. The inner numbers 0..9 therefore never collide between the checkboxes.
        Checkbox(builder, 26, "follow-reparse", "Follow reparse points", _followReparsePoints, v => _followReparsePoints = v);
        Checkbox(builder, 27, "include-hidden", "Include hidden", _includeHidden, v => _includeHidden = v);
        Checkbox(builder, 28, "include-system", "Include system", _includeSystem, v => _includeSystem = v);
        Checkbox(builder, 29, "skip-cloud", "Skip cloud sync roots", _skipCloudSyncRoots, v => _skipCloudSyncRoots = v);
        // The credentials checkbox is rendered only on the network page. Its sequence number 30 is
        // simply absent from the tree otherwise.
        if (NetworkMode)
            Checkbox(builder, 30, "use-stored-credentials", "Use stored credentials", _useStoredCredentials, v => _useStoredCredentials = v);
        builder.CloseElement();

        builder.OpenElement(31, "label");
        builder.AddAttribute(32, "class", "form-label");
        builder.OpenElement(33, "span");
        builder.AddContent(34, "Excluded paths (one per line)");
        builder.CloseElement();
        builder.OpenElement(35, "textarea");
        builder.AddAttribute(36, "class", "form-input excluded-paths");
        builder.AddAttribute(37, "rows", "3");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_excludedPaths));
        // onchange, unlike the root input, so the textarea's text reaches _excludedPaths when the
        // field loses focus.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _excludedPaths = v ?? "", _excludedPaths));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "form-error");
            builder.AddContent(42, _error);
            builder.CloseElement();
        }

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "form-actions");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn-primary");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
        builder.AddContent(48, "Start");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // A labelled checkbox bound to one option.
    private void Checkbox(RenderTreeBuilder builder, int seq, string name, string label, bool value, Action<bool> set)
    {
        // The region gives this helper its own sequence space, so several calls in one parent
        // render stay distinct.
        builder.OpenRegion(seq);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-inline");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "name", name);
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        // The binder converts the checkbox's checked state to bool and passes it to the caller's
        // setter lambda.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddContent(9, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Start()
    {
        _error = null;
        // Surrounding whitespace is dropped before every check. For example, "  \\srv\data "
        // becomes "\\srv\data".
        var root = _rootPath.Trim();
        if (root.Length == 0)
        {
            _error = NetworkMode ? "Enter the share to scan." : "Enter a folder to scan.";
            return;
        }
        // PathUtils.IsUnc rejects local paths such as "C:\data" and device paths starting "\\?\"
        // or "\\.\". Only "\\server..." forms pass in network mode.
        if (NetworkMode && !PathUtils.IsUnc(root))
        {
            _error = @"Enter a UNC path such as \\server\share.";
            return;
        }

        // Splitting on '\n' and then trimming removes the '\r' of CRLF line ends, and blank lines
        // are dropped after the trim. For example, "C:\a\r\n\r\nC:\b" gives ["C:\a", "C:\b"].
        var excluded = _excludedPaths
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Start returns a scan object whose Id names the page to open next. The root is passed
        // already trimmed.
        var scan = Scans.Start(new FolderScanOptions(
            root,
            MaxDegreeOfParallelism: _parallelism,
            FollowReparsePoints: _followReparsePoints,
            IncludeHidden: _includeHidden,
            IncludeSystem: _includeSystem,
            SkipCloudSyncRoots: _skipCloudSyncRoots,
            ExcludedPaths: excluded,
            UseStoredCredentials: NetworkMode && _useStoredCredentials));
        // Navigates to the scan view by route, using the Id from FolderScanManager.
        Nav.NavigateTo($"/tools/folder-size/{scan.Id}");
    }
}

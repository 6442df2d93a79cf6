/*
 * Renders the lockout investigator. It shows a notice when the injected service says the machine
 * isn't domain-joined, and otherwise three tabs that each pair a form with results. Each action
 * follows the same pattern: set a loading flag and clear that tab's error, render, copy inputs
 * into locals, run the call on the thread pool, then keep the result or the exception message and
 * drop the flag. The tabs share inputs: Investigate and Source scan edit the same user,
 * Investigate and Diagnostics share the hours value, and Show pre-fills the Diagnostics DC from
 * the last investigation.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.LockoutInvestigator.Services;

namespace SysAdminTools.Modules.LockoutInvestigator.Pages;

[Route("/tools/lockout-investigator")]
public class LockoutPage : ComponentBase
{
    // Investigate shows the account, the domain's policy and the events; Diagnostics checks one
    // DC's auditing and Security log; Source scan looks on this machine for what signs in as the user.
    private enum Tab { Investigate, Diagnostics, SourceScan }

    /// <summary>
    /// The order of this array is the order of the tab buttons.
    /// </summary>
    private static readonly (Tab Tab, string Label)[] _tabs =
    {
        (Tab.Investigate, "Investigate"),
        (Tab.Diagnostics, "Diagnostics"),
        (Tab.SourceScan,  "Source scan"),
    };

    [Inject] private LockoutService Service { get; set; } = default!;
    [Inject] private LockoutSourceScanner Scanner { get; set; } = default!;

    private Tab _tab = Tab.Investigate;
    private string _user = "";
    /// <summary>
    /// Shared by Investigate and Diagnostics, so a value set on one tab carries over to the other.
    /// </summary>
    private int _hours = 24;

    /// <summary>
    /// While true, the Investigate button is disabled and earlier results are hidden behind a
    /// progress line.
    /// </summary>
    private bool _loading;
    private string? _error;
    private InvestigationResult? _result;
    /// <summary>
    /// Fetched right after a successful investigation and cleared together with the result when
    /// either call throws.
    /// </summary>
    private LockoutPolicy? _policy;

    /// <summary>
    /// Empty until Show fills it on the first visit to Diagnostics or the user types a name.
    /// </summary>
    private string _dc = "";
    private bool _diagLoading;
    private string? _diagError;
    private DiagnosticsResult? _diag;

    private bool _scanLoading;
    private string? _scanError;
    private ScanResult? _scan;
    /// <summary>
    /// Remediation outcomes keyed by finding Id; RunScan clears them so outcomes from one scan
    /// don't attach to findings of the next.
    /// </summary>
    private readonly Dictionary<string, RemediationOutcome> _outcomes = new();

    // ---------------------------------------------------------------- Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Lockout investigator")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.AddMarkupContent(5, "<h1>Lockout investigator</h1>");

        // On a machine that is not domain-joined, only the notice renders; no tabs or forms
        // appear.
        if (!Service.IsDomainJoined)
        {
            builder.AddMarkupContent(6,
                "<div class=\"card\" style=\"max-width: 640px;\">" +
                "<p>This machine isn't joined to an Active Directory domain, so there's no account to investigate.</p>\n" +
                "<p class=\"subtle\">Run SysAdminTools on a domain-joined server or workstation to investigate lockouts.</p></div>");
        }
        else
        {
            builder.OpenElement(7, "nav");
            builder.AddAttribute(8, "class", "tabs tool-tabs");
            foreach (var (tab, label) in _tabs)
            {
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "class", "tab " + (_tab == tab ? "is-active" : ""));
                // Show is async because it may look up DCs, so the click awaits it before the
                // final render.
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(tab)));
                builder.AddContent(12, label);
                builder.CloseElement();
            }
            builder.CloseElement();

            // SourceScan is the fallback branch of this chain.
            if (_tab == Tab.Investigate) RenderInvestigate(builder);
            else if (_tab == Tab.Diagnostics) RenderDiagnostics(builder);
            else RenderSourceScan(builder);
        }

        builder.CloseElement();
    }

    private void RenderInvestigate(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(20, "<p class=\"subtle\">Searches every domain controller's Security log for the user's lockouts (4740) and failed logons (4625, 4771, 4776), and sums them per source computer.</p>");

        // The lambda writes into the same builder, so its inputs land inside the row's div.
        FormRow(builder, () =>
        {
            TextInput(builder, "User (sAMAccountName)", _user, v => _user = v);
            NumberInput(builder, "Hours back", _hours, v => _hours = v);
            Button(builder, _loading ? "Searching…" : "Investigate", _loading, RunInvestigation);
            if (_result is not null)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "subtle");
                // The names of the DCs searched are joined with commas.
                builder.AddContent(23, $"{_result.Domain} · {_result.HoursBack} h · DCs searched: {string.Join(", ", _result.DcsSearched)}");
                builder.CloseElement();
            }
        });
        Error(builder, _error);

        if (_loading)
        {
            builder.AddMarkupContent(24, "<p class=\"subtle\">Querying the directory and the domain controllers' logs…</p>");
            // Returning here hides the previous result while a new search runs.
            return;
        }
        if (_result is null) return;

        var a = _result.Account;
        Heading(builder, "Account");
        // A single-row table whose empty text is "" because a row is always present.
        Table(builder, new[] { "Account", "Status", "Locked out since", "Bad passwords", "Last bad password", "Password last set" },
            new[] { new[]
            {
                a.SamAccountName,
                (a.Enabled ? "Enabled" : "Disabled") + (a.LockedOut ? " · locked out" : ""),
                Time(a.LockoutTimeUtc),
                a.BadPasswordCount.ToString(CultureInfo.InvariantCulture),
                Time(a.LastBadPasswordUtc),
                Time(a.PasswordLastSetUtc),
            } }, "");

        if (_policy is not null)
        {
            var p = _policy;
            Heading(builder, "Domain lockout policy");
            Table(builder, new[] { "Threshold", "Duration", "Observation window", "Min length", "History", "Max age", "Min age", "Complexity", "Reversible encryption" },
                new[] { new[]
                {
                    p.LockoutThreshold == 0 ? "Never locks out" : $"{p.LockoutThreshold} bad passwords",
                    p.LockoutDuration, p.ObservationWindow,
                    p.MinPasswordLength.ToString(CultureInfo.InvariantCulture),
                    p.PasswordHistoryCount.ToString(CultureInfo.InvariantCulture),
                    p.MaxPasswordAge, p.MinPasswordAge,
                    p.ComplexityEnabled ? "On" : "Off",
                    p.ReversibleEncryption ? "On" : "Off",
                } }, "");
        }

        // List draws nothing, not even the heading, when there are no lines.
        List(builder, "Advice", _result.Advice);

        Heading(builder, $"Lockouts ({_result.Lockouts.Count})");
        Table(builder, new[] { "Time", "Domain controller", "Caller computer" },
            _result.Lockouts.Select(l => new[] { Time(l.TimeUtc), l.Dc, l.CallerComputer ?? "—" }),
            "No lockout events in the window.");

        Heading(builder, $"Sources ({_result.Sources.Count})");
        // Built by hand instead of through Table because the third column carries badge markup for
        // domain controllers.
        builder.OpenElement(30, "table");
        builder.AddAttribute(31, "class", "topn-table");
        builder.AddMarkupContent(32, "<thead><tr><th>Computer</th><th class=\"col-num\">Failed logons</th><th></th></tr></thead>");
        builder.OpenElement(33, "tbody");
        foreach (var s in _result.Sources)
        {
            builder.OpenElement(34, "tr");
            builder.OpenElement(35, "td");
            builder.AddContent(37, s.Computer);
            builder.CloseElement();
            builder.OpenElement(38, "td");
            builder.AddAttribute(39, "class", "num col-num");
            builder.AddContent(40, s.Count);
            builder.CloseElement();
            builder.OpenElement(41, "td");
            if (s.IsDomainController) builder.AddMarkupContent(42, "<span class=\"badge-warn\">Domain controller</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_result.Sources.Count == 0)
            builder.AddMarkupContent(43, "<tr><td colspan=\"3\" class=\"empty\">No failed logons in the window.</td></tr>");
        builder.CloseElement();
        builder.CloseElement();

        Heading(builder, $"Failed logons ({_result.FailedLogons.Count})");
        Table(builder, new[] { "Time", "Workstation", "IP address", "Logon type", "Status", "Reason", "Reported by" },
            _result.FailedLogons.Select(f => new[]
            {
                Time(f.TimeUtc), f.Workstation ?? "—", f.IpAddress ?? "—",
                f.LogonType == 0 ? f.LogonTypeName ?? "" : $"{f.LogonType} {f.LogonTypeName}",
                f.SubStatus ?? "", f.FailureReason ?? "", f.ReportingDc ?? "",
            }),
            "No failed logons in the window.");

        List(builder, "Notes", _result.Notes);
    }

    private void RenderDiagnostics(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(50, "<p class=\"subtle\">Checks that a domain controller audits and keeps the events an investigation needs.</p>");

        FormRow(builder, () =>
        {
            TextInput(builder, "Domain controller", _dc, v => _dc = v);
            NumberInput(builder, "Hours back", _hours, v => _hours = v);
            Button(builder, _diagLoading ? "Checking…" : "Run diagnostics", _diagLoading, RunDiagnostics);
        });
        Error(builder, _diagError);

        if (_diagLoading)
        {
            builder.AddMarkupContent(51, "<p class=\"subtle\">Reading the domain controller's Security log…</p>");
            return;
        }
        if (_diag is null) return;

        // The heading names the DC and window that the verdict lines refer to.
        List(builder, $"Verdict for {_diag.Dc} ({_diag.HoursBack} h)", _diag.Verdict);

        Heading(builder, "Audit subcategories");
        Table(builder, new[] { "Subcategory", "State", "Logs" },
            _diag.Subcategories.Select(s => new[] { s.Name, s.State, s.Logs }), "");

        Heading(builder, "Events in the window");
        Table(builder, new[] { "Event ID", "Description", "Count", "Error" },
            _diag.Counts.Select(c => new[] { c.Id.ToString(CultureInfo.InvariantCulture), c.Description,
                c.Error is null ? c.Count.ToString(CultureInfo.InvariantCulture) : "—", c.Error ?? "" }), "");

        var h = _diag.Health;
        Heading(builder, "Security log");
        Table(builder, new[] { "Mode", "Size (MB)", "Maximum (MB)", "Records", "Enabled", "Oldest event", "Spans (hours)" },
            new[] { new[]
            {
                h.LogMode, h.CurrentMB.ToString("0.#", CultureInfo.InvariantCulture), h.MaxMB.ToString("0.#", CultureInfo.InvariantCulture),
                h.RecordCount.ToString("N0", CultureInfo.InvariantCulture), h.Enabled is { } enabled ? (enabled ? "Yes" : "No") : "—",
                Time(h.OldestUtc), h.SpanHours.ToString("0.#", CultureInfo.InvariantCulture),
            } }, "");

        List(builder, "Notes", _diag.Notes);
    }

    private void RenderSourceScan(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(60, "<p class=\"subtle\">Looks on this machine for stored credentials, mapped drives, services and scheduled tasks that sign in as the user.</p>");

        FormRow(builder, () =>
        {
            TextInput(builder, "User (sAMAccountName)", _user, v => _user = v);
            Button(builder, _scanLoading ? "Scanning…" : "Scan this machine", _scanLoading, RunScan);
        });
        Error(builder, _scanError);

        if (_scanLoading)
        {
            builder.AddMarkupContent(61, "<p class=\"subtle\">Scanning…</p>");
            return;
        }
        if (_scan is null) return;

        Heading(builder, $"Findings on {_scan.MachineName} for {_scan.User} ({_scan.Findings.Count})");
        builder.OpenElement(62, "table");
        builder.AddAttribute(63, "class", "topn-table");
        builder.AddMarkupContent(64, "<thead><tr><th>Category</th><th>Finding</th><th>Detail</th><th>Runs as</th><th></th><th>Outcome</th></tr></thead>");
        builder.OpenElement(65, "tbody");
        foreach (var f in _scan.Findings)
        {
            builder.OpenElement(66, "tr");
            Cell(builder, f.Category);
            Cell(builder, f.Title);
            Cell(builder, f.Detail);
            Cell(builder, f.RunAsUser ?? "");
            builder.OpenElement(67, "td");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn-secondary btn-mini");
            // Each row's lambda captures its own finding, because the foreach variable is fresh
            // per iteration.
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remediate(f)));
            builder.AddContent(71, "Remediate");
            builder.CloseElement();
            builder.CloseElement();
            // An empty cell means not yet remediated; otherwise the message is prefixed "Done: "
            // or "Not done: " according to Success.
            Cell(builder, _outcomes.TryGetValue(f.Id, out var o) ? (o.Success ? "Done: " : "Not done: ") + o.Message : "");
            builder.CloseElement();
        }
        if (_scan.Findings.Count == 0)
            builder.AddMarkupContent(72, "<tr><td colspan=\"6\" class=\"empty\">Nothing found.</td></tr>");
        builder.CloseElement();
        builder.CloseElement();

        // Each list is skipped entirely when it is empty.
        List(builder, "Check by hand", _scan.ManualChecks);
        List(builder, "Notes", _scan.Notes);
    }

    // ---------------------------------------------------------------- Pieces

    private void FormRow(RenderTreeBuilder builder, Action content)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "form-row");
        builder.AddAttribute(102, "style", "align-items: center; gap: var(--space-3); margin-bottom: var(--space-3);");
        // Content runs between opening and closing the div, so its elements become the row's
        // children.
        content();
        builder.CloseElement();
    }

    private void Button(RenderTreeBuilder builder, string label, bool disabled, Func<Task> onClick)
    {
        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "class", "btn-primary");
        builder.AddAttribute(112, "disabled", disabled);
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(114, label);
        builder.CloseElement();
    }

    private static void Error(RenderTreeBuilder builder, string? error)
    {
        if (error is null) return;
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "form-error");
        builder.AddContent(122, error);
        builder.CloseElement();
    }

    private static void Heading(RenderTreeBuilder builder, string text)
    {
        builder.OpenElement(130, "h2");
        builder.AddAttribute(131, "style", "margin-top: var(--space-6); font-size: 15px;");
        builder.AddContent(132, text);
        builder.CloseElement();
    }

    private static void Cell(RenderTreeBuilder builder, string text)
    {
        builder.OpenElement(140, "td");
        builder.AddContent(141, text);
        builder.CloseElement();
    }

    /// <summary>
    /// A generic table. The rows are enumerated once, often as a lazy Select, so "any" records
    /// whether a row appeared. The placeholder row appears only when no rows came and the empty
    /// text is non-empty, and it spans every header.
    /// </summary>
    private static void Table(RenderTreeBuilder builder, string[] headers, IEnumerable<string[]> rows, string empty)
    {
        builder.OpenElement(150, "table");
        builder.AddAttribute(151, "class", "topn-table");
        builder.OpenElement(152, "thead");
        builder.OpenElement(153, "tr");
        foreach (var header in headers)
        {
            builder.OpenElement(154, "th");
            builder.AddContent(155, header);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(156, "tbody");
        var any = false;
        foreach (var row in rows)
        {
            any = true;
            builder.OpenElement(157, "tr");
            foreach (var value in row) Cell(builder, value);
            builder.CloseElement();
        }
        if (!any && empty.Length > 0)
        {
            builder.OpenElement(158, "tr");
            builder.OpenElement(159, "td");
            builder.AddAttribute(160, "colspan", headers.Length);
            builder.AddAttribute(161, "class", "empty");
            builder.AddContent(162, empty);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void List(RenderTreeBuilder builder, string heading, IReadOnlyList<string> lines)
    {
        // An empty list renders nothing at all, heading included.
        if (lines.Count == 0) return;
        Heading(builder, heading);
        builder.OpenElement(170, "ul");
        foreach (var line in lines)
        {
            builder.OpenElement(171, "li");
            builder.AddContent(172, line);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void TextInput(RenderTreeBuilder builder, string label, string value, Action<string> set)
    {
        builder.OpenElement(180, "label");
        builder.AddAttribute(181, "class", "form-inline");
        builder.OpenElement(182, "span");
        builder.AddContent(183, label);
        builder.CloseElement();
        builder.AddMarkupContent(184, " ");
        builder.OpenElement(185, "input");
        builder.AddAttribute(186, "type", "text");
        builder.AddAttribute(187, "class", "form-input");
        builder.AddAttribute(188, "value", value);
        // Null from the binder becomes "", so _user and _dc never hold null.
        builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => set(v ?? ""), value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void NumberInput(RenderTreeBuilder builder, string label, int value, Action<int> set)
    {
        builder.OpenElement(200, "label");
        builder.AddAttribute(201, "class", "form-inline");
        builder.OpenElement(202, "span");
        builder.AddContent(203, label);
        builder.CloseElement();
        builder.AddMarkupContent(204, " ");
        builder.OpenElement(205, "input");
        builder.AddAttribute(206, "type", "number");
        // Only a browser-side minimum of 1 is set; there is no max attribute.
        builder.AddAttribute(207, "min", "1");
        builder.AddAttribute(208, "class", "form-input");
        builder.AddAttribute(209, "style", "width: 90px;");
        builder.AddAttribute(210, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(211, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Null shows as "—". ToLocalTime uses the time zone of the process running the component, and
    /// the format is a fixed 24-hour invariant pattern.
    /// </summary>
    private static string Time(DateTime? utc) =>
        utc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";

    // ---------------------------------------------------------------- Loading

    private async Task Show(Tab tab)
    {
        // The tab switches first; the DC lookup below only runs on entering Diagnostics with no DC
        // set, so a typed name is kept.
        _tab = tab;
        // Diagnostics starts from the first DC the directory lists, or the one last searched.
        if (tab == Tab.Diagnostics && _dc.Length == 0)
        {
            try
            {
                // Prefers the first DC from the last investigation; if there is none, it asks the
                // directory on the thread pool; if that is empty too, it uses "".
                _dc = _result?.DcsSearched.FirstOrDefault()
                    ?? (await Task.Run(() => Service.GetDomainControllers())).FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                // A lookup failure shows in the Diagnostics error line and leaves the DC field
                // empty.
                _diagError = ex.Message;
            }
        }
    }

    private async Task RunInvestigation()
    {
        _loading = true;
        _error = null;
        // Forces a render now so "Searching…" shows before the long calls start.
        StateHasChanged();
        var user = _user;
        var hours = _hours;
        try
        {
            // The two calls run one after the other; if either throws, both fields are cleared, so
            // a policy failure also hides the investigation result.
            _result = await Task.Run(() => Service.Investigate(user, hours));
            _policy = await Task.Run(() => Service.GetLockoutPolicy());
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _result = null;
            _policy = null;
        }
        finally
        {
            // When the handler ends, the event callback re-renders with the result or the error.
            _loading = false;
        }
    }

    private async Task RunDiagnostics()
    {
        // A blank DC is rejected before any work starts, and any earlier diagnostics result stays
        // shown.
        if (string.IsNullOrWhiteSpace(_dc))
        {
            _diagError = "Enter a domain controller's name.";
            return;
        }
        _diagLoading = true;
        _diagError = null;
        StateHasChanged();
        var dc = _dc;
        var hours = _hours;
        try
        {
            // Runs with the locals copied above, so edits made during the run don't affect it.
            _diag = await Task.Run(() => Service.Diagnose(dc, hours));
        }
        catch (Exception ex)
        {
            _diagError = ex.Message;
            _diag = null;
        }
        finally
        {
            _diagLoading = false;
        }
    }

    private async Task RunScan()
    {
        _scanLoading = true;
        _scanError = null;
        // Outcomes are cleared before the new findings arrive, because they are keyed by Id.
        _outcomes.Clear();
        StateHasChanged();
        var user = _user;
        try
        {
            _scan = await Task.Run(() => Scanner.Scan(user));
        }
        catch (Exception ex)
        {
            _scanError = ex.Message;
            _scan = null;
        }
        finally
        {
            _scanLoading = false;
        }
    }

    private async Task Remediate(ScanFinding finding)
    {
        // There is no loading flag; the outcome for this finding's Id replaces any earlier one and
        // shows on the render after the await.
        _outcomes[finding.Id] = await Task.Run(() => Scanner.Remediate(finding));
    }
}

/*
 * Renders a set of Active Directory reports from the injected AdReports service, building the page
 * markup by hand in BuildRenderTree. A tab bar picks one of eight reports. The privileged-members
 * and inactive-users tabs each keep their own loading flag, error and result. The other six share
 * one AdTable result, tagged with the tab that produced it. Each Run method sets its loading flag,
 * forces a render, runs the blocking directory query on the thread pool through Task.Run, and then
 * stores either the result or the exception message. CSV export serialises the result on screen
 * and passes the UTF-8 bytes to a JavaScript download function.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SysAdminTools.Modules.AdReporter.Services;

namespace SysAdminTools.Modules.AdReporter.Pages;

[Route("/tools/ad-reporter")]
public class AdReportPage : ComponentBase
{
    // The reports that all follow one shape go through a single generic dispatcher and share one
    // result table, run-guard, error display and CSV export. The two tabs with their own layout
    // go through the typed getters instead.
    private enum Tab { Privileged, Inactive, Locked, PwdExpiring, NoPwdExpiry, Disabled, StaleComputers, EmptyGroups }

    /// <summary>
    /// Tab order and button labels for the tab bar; buttons are rendered in this array's order.
    /// </summary>
    private static readonly (Tab Tab, string Label)[] _tabs =
    {
        (Tab.Privileged,     "Privileged members"),
        (Tab.Inactive,       "Inactive users"),
        (Tab.Locked,         "Locked"),
        (Tab.PwdExpiring,    "Pwd expiring"),
        (Tab.NoPwdExpiry,    "No pwd expiry"),
        (Tab.Disabled,       "Disabled"),
        (Tab.StaleComputers, "Stale computers"),
        (Tab.EmptyGroups,    "Empty groups"),
    };

    /// <summary>
    /// Used only by Download to start a browser file download.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AdReports Reports { get; set; } = default!;

    /// <summary>
    /// Starts on Privileged, which is the report OnInitializedAsync loads, so the first render is
    /// already on a running tab.
    /// </summary>
    private Tab _tab = Tab.Privileged;

    private bool _privLoading;
    private string? _privError;
    /// <summary>
    /// Kept during a refresh and cleared only when a run fails, so the summary and export button
    /// outlast a reload.
    /// </summary>
    private AdReportResult? _priv;

    private bool _inactiveLoading;
    private string? _inactiveError;
    private InactiveUsersResult? _inactive;
    /// <summary>
    /// Bound to the inactive-users number input; RunInactive reads it only when a run starts.
    /// </summary>
    private int _days = 90;

    /// <summary>
    /// Thresholds for the stale-computers and expiring-password tabs; RunGeneric copies them when a
    /// run starts.
    /// </summary>
    private int _computerDays = 90;
    private int _pwdDays = 14;

    private bool _tableLoading;
    private string? _tableError;
    private AdTable? _table;
    /// <summary>
    /// Which generic tab the shared table, error and loading state belong to. RunGeneric sets it
    /// before querying, so a failed run is also recorded against its tab.
    /// </summary>
    private Tab? _tableTab;

    // ---------------------------------------------------------------- Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals rather than counters, so the diffing step can match
        // frames between renders; a number repeats inside a loop because each frame comes from the
        // same source line.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "AD reporter")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.AddMarkupContent(5, "<h1>AD reporter</h1>");

        // Without a domain, only the explanation card renders: no tabs, and no report method is
        // called.
        if (!Reports.IsDomainJoined)
        {
            builder.AddMarkupContent(6,
                "<div class=\"card\" style=\"max-width: 640px;\">" +
                "<p>This machine isn't joined to an Active Directory domain, so there's nothing to report.</p>\n" +
                "<p class=\"subtle\">Run SysAdminTools on a domain-joined server or workstation to use the AD reports.</p></div>");
        }
        else
        {
            builder.OpenElement(7, "nav");
            builder.AddAttribute(8, "class", "tabs tool-tabs");
            foreach (var (tab, label) in _tabs)
            {
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "class", "tab " + (_tab == tab ? "is-active" : ""));
                // Each foreach iteration gets a fresh tab variable, so each button's lambda
                // switches to its own tab.
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(tab)));
                builder.AddContent(12, label);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The two tabs with their own layout get dedicated renderers; the other six share
            // RenderGeneric, keyed by _tab.
            if (_tab == Tab.Privileged) RenderPrivileged(builder);
            else if (_tab == Tab.Inactive) RenderInactive(builder);
            else RenderGeneric(builder);
        }

        builder.CloseElement();
    }

    private void RenderPrivileged(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(20, "<p class=\"subtle\">Every account that can administer the domain, resolved through nested groups.</p>");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-row");
        builder.AddAttribute(23, "style", "align-items: center; gap: var(--space-3); margin-bottom: var(--space-3);");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn-primary");
        // A false value makes the renderer leave the disabled attribute out, so the button is
        // clickable again once loading ends.
        builder.AddAttribute(26, "disabled", _privLoading);
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunPrivileged));
        builder.AddContent(28, _privLoading ? "Running…" : "Refresh");
        builder.CloseElement();
        if (_priv is not null)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn-secondary");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPrivileged));
            builder.AddContent(32, "Export CSV");
            builder.CloseElement();
            builder.AddMarkupContent(33, " ");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "subtle");
            builder.AddContent(36, _priv.Domain);
            builder.AddMarkupContent(37, " · ");
            builder.AddContent(38, _priv.Members.Count);
            builder.AddMarkupContent(39, " members · ");
            builder.AddContent(40, _priv.BaseDn);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_privError != null)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "form-error");
            builder.AddContent(43, _privError);
            builder.CloseElement();
        }

        // While loading, the member tables are hidden but the earlier summary and export button
        // above stay visible.
        if (_privLoading)
        {
            builder.AddMarkupContent(44, "<p class=\"subtle\">Querying the directory…</p>");
            return;
        }
        if (_priv is null) return;

        // One heading and table per GroupName, with groups sorted by name and members sorted
        // case-insensitively by account name.
        foreach (var group in _priv.Members.GroupBy(m => m.GroupName).OrderBy(g => g.Key))
        {
            builder.OpenElement(45, "h2");
            builder.AddAttribute(46, "style", "margin-top: var(--space-6); font-size: 15px;");
            builder.AddContent(47, group.Key);
            builder.AddContent(48, " ");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "subtle");
            builder.AddContent(51, "(");
            builder.AddContent(52, group.Count());
            builder.AddContent(53, ")");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(54, "table");
            builder.AddAttribute(55, "class", "topn-table");
            builder.AddMarkupContent(56, "<thead><tr><th>Account</th><th>Name</th><th class=\"col-status\">Status</th><th>Distinguished name</th></tr></thead>");
            builder.OpenElement(57, "tbody");
            foreach (var member in group.OrderBy(m => m.SamAccountName, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(58, "tr");
                builder.OpenElement(59, "td");
                builder.AddAttribute(60, "class", "num");
                builder.AddContent(61, member.SamAccountName);
                builder.CloseElement();
                builder.OpenElement(62, "td");
                builder.AddContent(63, member.DisplayName);
                builder.CloseElement();
                builder.OpenElement(64, "td");
                builder.AddAttribute(65, "class", "col-status");
                if (member.Enabled)
                    builder.AddMarkupContent(66, "<span class=\"badge-ok\">Enabled</span>");
                else
                    builder.AddMarkupContent(67, "<span class=\"badge-warn\">Disabled</span>");
                builder.CloseElement();
                builder.OpenElement(68, "td");
                builder.AddAttribute(69, "class", "path");
                builder.AddContent(70, member.DistinguishedName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderInactive(RenderTreeBuilder builder)
    {
        // Describes the data source so readers know the idle figure is approximate.
        builder.AddMarkupContent(80, "<p class=\"subtle\">Enabled accounts with no sign-in within the threshold. Uses <code>lastLogonTimestamp</code>, which can lag actual logon by up to ~14 days.</p>");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "form-row");
        builder.AddAttribute(83, "style", "align-items: center; gap: var(--space-3); margin-bottom: var(--space-3);");
        // Minimum of 1 day. Editing the value changes nothing until Run is clicked.
        NumberInput(builder, "Inactive for at least (days)", "1", _days, v => _days = v);
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", "btn-primary");
        builder.AddAttribute(86, "disabled", _inactiveLoading);
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunInactive));
        builder.AddContent(88, _inactiveLoading ? "Running…" : "Run");
        builder.CloseElement();
        if (_inactive is not null)
        {
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "class", "btn-secondary");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportInactive));
            builder.AddContent(92, "Export CSV");
            builder.CloseElement();
            builder.AddMarkupContent(93, " ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "subtle");
            builder.AddContent(96, _inactive.Domain);
            builder.AddMarkupContent(97, " · ");
            builder.AddContent(98, _inactive.Users.Count);
            builder.AddMarkupContent(99, " users idle ≥ ");
            // Shows the threshold stored with the result, not _days, so the summary still matches
            // the run after the input is edited.
            builder.AddContent(100, _inactive.ThresholdDays);
            builder.AddContent(101, " d");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_inactiveError != null)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "form-error");
            builder.AddContent(104, _inactiveError);
            builder.CloseElement();
        }

        if (_inactiveLoading)
        {
            builder.AddMarkupContent(105, "<p class=\"subtle\">Querying the directory…</p>");
            return;
        }
        if (_inactive is null) return;

        builder.OpenElement(106, "table");
        builder.AddAttribute(107, "class", "topn-table");
        builder.AddMarkupContent(108, "<thead><tr><th>Account</th><th>Name</th><th class=\"col-num\">Idle (days)</th><th>Last sign-in</th><th>Created</th><th>Distinguished name</th></tr></thead>");
        builder.OpenElement(109, "tbody");
        foreach (var u in _inactive.Users)
        {
            builder.OpenElement(110, "tr");
            builder.OpenElement(111, "td");
            builder.AddAttribute(112, "class", "num");
            builder.AddContent(113, u.SamAccountName);
            builder.CloseElement();
            builder.OpenElement(114, "td");
            builder.AddContent(115, u.DisplayName);
            builder.CloseElement();
            builder.OpenElement(116, "td");
            builder.AddAttribute(117, "class", "num col-num");
            builder.AddContent(118, u.DaysInactive);
            builder.CloseElement();
            builder.OpenElement(119, "td");
            // A missing last logon shows as "never"; dates are converted with ToLocalTime and
            // shown as year-month-day.
            builder.AddContent(120, u.LastLogonUtc.HasValue ? u.LastLogonUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") : "never");
            builder.CloseElement();
            builder.OpenElement(121, "td");
            builder.AddContent(122, u.WhenCreatedUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—");
            builder.CloseElement();
            builder.OpenElement(123, "td");
            builder.AddAttribute(124, "class", "path");
            builder.AddContent(125, u.DistinguishedName);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The colspan of 6 matches the six header columns, so the empty-state message spans the
        // whole table.
        if (_inactive.Users.Count == 0)
        {
            builder.OpenElement(126, "tr");
            builder.OpenElement(127, "td");
            builder.AddAttribute(128, "colspan", "6");
            builder.AddAttribute(129, "class", "empty");
            builder.AddMarkupContent(130, "No enabled users inactive for ≥ ");
            builder.AddContent(131, _inactive.ThresholdDays);
            builder.AddContent(132, " days.");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderGeneric(RenderTreeBuilder builder)
    {
        builder.OpenElement(140, "p");
        builder.AddAttribute(141, "class", "subtle");
        builder.AddContent(142, GenericDescription(_tab));
        builder.CloseElement();

        // The shared table shows only if it came from this tab. For example, after running Locked
        // and opening Disabled, _tableTab is Locked, so nothing renders until Show's run of
        // Disabled completes.
        var showingTable = _table is not null && _tableTab == _tab;

        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "form-row");
        builder.AddAttribute(145, "style", "align-items: center; gap: var(--space-3); margin-bottom: var(--space-3);");
        // Each threshold input appears only on its own tab. The password window allows 0, while
        // stale computers need at least 1 day.
        if (_tab == Tab.StaleComputers)
            NumberInput(builder, "Inactive for at least (days)", "1", _computerDays, v => _computerDays = v);
        if (_tab == Tab.PwdExpiring)
            NumberInput(builder, "Expiring within (days)", "0", _pwdDays, v => _pwdDays = v);
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "class", "btn-primary");
        builder.AddAttribute(148, "disabled", _tableLoading);
        // The lambda reads _tab when clicked, which is the tab whose Run button was rendered.
        builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunGeneric(_tab)));
        builder.AddContent(150, _tableLoading ? "Running…" : "Run");
        builder.CloseElement();
        if (showingTable)
        {
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "class", "btn-secondary");
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportTable));
            builder.AddContent(154, "Export CSV");
            builder.CloseElement();
            builder.AddMarkupContent(155, " ");
            builder.OpenElement(156, "span");
            builder.AddAttribute(157, "class", "subtle");
            builder.AddContent(158, _table!.Summary);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_tableError != null)
        {
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "form-error");
            builder.AddContent(161, _tableError);
            builder.CloseElement();
        }

        if (_tableLoading)
        {
            builder.AddMarkupContent(162, "<p class=\"subtle\">Querying the directory…</p>");
            return;
        }
        if (!showingTable) return;

        var table = _table!;
        builder.OpenElement(163, "table");
        builder.AddAttribute(164, "class", "topn-table");
        builder.OpenElement(165, "thead");
        builder.OpenElement(166, "tr");
        foreach (var col in table.Columns)
        {
            builder.OpenElement(167, "th");
            builder.AddAttribute(168, "class", col.Numeric ? "col-num" : "");
            builder.AddContent(169, col.Header);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(170, "tbody");
        foreach (var row in table.Rows)
        {
            builder.OpenElement(171, "tr");
            // Cells are styled by position using Columns[i], so a row must not hold more cells
            // than there are columns.
            for (var i = 0; i < row.Count; i++)
            {
                builder.OpenElement(172, "td");
                builder.AddAttribute(173, "class", CellClass(table.Columns[i], i == 0));
                builder.AddContent(174, row[i]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (table.Rows.Count == 0)
        {
            builder.OpenElement(175, "tr");
            builder.OpenElement(176, "td");
            // Spans every column so the empty-state row is as wide as the header.
            builder.AddAttribute(177, "colspan", table.Columns.Count);
            builder.AddAttribute(178, "class", "empty");
            builder.AddContent(179, "Nothing to report.");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Hand-written equivalent of an onchange binding on a number input. The value is formatted
    /// with invariant culture. CreateBinder parses the entered text back to int and calls set.
    /// SetUpdatesAttributeName tells the renderer that onchange updates value, so the rendered
    /// value and the browser's field stay in step. The max of 3650 is a browser-side limit only.
    /// </summary>
    private void NumberInput(RenderTreeBuilder builder, string label, string min, int value, Action<int> set)
    {
        builder.OpenElement(200, "label");
        builder.AddAttribute(201, "class", "form-inline");
        builder.OpenElement(202, "span");
        builder.AddContent(203, label);
        builder.CloseElement();
        builder.AddMarkupContent(204, " ");
        builder.OpenElement(205, "input");
        builder.AddAttribute(206, "type", "number");
        builder.AddAttribute(207, "min", min);
        builder.AddAttribute(208, "max", "3650");
        builder.AddAttribute(209, "class", "form-input");
        builder.AddAttribute(210, "style", "width: 90px;");
        builder.AddAttribute(211, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    // ---------------------------------------------------------------- Loading

    protected override async Task OnInitializedAsync()
    {
        // A non-domain-joined host has nothing to query; don't fire a doomed directory search.
        if (Reports.IsDomainJoined) await RunPrivileged();
    }

    private async Task Show(Tab tab)
    {
        // Set first so the next render switches tabs even if no query follows.
        _tab = tab;
        // Privileged and Inactive carry their own input and Run button; the generic tabs share one
        // result table and run whenever a different one is opened.
        if (tab == Tab.Privileged || tab == Tab.Inactive) return;
        // A tab that already owns the shared table is not re-run on revisit, even if its last run
        // failed. While a query runs, the switch is only recorded here. For example, with Locked
        // loading, clicking Disabled and then Empty groups skips both runs here; when Locked
        // finishes, RunGeneric calls Show(EmptyGroups), which runs it.
        if (_tableTab != tab && !_tableLoading) await RunGeneric(tab);
    }

    private async Task RunPrivileged()
    {
        _privLoading = true;
        _privError = null;
        // Renders the loading state before the await, because the automatic re-render comes only
        // after the handler finishes.
        StateHasChanged();
        try
        {
            // The directory call is synchronous, so it runs on the thread pool instead of blocking
            // the component while it waits.
            _priv = await Task.Run(() => Reports.GetPrivilegedGroupMembers());
        }
        catch (Exception ex)
        {
            _privError = ex.Message;
            // A failed refresh drops the previous result, so the export button and member tables
            // disappear alongside the error.
            _priv = null;
        }
        finally
        {
            // Runs on success and failure alike, so the Refresh button is always re-enabled.
            _privLoading = false;
        }
    }

    private async Task RunInactive()
    {
        _inactiveLoading = true;
        _inactiveError = null;
        StateHasChanged();
        // Copied before the background query so that run uses the threshold in effect at the
        // click.
        var days = _days;
        try
        {
            _inactive = await Task.Run(() => Reports.GetInactiveUsers(days));
        }
        catch (Exception ex)
        {
            _inactiveError = ex.Message;
            _inactive = null;
        }
        finally
        {
            _inactiveLoading = false;
        }
    }

    private async Task RunGeneric(Tab tab)
    {
        _tableLoading = true;
        _tableError = null;
        // Clears the old table at once so another tab's results are never shown under the new
        // tab's heading.
        _table = null;
        _tableTab = tab;
        StateHasChanged();
        // Both thresholds are copied so the query uses the values at the time Run was clicked.
        var computerDays = _computerDays;
        var pwdDays = _pwdDays;
        try
        {
            // Privileged and Inactive fall to the default arm. Its exception is caught below and
            // shown as the table error.
            _table = await Task.Run(() => tab switch
            {
                Tab.Locked           => Reports.GetLockedAccounts(),
                Tab.PwdExpiring      => Reports.GetPasswordExpiringSoon(pwdDays),
                Tab.NoPwdExpiry      => Reports.GetPasswordNeverExpires(),
                Tab.Disabled         => Reports.GetDisabledAccounts(),
                Tab.StaleComputers   => Reports.GetStaleComputers(computerDays),
                Tab.EmptyGroups      => Reports.GetEmptyGroups(),
                _                    => throw new InvalidOperationException(),
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is kept for display.
            _tableError = ex.Message;
            _table = null;
        }
        finally
        {
            _tableLoading = false;
        }
        // A generic tab opened while this one was loading runs now.
        await Show(_tab);
    }

    /// <summary>
    /// The default arm covers Privileged and Inactive, which RenderGeneric never receives.
    /// </summary>
    private static string GenericDescription(Tab tab) => tab switch
    {
        Tab.Locked           => "Accounts with a lockout timestamp set. May include lockouts that have since auto-cleared.",
        Tab.PwdExpiring      => "Enabled accounts whose password expires within the window (or has already expired). " +
                                "Accounts for the effective policy, including fine-grained password policies.",
        Tab.NoPwdExpiry      => "Enabled accounts whose password is set to never expire.",
        Tab.Disabled         => "Disabled user accounts.",
        Tab.StaleComputers   => "Enabled computer accounts with no recent sign-in (like inactive users, for machines).",
        Tab.EmptyGroups      => "Groups with no direct members. Groups populated only via primaryGroupID (e.g. Domain Users) will appear here.",
        _                    => "",
    };

    /// <summary>
    /// Numeric columns get "num col-num", a column headed "Distinguished name" gets "path", and any
    /// other first column gets "num". For example, a first column that is numeric gets "num
    /// col-num", because the numeric check comes first.
    /// </summary>
    private static string CellClass(AdColumn col, bool first) =>
        col.Numeric ? "num col-num" : col.Header == "Distinguished name" ? "path" : first ? "num" : "";

    // ---------------------------------------------------------------- CSV export

    private async Task ExportPrivileged()
    {
        // Returns quietly if there is no result, for example after a failed refresh.
        if (_priv is null) return;
        // One line per member entry, ending in "\n". Enabled is written as Yes or No, and text
        // fields go through Csv for quoting.
        var sb = new System.Text.StringBuilder("Group,Account,Name,Enabled,DistinguishedName\n");
        foreach (var m in _priv.Members)
            sb.Append(Csv(m.GroupName)).Append(',').Append(Csv(m.SamAccountName)).Append(',')
              .Append(Csv(m.DisplayName)).Append(',').Append(m.Enabled ? "Yes" : "No").Append(',')
              .Append(Csv(m.DistinguishedName)).Append('\n');
        await Download(sb, "ad-privileged-members.csv");
    }

    private async Task ExportInactive()
    {
        if (_inactive is null) return;
        var sb = new System.Text.StringBuilder("Account,Name,DaysInactive,LastSignInUtc,CreatedUtc,DistinguishedName\n");
        // Dates are written in UTC with hours and minutes, unlike the local-time table. A missing
        // last logon is written as "never", and a missing creation date as an empty field.
        foreach (var u in _inactive.Users)
            sb.Append(Csv(u.SamAccountName)).Append(',').Append(Csv(u.DisplayName)).Append(',')
              .Append(u.DaysInactive).Append(',')
              .Append(u.LastLogonUtc?.ToString("yyyy-MM-dd HH:mm") ?? "never").Append(',')
              .Append(u.WhenCreatedUtc?.ToString("yyyy-MM-dd HH:mm") ?? "").Append(',')
              .Append(Csv(u.DistinguishedName)).Append('\n');
        // The threshold goes into the file name; a 90-day run gives ad-inactive-users-90d.csv.
        await Download(sb, $"ad-inactive-users-{_inactive.ThresholdDays}d.csv");
    }

    private async Task ExportTable()
    {
        if (_table is null) return;
        // Headers are quoted like data cells, and each row's cells are joined in column order.
        var sb = new System.Text.StringBuilder(string.Join(",", _table.Columns.Select(c => Csv(c.Header)))).Append('\n');
        foreach (var row in _table.Rows)
            sb.Append(string.Join(",", row.Select(Csv))).Append('\n');
        // The file name comes from the lowercased enum name; for example, StaleComputers gives
        // ad-stalecomputers.csv.
        await Download(sb, $"ad-{(_tableTab ?? Tab.Privileged).ToString().ToLowerInvariant()}.csv");
    }

    private async Task Download(System.Text.StringBuilder sb, string filename)
    {
        // Encoding.GetBytes writes no byte-order mark, so the file is plain UTF-8 without one.
        var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        // Calls a JavaScript function by its global name, which the host page must define; it
        // receives the bytes, file name and MIME type.
        await JS.InvokeVoidAsync("sysadmintools.download", bytes, filename, "text/csv");
    }

    private static string Csv(string s)
    {
        // A field is quoted only if it contains a comma, double quote or line feed, and inner
        // quotes are doubled. For example, Smith, "Jo" becomes "Smith, ""Jo""", while plain text
        // passes through unchanged.
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}

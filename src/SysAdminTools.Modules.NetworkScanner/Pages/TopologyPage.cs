/*
 * Blazor page that takes a target list and an SNMP community, runs the injected discovery service,
 * and renders the result. The result view shows summary counts, gateway-reported networks not yet
 * covered, a topology map, alive hosts that need SNMP grouped by enablement hint, links, end hosts
 * and devices. Run drives a scan: it resets state, starts a cancellation source and a 200 ms
 * repaint timer, awaits DiscoverAsync with a progress sink, then records the targets and reloads
 * the recent list. Progress reports reach OnProgress through ProgressSink, which keeps the latest
 * report and feeds a capped, locked log that renders read through LogSnapshot. Chips for local
 * subnets, recent targets and reported networks only rewrite the target text, so nothing is
 * scanned until Discover is clicked. The CSV exports build text in memory and hand UTF-8 bytes to
 * the JavaScript function sysadmintools.download.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SysAdminTools.Modules.NetworkScanner.Components;
using SysAdminTools.Modules.NetworkScanner.Services;
using SysAdminTools.Modules.NetworkScanner.Services.Snmp;

namespace SysAdminTools.Modules.NetworkScanner.Pages;

/// <summary>
/// Routed page; because it implements IDisposable, Blazor calls Dispose when the user navigates
/// away, which is how a running scan gets cancelled.
/// </summary>
[Route("/tools/network-scanner/topology")]
public class TopologyPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to push CSV bytes to the browser through the sysadmintools.download function.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Supplies the remembered targets (ListAsync, DeleteAsync, RecordAsync); its static Normalise
    /// is also used by AddTarget.
    /// </summary>
    [Inject] private TopologyTargetRepository TargetRepository { get; set; } = default!;
    /// <summary>
    /// Runs the scan through DiscoverAsync; its static ParseTargets and MaxTargets are also used by
    /// UnscannedNetworks to compare addresses.
    /// </summary>
    [Inject] private TopologyDiscovery Discovery { get; set; } = default!;

    /// <summary>
    /// Raw text of the targets box, written by the input's change binder and overwritten by the
    /// chips. Run copies it to a local before awaiting, so edits made during a scan don't alter
    /// what is scanned or recorded.
    /// </summary>
    private string _targets = "";
    /// <summary>
    /// Sent with each run and echoed in the needs-SNMP explanation. The echo reads the current
    /// field, so editing it after a run changes the community named there.
    /// </summary>
    private string _community = "public";
    /// <summary>
    /// True from the start of Run until its finally block. It disables the chips and Discover,
    /// shows Cancel and the live panel, and hides Export CSV and the finished log.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Cleared at the start of each Run; set by input validation, cancellation, scan failure and
    /// repository errors. A non-null value is rendered under the target card.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Null before the first run, for the whole of a run, and after a failed or cancelled one. The
    /// entire results section and the Export CSV button key on it.
    /// </summary>
    private TopologyResult? _result;

    /// <summary>
    /// Latest report from the scanning thread, replaced whole on each report and read at render
    /// time; null until the first report, which renders as "Starting".
    /// </summary>
    private TopologyProgress? _progress;
    /// <summary>
    /// Exists only while a run is in flight; Cancel and Dispose use null-conditional calls, so both
    /// are no-ops between runs.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Log lines carried on progress reports, shown live. The cap means a large /24
    // scan holds a bounded amount of this rather than one line per host per phase forever.
    private readonly List<string> _logLines = new();
    /// <summary>
    /// Guards _logLines for AppendLog, LogSnapshot and the clear in Run.
    /// </summary>
    private readonly object _logLock = new();
    /// <summary>
    /// Once a 301st line is added, the oldest one is dropped, so the panel always shows the most
    /// recent 300.
    /// </summary>
    private const int MaxLogLines = 300;

    // The panel only changes when a progress report lands, which ping-heavy phases do far apart
    // — so on budget hardware the bar would sit for seconds and then jump. Polling repaints it
    // on a clock instead, reading whatever report arrived last.
    private Timer? _tick;

    // "Where is this machine attached" — the shortcut, computed once when the page first
    // renders.
    private IReadOnlyList<LocalSubnet> _localSubnets = Array.Empty<LocalSubnet>();

    // What this tool has been asked to scan before. Reloaded after every run and every forget.
    private IReadOnlyList<Core.Data.Entities.TopologyTargetHistory> _recent = Array.Empty<Core.Data.Entities.TopologyTargetHistory>();

    /// <summary>
    /// Builds the page by hand. Each call site has a fixed sequence number, so Blazor's diff can
    /// match frames across renders, and a loop body reuses the same numbers on every iteration.
    /// Sections are laid out in order: the target card, the live progress card (only while
    /// loading), the finished scan log (only when idle), and then the results (only when _result is
    /// set).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component's child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "SNMP topology")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "dashboard");
        builder.OpenComponent<NetworkTabs>(6);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n    ");
        builder.AddMarkupContent(8, "<h1>SNMP topology</h1>\n    ");
        builder.AddMarkupContent(9, "<p class=\"subtle\">\n        Discovers SNMP-reachable devices (v2c) and their role, draws the device-to-device links their\n        LLDP/CDP neighbour tables report, and places end hosts on the switch ports they were learned on.\n        Scan several networks at once by listing them — links and end hosts come from managed\n        switches, so include the network your switches live on. Anything alive that doesn't answer\n        SNMP is listed separately so you can go and enable it.\n    </p>\n\n    ");

        // -- target card --
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card");
        builder.AddAttribute(12, "style", "max-width: 720px;");

        // The "This machine" picker appears only when LocalSubnets.Enumerate returned at least one
        // subnet during initialisation.
        if (_localSubnets.Count > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "target-picker");
            builder.AddMarkupContent(15, "<span class=\"target-picker-label\">This machine</span>");
            foreach (var subnet in _localSubnets)
            {
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "target-chip");
                // Disabled while a scan runs, matching the Discover button.
                builder.AddAttribute(19, "disabled", _loading);
                builder.AddAttribute(20, "title", $"{subnet.AdapterName} — this machine is {subnet.LocalAddress}, {subnet.HostCount} host(s)");
                // foreach gives each iteration its own subnet variable, so every chip's lambda
                // captures its own CIDR rather than the last one in the list.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseTarget(subnet.Cidr)));
                builder.AddContent(22, subnet.Cidr);
                builder.AddMarkupContent(23, "\n                        ");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "target-chip-meta");
                builder.AddContent(26, subnet.AdapterName);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The "All N subnets" chip only appears when there is more than one subnet; with a
            // single subnet it would repeat the chip above.
            if (_localSubnets.Count > 1)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "target-chip");
                builder.AddAttribute(30, "disabled", _loading);
                builder.AddAttribute(31, "title", "Scan every subnet this machine is attached to");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseTarget(AllLocalSubnets())));
                builder.AddMarkupContent(33, "\n                        All ");
                builder.AddContent(34, _localSubnets.Count);
                builder.AddMarkupContent(35, " subnets\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_recent.Count > 0)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "target-picker");
            builder.AddMarkupContent(38, "<span class=\"target-picker-label\">Recent</span>");
            foreach (var recent in _recent)
            {
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "type", "button");
                builder.AddAttribute(41, "class", "target-chip");
                builder.AddAttribute(42, "disabled", _loading);
                // Tooltip figures come from the last recorded run of this target text; LastUsedUtc
                // is converted to local time for display.
                builder.AddAttribute(43, "title", $"Last scanned {recent.LastUsedUtc.ToLocalTime():yyyy-MM-dd HH:mm} · {recent.LastDeviceCount} SNMP device(s) of {recent.LastTargetCount} address(es) · run {recent.UseCount}x");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseTarget(recent.Targets)));
                // Long target lists are shortened to 43 characters plus an ellipsis on the chip,
                // but clicking the chip still loads the full recent.Targets text.
                builder.AddContent(45, Trunc(recent.Targets, 44));
                builder.AddMarkupContent(46, "\n                        ");
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "target-chip-meta");
                builder.AddContent(49, recent.LastDeviceCount);
                builder.AddContent(50, " found");
                builder.CloseElement();
                builder.AddMarkupContent(51, "\n                        ");
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "target-chip-x");
                builder.AddAttribute(54, "title", "Forget this");
                // The × sits inside the chip button. Without stopping propagation, a forget click
                // would also fire the chip's onclick and load those targets into the box.
                builder.AddEventStopPropagationAttribute(55, "onclick", true);
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetRecent(recent.Id)));
                builder.AddMarkupContent(57, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "form-label");
        builder.AddMarkupContent(60, "<span>Targets (CIDR or IP list)</span>\n            ");
        builder.OpenElement(61, "input");
        builder.AddAttribute(62, "class", "form-input");
        builder.AddAttribute(63, "placeholder", "192.168.18.0/24, 192.168.119.0/24, 10.0.0.5");
        // Hand-written two-way binding: value is formatted from _targets, and the change binder
        // writes it back on change rather than on each keystroke.
        builder.AddAttribute(64, "value", BindConverter.FormatValue(_targets));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, value => _targets = value, _targets));
        // Tells the renderer that the element itself updates "value", so a re-render doesn't fight
        // what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "form-row");
        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "class", "form-inline");
        builder.AddMarkupContent(71, "<span>Community</span>\n                ");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "class", "form-input");
        builder.AddAttribute(74, "style", "width: 160px;");
        builder.AddAttribute(75, "placeholder", "public");
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_community));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => _community = value, _community));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n            ");

        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "class", "btn-primary");
        builder.AddAttribute(81, "disabled", _loading);
        // Run is passed as a method group; the EventCallback awaits its Task and re-renders when
        // it finishes, on top of Run's own StateHasChanged calls.
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Run));
        builder.AddContent(83, _loading ? "Discovering…" : "Discover");
        builder.CloseElement();

        // Cancel is shown only during a run, when _cts exists.
        if (_loading)
        {
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "btn-danger");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(87, "Cancel");
            builder.CloseElement();
        }

        // Export appears only after a successful run and is hidden again as soon as the next run
        // starts, because Run clears _result.
        if (_result is not null && !_loading)
        {
            builder.OpenElement(88, "button");
            builder.AddAttribute(89, "class", "btn-secondary");
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
            builder.AddContent(91, "Export CSV");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "form-error");
            builder.AddContent(94, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        // -- live progress --
        if (_loading)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "card");
            builder.AddAttribute(97, "style", "max-width: 720px; margin-top: var(--space-4);");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "patch-status-head");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "badge-info");
            // "Starting" covers the gap between pressing Discover and the first progress report.
            builder.AddContent(102, _progress?.Phase ?? "Starting");
            builder.CloseElement();
            builder.AddMarkupContent(103, "\n                ");
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "subtle");
            // Copied to a local so Done, Total and Current all come from one report, even if the
            // scanning thread replaces _progress partway through this render.
            var current = _progress;
            if (current is not null)
            {
                builder.AddContent(106, $"{current.Done} of {current.Total}");
                if (!string.IsNullOrEmpty(current.Current))
                {
                    builder.AddMarkupContent(107, " · ");
                    builder.AddContent(108, current.Current);
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                ");
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "subtle");
            builder.AddAttribute(112, "style", "margin-left: auto;");
            builder.AddContent(113, _progress?.Found ?? 0);
            builder.AddContent(114, " found");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n            ");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "usage-bar");
            builder.OpenElement(118, "span");
            // Bar width is Percent from the latest report, or 0 before any report arrives; for
            // example, a Percent of 37 renders as "width: 37%".
            builder.AddAttribute(119, "style", "width: " + (_progress?.Percent ?? 0) + "%");
            builder.CloseElement();
            builder.CloseElement();

            // The count is only a show/hide check; the text itself comes from LogSnapshot, which
            // copies the list under the lock.
            if (_logLines.Count > 0)
            {
                builder.OpenElement(120, "pre");
                builder.AddAttribute(121, "class", "log-pre");
                builder.AddAttribute(122, "style", "max-height: 200px; margin-top: var(--space-3);");
                builder.AddContent(123, string.Join('\n', LogSnapshot()));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // After a run, the log moves into a collapsed details element and stays until the next Run
        // clears it. It includes the "Cancelled." or "Failed:" line appended by Run.
        if (!_loading)
        {
            // Taken once, so the line count in the summary and the text below it agree.
            var log = LogSnapshot();
            if (log.Length > 0)
            {
                builder.OpenElement(124, "details");
                builder.AddAttribute(125, "class", "scan-log-details");
                builder.OpenElement(126, "summary");
                builder.AddContent(127, "Scan log (");
                builder.AddContent(128, log.Length);
                builder.AddContent(129, " lines)");
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n            ");
                builder.OpenElement(131, "pre");
                builder.AddAttribute(132, "class", "log-pre");
                builder.AddAttribute(133, "style", "max-height: 260px;");
                builder.AddContent(134, string.Join('\n', log));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // -- results --
        if (_result is not null)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "form-row");
            builder.AddAttribute(137, "style", "margin-top: var(--space-6); gap: var(--space-4);");
            builder.OpenElement(138, "span");
            builder.AddAttribute(139, "class", "subtle");
            builder.AddContent(140, _result.Devices.Count);
            builder.AddContent(141, " SNMP device(s)");
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n            ");
            builder.OpenElement(143, "span");
            builder.AddAttribute(144, "class", "subtle");
            builder.AddContent(145, _result.Links.Count);
            builder.AddContent(146, " link(s)");
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n            ");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "subtle");
            builder.AddContent(150, _result.EndHosts.Count);
            builder.AddContent(151, " end host(s)");
            builder.CloseElement();
            builder.AddMarkupContent(152, "\n            ");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "subtle");
            builder.AddContent(155, _result.TargetsProbed);
            builder.AddContent(156, " target(s) probed");
            builder.CloseElement();
            // The "didn't answer" count appears only when the result lists unreachable targets.
            if (_result.Unreachable.Count > 0)
            {
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "subtle");
                builder.AddContent(159, _result.Unreachable.Count);
                builder.AddContent(160, " didn't answer");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Recomputed on every render against the current box text, so a chip vanishes as soon
            // as its network is added to the box.
            var unscanned = UnscannedNetworks();
            if (unscanned.Count > 0)
            {
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "card");
                builder.AddAttribute(163, "style", "max-width: 900px; margin-top: var(--space-4); border-color: var(--accent);");
                builder.OpenElement(164, "b");
                builder.AddContent(165, unscanned.Count);
                builder.AddContent(166, " other network(s) found on your gateways");
                builder.CloseElement();
                builder.AddMarkupContent(167, "\n                ");
                builder.AddMarkupContent(168, "<p class=\"subtle\" style=\"margin: var(--space-2) 0; font-size: 12px;\">\n                    Reported by the routers and firewalls that answered SNMP. These weren't in this\n                    scan — click one to add it to the targets.\n                </p>\n                ");
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "target-picker");
                builder.AddAttribute(171, "style", "margin-bottom: 0;");
                foreach (var network in unscanned)
                {
                    builder.OpenElement(172, "button");
                    builder.AddAttribute(173, "type", "button");
                    builder.AddAttribute(174, "class", "target-chip");
                    builder.AddAttribute(175, "disabled", _loading);
                    builder.AddAttribute(176, "title", "Reported by " + network.ReportedBy);
                    // Appends to the box rather than replacing it, unlike the This machine and
                    // Recent chips.
                    builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTarget(network.Cidr)));
                    builder.AddContent(178, network.Cidr);
                    builder.AddMarkupContent(179, "\n                            ");
                    builder.OpenElement(180, "span");
                    builder.AddAttribute(181, "class", "target-chip-meta");
                    builder.AddContent(182, network.ReportedBy);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(183, "<h2 style=\"margin-top: var(--space-4); font-size: 15px;\">Topology</h2>\n        ");
            // The map gets Nodes, Links and EndHosts straight from the result; the tables below
            // render the same Links and EndHosts.
            builder.OpenComponent<NetworkTopologyMap>(184);
            builder.AddComponentParameter(185, "Nodes", _result.Nodes);
            builder.AddComponentParameter(186, "Links", _result.Links);
            builder.AddComponentParameter(187, "EndHosts", _result.EndHosts);
            builder.CloseComponent();

            if (_result.NeedsSnmp.Count > 0)
            {
                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "form-row");
                builder.AddAttribute(190, "style", "margin-top: var(--space-6); align-items: center;");
                builder.OpenElement(191, "h2");
                builder.AddAttribute(192, "style", "margin: 0; font-size: 15px;");
                builder.AddContent(193, "Enable SNMP on these (");
                builder.AddContent(194, _result.NeedsSnmp.Count);
                builder.AddContent(195, ")");
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n                ");
                builder.OpenElement(197, "button");
                builder.AddAttribute(198, "class", "btn-secondary btn-mini");
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportNeedsSnmpCsv));
                builder.AddContent(200, "Export list");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(201, "\n            ");

                builder.OpenElement(202, "p");
                builder.AddAttribute(203, "class", "subtle");
                builder.AddAttribute(204, "style", "margin-top: 0;");
                builder.AddMarkupContent(205, "\n                These hosts are alive but didn't answer SNMP with community\n                “");
                builder.OpenElement(206, "code");
                builder.AddContent(207, _community);
                builder.CloseElement();
                builder.AddMarkupContent(208, "”. ");
                builder.AddMarkupContent(209, "<b>Start at the top</b> — the map is drawn from LLDP/CDP\n                neighbour tables and bridge tables, which exist only on switches, routers, firewalls\n                and APs. Enabling SNMP on one switch can draw the whole topology; enabling it on\n                thirty workstations changes nothing.\n");
                // The blank-MAC note appears only when at least one candidate has a null Mac.
                if (_result.NeedsSnmp.Any(c => c.Mac == null))
                {
                    builder.AddMarkupContent(210, "\n                        A blank MAC just means the host is on a different subnet to this machine —\n                        ARP can't cross a router.\n                    ");
                }
                builder.CloseElement();

                // Groups arrive ordered by hint priority, then by label ignoring case.
                foreach (var (hint, hosts) in NeedsSnmpGroups())
                {
                    // Infrastructure hints get the is-priority class and the "builds the map"
                    // badge; every other group keeps the plain snmp-group class.
                    var buildsMap = hint.Category == HintCategory.Infrastructure;
                    builder.OpenElement(211, "div");
                    builder.AddAttribute(212, "class", "snmp-group " + (buildsMap ? "is-priority" : ""));
                    builder.OpenElement(213, "div");
                    builder.AddAttribute(214, "class", "snmp-group-head");
                    builder.OpenElement(215, "b");
                    builder.AddContent(216, hint.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(217, "\n                        ");
                    builder.OpenElement(218, "span");
                    builder.AddAttribute(219, "class", "subtle");
                    builder.AddContent(220, hosts.Count);
                    builder.AddContent(221, " device(s)");
                    builder.CloseElement();
                    if (buildsMap)
                    {
                        builder.AddMarkupContent(222, "<span class=\"badge-warn\">builds the map</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(223, "\n\n                    ");

                    builder.OpenElement(224, "p");
                    builder.AddAttribute(225, "class", "snmp-group-hint");
                    builder.AddMarkupContent(226, "<b>SNMP:</b> ");
                    builder.AddContent(227, hint.SnmpHint);
                    builder.CloseElement();

                    // The LLDP/CDP paragraph is skipped when the hint has no LLDP text.
                    var lldpHint = hint.LldpHint;
                    if (!string.IsNullOrEmpty(lldpHint))
                    {
                        builder.OpenElement(228, "p");
                        builder.AddAttribute(229, "class", "snmp-group-hint");
                        builder.AddMarkupContent(230, "<b>LLDP/CDP:</b> ");
                        builder.AddContent(231, lldpHint);
                        builder.CloseElement();
                    }

                    builder.OpenElement(232, "table");
                    builder.AddAttribute(233, "class", "snmp-group-table");
                    builder.AddMarkupContent(234, "<thead><tr><th>IP</th><th>Hostname</th><th>MAC</th><th>Vendor</th><th class=\"col-num\">Ping</th></tr></thead>\n                        ");
                    builder.OpenElement(235, "tbody");
                    foreach (var host in hosts)
                    {
                        builder.OpenElement(236, "tr");
                        builder.OpenElement(237, "td");
                        builder.OpenElement(238, "code");
                        builder.AddContent(239, host.Ip);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(240, "\n                                    ");
                        builder.OpenElement(241, "td");
                        builder.AddContent(242, host.Hostname);
                        builder.CloseElement();
                        builder.AddMarkupContent(243, "\n                                    ");
                        builder.OpenElement(244, "td");
                        builder.OpenElement(245, "code");
                        builder.AddContent(246, host.Mac);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(247, "\n                                    ");
                        builder.OpenElement(248, "td");
                        builder.AddAttribute(249, "class", "vendor");
                        builder.AddContent(250, host.Vendor);
                        builder.CloseElement();
                        builder.AddMarkupContent(251, "\n                                    ");
                        builder.OpenElement(252, "td");
                        builder.AddAttribute(253, "class", "num col-num");
                        builder.AddContent(254, host.RoundTripMs);
                        builder.AddContent(255, " ms");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // The Links table is omitted entirely when no links were found; the map still renders.
            if (_result.Links.Count > 0)
            {
                builder.AddMarkupContent(256, "<h2 style=\"margin-top: var(--space-6); font-size: 15px;\">Links</h2>\n            ");
                builder.OpenElement(257, "table");
                builder.AddAttribute(258, "class", "topn-table");
                builder.AddAttribute(259, "style", "margin-bottom: var(--space-4);");
                builder.AddMarkupContent(260, "<thead><tr><th>Device</th><th>Local port</th><th>Neighbour</th><th>Remote port</th><th>Via</th></tr></thead>\n                ");
                builder.OpenElement(261, "tbody");
                foreach (var link in _result.Links)
                {
                    builder.OpenElement(262, "tr");
                    builder.OpenElement(263, "td");
                    builder.AddContent(264, link.FromId);
                    builder.CloseElement();
                    builder.AddMarkupContent(265, "\n                            ");
                    builder.OpenElement(266, "td");
                    builder.AddAttribute(267, "class", "path");
                    builder.AddContent(268, link.FromPort);
                    builder.CloseElement();
                    builder.AddMarkupContent(269, "\n                            ");
                    builder.OpenElement(270, "td");
                    builder.AddContent(271, link.ToId);
                    builder.CloseElement();
                    builder.AddMarkupContent(272, "\n                            ");
                    builder.OpenElement(273, "td");
                    builder.AddAttribute(274, "class", "path");
                    builder.AddContent(275, link.ToPort);
                    builder.CloseElement();
                    builder.AddMarkupContent(276, "\n                            ");
                    builder.OpenElement(277, "td");
                    builder.AddContent(278, link.Source);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_result.EndHosts.Count > 0)
            {
                builder.OpenElement(279, "h2");
                builder.AddAttribute(280, "style", "margin-top: var(--space-6); font-size: 15px;");
                builder.AddContent(281, "End hosts on access ports (");
                builder.AddContent(282, _result.EndHosts.Count);
                builder.AddContent(283, ")");
                builder.CloseElement();
                builder.AddMarkupContent(284, "\n            ");
                builder.OpenElement(285, "table");
                builder.AddAttribute(286, "class", "topn-table net-table");
                builder.AddAttribute(287, "style", "margin-bottom: var(--space-4);");
                builder.AddMarkupContent(288, "<thead><tr><th>Switch</th><th>Port</th><th>IP</th><th>MAC</th><th>Vendor</th></tr></thead>\n                ");
                builder.OpenElement(289, "tbody");
                // Sorted by switch then port for this table only; the map receives
                // _result.EndHosts in its original order.
                foreach (var endHost in _result.EndHosts.OrderBy(h => h.SwitchId).ThenBy(h => h.Port))
                {
                    builder.OpenElement(290, "tr");
                    builder.OpenElement(291, "td");
                    builder.AddContent(292, endHost.SwitchId);
                    builder.CloseElement();
                    builder.AddMarkupContent(293, "\n                            ");
                    builder.OpenElement(294, "td");
                    builder.AddAttribute(295, "class", "path");
                    builder.AddContent(296, endHost.Port);
                    builder.CloseElement();
                    builder.AddMarkupContent(297, "\n                            ");
                    builder.OpenElement(298, "td");
                    builder.AddAttribute(299, "class", "path");
                    builder.OpenElement(300, "code");
                    builder.AddContent(301, endHost.Ip);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(302, "\n                            ");
                    builder.OpenElement(303, "td");
                    builder.OpenElement(304, "code");
                    builder.AddContent(305, endHost.Mac);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(306, "\n                            ");
                    builder.OpenElement(307, "td");
                    builder.AddAttribute(308, "class", "vendor");
                    builder.AddContent(309, endHost.Vendor);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(310, "<h2 style=\"margin-top: var(--space-4); font-size: 15px;\">Devices</h2>");
            builder.OpenElement(311, "p");
            builder.AddAttribute(312, "class", "subtle");
            builder.AddAttribute(313, "style", "margin: var(--space-2) 0;");
            // Counts every device whose Contribution is anything other than SystemOnly; for
            // example, 3 of 12 means nine devices only answered with system details.
            builder.AddContent(314, _result.Devices.Count(d => d.Contribution != SnmpContribution.SystemOnly));
            builder.AddMarkupContent(315, "\n            of ");
            builder.AddContent(316, _result.Devices.Count);
            builder.AddMarkupContent(317, " reporting devices contributed to the map;\n            the rest answered SNMP but returned no neighbour or bridge data.\n        ");
            builder.CloseElement();

            builder.OpenElement(318, "table");
            builder.AddAttribute(319, "class", "topn-table net-table");
            builder.AddAttribute(320, "style", "margin-top: var(--space-3);");
            builder.AddMarkupContent(321, "<thead><tr><th>IP</th><th>Name</th><th>Type</th><th class=\"col-num\">Ifaces</th>\n                    <th>SNMP gave us</th><th>Description</th></tr></thead>\n            ");
            builder.OpenElement(322, "tbody");
            foreach (var device in _result.Devices)
            {
                builder.OpenElement(323, "tr");
                builder.OpenElement(324, "td");
                builder.AddAttribute(325, "class", "path");
                builder.OpenElement(326, "code");
                builder.AddContent(327, device.Ip);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(328, "\n                        ");
                builder.OpenElement(329, "td");
                builder.AddContent(330, device.SysName);
                builder.CloseElement();
                builder.AddMarkupContent(331, "\n                        ");
                builder.OpenElement(332, "td");
                builder.AddContent(333, device.Kind);
                builder.CloseElement();
                builder.AddMarkupContent(334, "\n                        ");
                builder.OpenElement(335, "td");
                builder.AddAttribute(336, "class", "num col-num");
                builder.AddContent(337, device.InterfaceCount);
                builder.CloseElement();
                builder.AddMarkupContent(338, "\n                        ");
                builder.OpenElement(339, "td");
                builder.OpenElement(340, "span");
                // The badge class comes from ContributionBadge, while the label and detail text
                // come from the device itself.
                builder.AddAttribute(341, "class", ContributionBadge(device.Contribution));
                builder.AddContent(342, device.ContributionLabel);
                builder.CloseElement();
                builder.AddMarkupContent(343, "\n                            <br>");
                builder.OpenElement(344, "span");
                builder.AddAttribute(345, "class", "subtle");
                builder.AddAttribute(346, "style", "font-size: 11px;");
                builder.AddContent(347, device.ContributionDetail);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(348, "\n                        ");
                builder.OpenElement(349, "td");
                builder.AddAttribute(350, "class", "path");
                builder.AddAttribute(351, "style", "font-size: 12px;");
                // Descriptions are cut to 69 characters plus an ellipsis; the full text is kept in
                // the CSV export.
                builder.AddContent(352, Trunc(device.SysDescr, 70));
                var location = device.SysLocation;
                if (!string.IsNullOrEmpty(location))
                {
                    builder.AddMarkupContent(353, "<br>");
                    builder.OpenElement(354, "span");
                    builder.AddAttribute(355, "class", "subtle");
                    builder.AddContent(356, location);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // Placeholder row inside the same tbody; colspan 6 matches the six header columns.
            if (_result.Devices.Count == 0)
            {
                builder.AddMarkupContent(357, "<tr><td colspan=\"6\" class=\"empty\">No SNMP devices answered. Check the community string and that UDP/161 is reachable.</td></tr>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Enumerated once, synchronously, when the page initialises; a new adapter only shows
        // after the page is reloaded.
        _localSubnets = LocalSubnets.Enumerate();
        // Blazor renders once while this await is pending, so the Recent picker appears after the
        // list finishes loading.
        await LoadRecentAsync();
    }

    private async Task LoadRecentAsync()
    {
        try
        {
            // Replaces the whole list. On failure the previous list is kept, and the error is
            // shown only if nothing else already occupies _error.
            _recent = await TargetRepository.ListAsync();
        }
        catch (Exception ex)
        {
            // Remembered targets are a convenience. The page still works without them, and it's
            // the thing that's here to find the problem if the database isn't answering.
            if (_error is null)
            {
                // Only fills an empty _error, so a scan error from Run isn't overwritten by this
                // load's message.
                _error = "Could not load recent targets: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Replaces the box text entirely; nothing is scanned until Discover is pressed.
    /// </summary>
    private void UseTarget(string targets) => _targets = targets;

    /// <summary>
    /// Append a subnet to the target list.
    /// </summary>
    private void AddTarget(string cidr)
    {
        var current = TopologyTargetRepository.Normalise(_targets);
        _targets = current.Length == 0 ? cidr : current + ", " + cidr;
    }

    /// <summary>
    /// Networks the gateways reported that this scan didn't cover — the ones worth a next step.
    /// A network already in the targets is suppressed: its own gateway reports it, and
    /// "found on your gateways" is meant to be a discovery, not a list you keep being shown after
    /// you've done the thing it suggests.
    /// </summary>
    private IReadOnlyList<AttachedNetwork> UnscannedNetworks()
    {
        // No result, or no networks reported by gateways, means there is nothing to suggest.
        if (_result is null || _result.AttachedNetworks.Count == 0)
        {
            return Array.Empty<AttachedNetwork>();
        }

        // Both sides go through ParseTargets and are compared address by address, not as CIDR
        // text. The comparison is against what is in the box now, not what the last run covered. A
        // reported network is hidden as soon as any one of its addresses is among the targets. So
        // clicking its chip removes it from this list on the next render, before any new run. The
        // box is read only up to the scan limit, so a mistyped wide range doesn't stall each render.
        var scanned = TopologyDiscovery.ParseTargets(_targets, TopologyDiscovery.MaxTargets)
            .Select(ip => ip.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each reported CIDR is expanded without the cap used for the box. Candidates are hidden
        // or kept per address, so a single listed IP inside a reported /24 is enough to hide the
        // whole network.
        return _result.AttachedNetworks
            .Where(n => !TopologyDiscovery.ParseTargets(n.Cidr).Any(ip => scanned.Contains(ip.ToString())))
            .ToList();
    }

    /// <summary>Every adapter's subnet, comma-joined — what "scan all of them" puts in the box.</summary>
    private string AllLocalSubnets() => string.Join(", ", _localSubnets.Select(x => x.Cidr));

    /// <summary>
    /// The list is reloaded whether or not the delete succeeded, so the chips reflect whatever the
    /// store now holds.
    /// </summary>
    private async Task ForgetRecent(Guid id)
    {
        try
        {
            await TargetRepository.DeleteAsync(id);
        }
        catch (Exception ex)
        {
            _error = "Could not forget the target: " + ex.Message;
        }
        await LoadRecentAsync();
    }

    private async Task Run()
    {
        // The previous message is cleared first, so a stale error doesn't sit next to a new run.
        _error = null;
        // Blank or whitespace-only input is rejected before any state changes, so the previous
        // result stays on screen.
        if (string.IsNullOrWhiteSpace(_targets))
        {
            _error = "Enter a CIDR or a list of IPs.";
            return;
        }

        _loading = true;
        // The old result is dropped, so the results section disappears for the whole of the run.
        _result = null;
        _progress = null;
        // Cleared under the same lock AppendLog and LogSnapshot use.
        lock (_logLock)
        {
            _logLines.Clear();
        }
        _cts = new CancellationTokenSource();
        // ProgressSink calls OnProgress directly on the reporting thread. Progress<T> would
        // instead post each report through the captured synchronization context.
        var progress = new ProgressSink(OnProgress);

        // The first tick fires after 200 ms and then every 200 ms. The callback runs on a
        // thread-pool thread, so StateHasChanged is marshalled through InvokeAsync, and the
        // returned task is not awaited.
        _tick = new Timer(_ => InvokeAsync(StateHasChanged), null, 200, 200);
        // Renders "Discovering…", Cancel and the empty progress card before the first await.
        StateHasChanged();

        // Snapshot of the box, so the text that is recorded is exactly the text that was scanned.
        var targets = _targets;
        try
        {
            _result = await Discovery.DiscoverAsync(targets, _community, progress, _cts.Token);

            // Recording uses CancellationToken.None, so pressing Cancel after the scan completes
            // doesn't abort it. The device and probed counts saved here feed the Recent chip
            // tooltips.
            await TargetRepository.RecordAsync(targets, _result.Devices.Count, _result.TargetsProbed, CancellationToken.None);
            await LoadRecentAsync();
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves _result null and records nothing, because recording sits
            // after DiscoverAsync in the same try block.
            _error = "Discovery cancelled.";
            AppendLog("Cancelled.");
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _result = null;
            // The failure is also appended to the log, so it shows in the finished scan log below
            // the card.
            AppendLog($"Failed: {ex.Message}");
        }
        finally
        {
            // Runs on every path: it clears loading, stops the timer, disposes the token source
            // and renders the final state.
            _loading = false;
            if (_tick is not null)
            {
                // DisposeAsync completes only after any in-flight timer callback has finished, so
                // no tick repaints after the final render below.
                await _tick.DisposeAsync();
                _tick = null;
            }
            _cts?.Dispose();
            // Nulled so a later Cancel or Dispose finds nothing to act on.
            _cts = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only signals the token; Run's OperationCanceledException handler produces the message once
    /// discovery observes it.
    /// </summary>
    private void Cancel() => _cts?.Cancel();

    private void OnProgress(TopologyProgress value)
    {
        // A single reference assignment with no lock; renders copy it into a local before reading
        // its fields.
        _progress = value;

        // Progress arrives on the scanning thread; the log panel renders on the UI thread.
        // Locked because both sides touch the list — the UI thread clears it, and Blazor
        // reads it while rendering.
        var line = value.LogLine;
        if (!string.IsNullOrEmpty(line))
        {
            // Lines that are null or empty are not logged, so reports that only move the bar add
            // nothing to the panel.
            AppendLog(line);
        }
        // The bar redraws on a timer (_tick), not from here — see its note above.
    }

    /// <summary>
    /// Called from the scanning thread through OnProgress, and from Run's catch blocks.
    /// </summary>
    private void AppendLog(string line)
    {
        lock (_logLock)
        {
            _logLines.Add(line);
            if (_logLines.Count > MaxLogLines)
            {
                // Trims from the front, keeping the newest; for example, a count of 301 removes
                // one line at index 0.
                _logLines.RemoveRange(0, _logLines.Count - MaxLogLines);
            }
        }
    }

    /// <summary>
    /// Returns a copy, so a render can iterate it while the scanning thread keeps appending.
    /// </summary>
    private string[] LogSnapshot()
    {
        lock (_logLock)
        {
            return _logLines.ToArray();
        }
    }

    /// <summary>Forwards each phase update to the page.</summary>
    private sealed class ProgressSink : IProgress<TopologyProgress>
    {
        private readonly Action<TopologyProgress> _onReport;
        public ProgressSink(Action<TopologyProgress> onReport) => _onReport = onReport;
        /// <summary>
        /// Report runs synchronously on whatever thread the discovery reports from.
        /// </summary>
        public void Report(TopologyProgress value) => _onReport(value);
    }

    public void Dispose()
    {
        // Stops the repaint timer so it doesn't call StateHasChanged on a disposed component.
        _tick?.Dispose();

        // Navigation mid-scan: don't leave the discovery running against an orphaned page.
        // ObjectDisposedException guards the race where Cancel() and our own dispose overlap.
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Run's finally also disposes this source after the scan unwinds;
        // CancellationTokenSource.Dispose may be called more than once.
        _cts?.Dispose();
    }

    // -- exports -----------------------------------------------------------------

    private async Task ExportCsv()
    {
        // The button only renders when a result exists; this guards a click that lands after the
        // state changed.
        if (_result is null)
        {
            return;
        }

        // Thirteen columns; each row below appends exactly thirteen fields in the same order.
        var sb = new StringBuilder("Ip,Name,Type,Interfaces,Contributed,Neighbours,NeighbourSource,EndHosts,PublishesLldp,IsBridge,SysObjectId,Description,Location\n");
        foreach (var d in _result.Devices)
        {
            // Text fields go through Csv, while numbers and enums are written raw. Booleans become
            // yes/no, and a null SysLocation becomes an empty field.
            sb.Append(d.Ip).Append(',')
              .Append(Csv(d.SysName)).Append(',')
              .Append(d.Kind).Append(',')
              .Append(d.InterfaceCount).Append(',')
              .Append(d.Contribution).Append(',')
              .Append(d.Neighbours).Append(',')
              .Append(Csv(d.NeighbourSource)).Append(',')
              .Append(d.EndHostsPlaced).Append(',')
              .Append(d.PublishesLldp ? "yes" : "no").Append(',')
              .Append(d.IsBridge ? "yes" : "no").Append(',')
              .Append(Csv(d.SysObjectId)).Append(',')
              .Append(Csv(d.SysDescr)).Append(',')
              .Append(Csv(d.SysLocation ?? "")).Append('\n');
        }

        // Encoding.UTF8.GetBytes emits no byte-order mark, so the file starts directly with the
        // header row.
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // Downloaded under a fixed name, so repeated exports get whatever renaming the browser
        // applies.
        await JS.InvokeVoidAsync("sysadmintools.download", bytes, "snmp-devices.csv", "text/csv");
    }

    // -- hosts that need SNMP ------------------------------------------------------

    /// <summary>
    /// The hosts that are alive but didn't answer SNMP, each with what to enable, in priority
    /// order. Ranked here because every handler needs the same order, so the export states the
    /// same priority the page shows.
    /// </summary>
    private IEnumerable<(SnmpCandidate Candidate, EnablementHint Hint)> NeedsSnmpRanked()
    {
        // No result means no candidates, so both NeedsSnmpGroups and the export handle this case
        // without their own check.
        if (_result is null)
        {
            return Enumerable.Empty<(SnmpCandidate, EnablementHint)>();
        }
        // One hint per candidate from its vendor and hostname. OrderBy is stable, so hosts with
        // equal priority keep the order NeedsSnmp gave them.
        return _result.NeedsSnmp
            .Select(c => (Candidate: c, Hint: SnmpEnablementHints.For(c.Vendor, c.Hostname)))
            .OrderBy(x => x.Hint.Priority);
    }

    /// <summary>
    /// The same ranking, collapsed onto the hint: one set of instructions shown above every host
    /// it applies to, instead of the same sentence repeated on each row.
    /// </summary>
    private IEnumerable<(EnablementHint Hint, List<SnmpCandidate> Hosts)> NeedsSnmpGroups() =>
        NeedsSnmpRanked()
            .GroupBy(x => x.Hint)
            .OrderBy(g => g.Key.Priority).ThenBy(g => g.Key.Label, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Select(x => x.Candidate).ToList()));

    /// <summary>
    /// The whole to-do list, in the order to do it — and with the instructions, which the page's
    /// table carries and the thing you take off to the machine room should not have to.
    /// </summary>
    private async Task ExportNeedsSnmpCsv()
    {
        // Nothing to export without a result or with an empty candidate list; the button only
        // renders when the list is non-empty.
        if (_result is null || _result.NeedsSnmp.Count == 0)
        {
            return;
        }

        // Nine columns, with the priority number first, so the file states the same order the page
        // shows.
        var sb = new StringBuilder("Priority,Likely,Ip,Hostname,Mac,Vendor,PingMs,EnableSnmp,EnableLldp\n");
        foreach (var (candidate, hint) in NeedsSnmpRanked())
        {
            // Rows follow NeedsSnmpRanked, so they come one per host rather than grouped; nullable
            // candidate fields and the LLDP hint become empty strings.
            sb.Append(hint.Priority).Append(',')
              .Append(Csv(hint.Label)).Append(',')
              .Append(candidate.Ip).Append(',')
              .Append(Csv(candidate.Hostname ?? "")).Append(',')
              .Append(Csv(candidate.Mac ?? "")).Append(',')
              .Append(Csv(candidate.Vendor ?? "")).Append(',')
              .Append(candidate.RoundTripMs).Append(',')
              .Append(Csv(hint.SnmpHint)).Append(',')
              .Append(Csv(hint.LldpHint ?? "")).Append('\n');
        }

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // Same download path as the device export, under a separate fixed filename.
        await JS.InvokeVoidAsync("sysadmintools.download", bytes, "needs-snmp.csv", "text/csv");
    }

    /// <summary>
    /// What a device's SNMP data amounted to, as a badge. Devices that contributed nothing are
    /// the expected majority — every plain host asks and gets silence — and are rendered muted
    /// so the handful that mattered stand out. The words come from SnmpDevice, which owns the
    /// logic; this maps them to styles.
    /// </summary>
    private static string ContributionBadge(SnmpContribution c) => c switch
    {
        SnmpContribution.LinksAndPorts => "badge-ok",
        SnmpContribution.Links => "badge-ok",
        SnmpContribution.Ports => "badge-info",
        _ => "badge-muted",
    };

    // -- formatting helpers --------------------------------------------------------

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote or a newline, doubling any
    /// inner quotes; for example, `a "b", c` becomes `"a ""b"", c"`. Callers coalesce nullable
    /// values with ?? "" before calling, because s.Contains needs an instance.
    /// </summary>
    private static string Csv(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}

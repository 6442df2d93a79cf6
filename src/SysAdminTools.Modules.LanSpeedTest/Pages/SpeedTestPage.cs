/*
 * Renders a two-tab LAN speed test. The first tab lists peers read from the injected discovery
 * service and runs a timed TCP test against one chosen peer. The second tab writes to, and
 * optionally reads back from, a share path. A timer re-reads the peer list every two seconds. Each
 * test runs its client on the thread pool with its own cancellation source, whose presence marks
 * that test as running. Progress samples reach a per-test list through LiveProgress and are drawn
 * live, and the final result or error message stays in fields for later renders. Dispose stops the
 * timer and cancels any running test.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SysAdminTools.Modules.LanSpeedTest.Services;

namespace SysAdminTools.Modules.LanSpeedTest.Pages;

/// <summary>The LAN speed test: the peers discovery has heard, a TCP test against one of them, and a
/// write/read test through an SMB share.</summary>
[Route("/tools/lan-speed-test")]
public class SpeedTestPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Selects which panel BuildRenderTree draws; the fields of both panels keep their values when
    /// the user switches tabs.
    /// </summary>
    private enum Tab { Tcp, Smb }

    [Inject] private PeerDiscoveryService Discovery { get; set; } = default!;
    [Inject] private SpeedTestOptions Options { get; set; } = default!;
    [Inject] private SpeedTestClient Client { get; set; } = default!;
    [Inject] private SmbSpeedTestClient SmbClient { get; set; } = default!;

    private Tab _tab = Tab.Tcp;
    /// <summary>
    /// Replaced whole on init and on every timer tick; rendering and RunTcp both read whichever
    /// list was assigned last.
    /// </summary>
    private IReadOnlyList<Peer> _peers = Array.Empty<Peer>();
    private Timer? _peerTimer;

    /// <summary>
    /// Null means no peer is chosen, which keeps the TCP Run button disabled.
    /// </summary>
    private Guid? _peerId;
    private SpeedTestProtocol.Direction _direction = SpeedTestProtocol.Direction.Download;
    /// <summary>
    /// Whole seconds; RunTcp multiplies by 1000, so the default 10 becomes 10000 ms.
    /// </summary>
    private int _durationSeconds = 10;
    /// <summary>
    /// Non-null exactly while a TCP test runs: RunTcp sets it before awaiting and clears it in its
    /// finally block. Rendering treats it as the running flag, and Cancel and Dispose cancel
    /// through it.
    /// </summary>
    private CancellationTokenSource? _tcpCts;
    /// <summary>
    /// Filled by the progress callback during a run and cleared when the next run starts; it is
    /// drawn only while running, because the result card draws the result's own samples.
    /// </summary>
    private readonly List<ThroughputSample> _tcpSamples = new();
    private SpeedTestResult? _tcpResult;
    private string? _tcpError;

    private string _sharePath = "";
    private string _username = "";
    private string _password = "";
    /// <summary>
    /// Megabytes; RunSmb turns this into bytes with long arithmetic.
    /// </summary>
    private int _sizeMegabytes = 256;
    private bool _testDownload = true;
    /// <summary>
    /// Plays the same running-flag role for the SMB test that _tcpCts plays for TCP.
    /// </summary>
    private CancellationTokenSource? _smbCts;
    private readonly List<ThroughputSample> _smbSamples = new();
    private SmbTestResult? _smbResult;
    private string? _smbError;

    // ---------------------------------------------------------------- Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "LAN speed test")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "dashboard");
        builder.AddMarkupContent(5, "<h1>LAN speed test</h1>");

        builder.OpenElement(6, "nav");
        builder.AddAttribute(7, "class", "tabs tool-tabs");
        // A C# foreach variable is fresh on each iteration, so each button's lambda captures its
        // own tab.
        foreach (var (tab, label) in new[] { (Tab.Tcp, "Peers & TCP test"), (Tab.Smb, "SMB share test") })
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "tab " + (_tab == tab ? "is-active" : ""));
            // The lambda only assigns; the event callback re-renders afterwards, and that render
            // draws the other panel.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
            builder.AddContent(11, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_tab == Tab.Tcp) RenderTcp(builder);
        else RenderSmb(builder);

        builder.CloseElement();
    }

    private void RenderTcp(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "subtle");
        builder.AddContent(22, $"Other SysAdminTools instances announcing on udp/{Options.DiscoveryPort}; this one serves tests on tcp/{Options.TcpPort}.");
        builder.CloseElement();

        builder.OpenElement(23, "table");
        builder.AddAttribute(24, "class", "topn-table");
        builder.AddMarkupContent(25, "<thead><tr><th>Instance</th><th>Address</th><th>Last seen</th></tr></thead>");
        builder.OpenElement(26, "tbody");
        foreach (var peer in _peers)
        {
            builder.OpenElement(27, "tr");
            // Keying rows by peer Id lets the diff match rows to peers when the list reorders or
            // drops entries, rather than matching them by position.
            builder.SetKey(peer.Id);
            builder.OpenElement(28, "td");
            builder.AddContent(29, peer.InstanceName);
            builder.CloseElement();
            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "num");
            builder.AddContent(32, peer.EndpointString);
            builder.CloseElement();
            builder.OpenElement(33, "td");
            // Whole seconds since the peer was last heard, truncated by the cast, so 2.9 s shows
            // as "2 s ago". Math.Max shows 0 if LastSeenUtc is later than this clock.
            builder.AddContent(34, $"{Math.Max(0, (int)(DateTime.UtcNow - peer.LastSeenUtc).TotalSeconds)} s ago");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_peers.Count == 0)
            builder.AddMarkupContent(35, "<tr><td colspan=\"3\" class=\"empty\">No other instance heard yet.</td></tr>");
        builder.CloseElement();
        builder.CloseElement();

        // Derived from the cancellation source, so it stays true from the start of RunTcp until
        // its finally block runs.
        var running = _tcpCts is not null;
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "filter-bar");
        builder.AddAttribute(42, "style", "align-items: center; gap: var(--space-4); margin-top: var(--space-4);");

        builder.OpenElement(43, "label");
        builder.AddAttribute(44, "class", "form-inline");
        builder.AddMarkupContent(45, "<span>Peer</span> ");
        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "class", "form-input");
        // A null Id maps to "", which matches the placeholder option so "choose" stays selected.
        builder.AddAttribute(48, "value", _peerId?.ToString() ?? "");
        // The placeholder's empty value fails TryParse and sets the Id back to null, which
        // disables Run again.
        builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => _peerId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null));
        builder.AddMarkupContent(50, "<option value=\"\">— choose —</option>");
        foreach (var peer in _peers)
        {
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", peer.Id.ToString());
            builder.AddContent(53, $"{peer.InstanceName} ({peer.EndpointString})");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "form-inline");
        builder.AddMarkupContent(56, "<span>Direction</span> ");
        builder.OpenElement(57, "select");
        builder.AddAttribute(58, "class", "form-input");
        builder.AddAttribute(59, "value", _direction.ToString());
        // The option values are the enum member names, so Enum.Parse gets an exact name; a null
        // value falls back to Download.
        builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => _direction = Enum.Parse<SpeedTestProtocol.Direction>(e.Value?.ToString() ?? nameof(SpeedTestProtocol.Direction.Download))));
        builder.AddMarkupContent(61, "<option value=\"Download\">Download (peer → here)</option><option value=\"Upload\">Upload (here → peer)</option>");
        builder.CloseElement();
        builder.CloseElement();

        // The upper limit is the protocol's maximum duration in whole seconds.
        NumberInput(builder, "Duration (s)", 1, (int)SpeedTestProtocol.MaxDuration.TotalSeconds, _durationSeconds, v => _durationSeconds = v);
        // Run is also disabled while no peer is chosen; the cancel lambda uses ?. because the
        // source may already be cleared when the click is handled.
        RunButtons(builder, running, _peerId is null, RunTcp, () => _tcpCts?.Cancel());
        builder.CloseElement();

        ErrorLine(builder, _tcpError);
        // Live samples show only during a run; afterwards the result card shows the result's own
        // sample strip.
        if (running)
            LiveLine(builder, _tcpSamples);
        if (_tcpResult is not null)
            ResultCard(builder, "TCP " + _tcpResult.Direction.ToString().ToLowerInvariant(), _tcpResult);
    }

    private void RenderSmb(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(100, "<p class=\"subtle\">Writes a temporary file to an existing share and optionally reads it back — no firewall change on the far side.</p>");

        var running = _smbCts is not null;
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "filter-bar");
        builder.AddAttribute(103, "style", "align-items: center; gap: var(--space-4);");
        TextInput(builder, "Share path", "text", @"\\host\share", _sharePath, v => _sharePath = v);
        TextInput(builder, "Username", "text", @"optional, DOMAIN\user", _username, v => _username = v);
        TextInput(builder, "Password", "password", "", _password, v => _password = v);
        // Allowed range is 0 to 102400 MB.
        NumberInput(builder, "Size (MB)", 0, 102400, _sizeMegabytes, v => _sizeMegabytes = v);

        builder.OpenElement(104, "label");
        builder.AddAttribute(105, "class", "form-inline");
        builder.OpenElement(106, "input");
        builder.AddAttribute(107, "type", "checkbox");
        builder.AddAttribute(108, "checked", _testDownload);
        // Binds the bool. SetUpdatesAttributeName("checked") tells the renderer that this event
        // changes "checked", so the diff keeps the box in sync with the field.
        builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, v => _testDownload = v, _testDownload));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(110, " <span>Test download</span>");
        builder.CloseElement();

        // The SMB Run button is disabled only while a test runs; any exception from the client
        // appears as the error line.
        RunButtons(builder, running, false, RunSmb, () => _smbCts?.Cancel());
        builder.CloseElement();

        ErrorLine(builder, _smbError);
        if (running)
            LiveLine(builder, _smbSamples);
        if (_smbResult is not null)
        {
            ResultCard(builder, "SMB upload", _smbResult.Upload);
            // The second card appears only when the result carries a download measurement.
            if (_smbResult.Download is not null)
                ResultCard(builder, "SMB download", _smbResult.Download);
        }
    }

    /// <summary>
    /// Shared by both panels. Run is disabled while running or when the caller's condition is true,
    /// and Cancel exists only while running.
    /// </summary>
    private void RunButtons(RenderTreeBuilder builder, bool running, bool disabled, Func<Task> run, Action cancel)
    {
        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "class", "btn-primary");
        builder.AddAttribute(122, "disabled", running || disabled);
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, run));
        builder.AddContent(124, running ? "Running…" : "Run test");
        builder.CloseElement();
        if (running)
        {
            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "class", "btn-secondary");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
            builder.AddContent(128, "Cancel");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders nothing for null; both run methods clear their error before starting.
    /// </summary>
    private static void ErrorLine(RenderTreeBuilder builder, string? error)
    {
        if (error is null) return;
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "form-error");
        builder.AddContent(132, error);
        builder.CloseElement();
    }

    /// <summary>
    /// samples[^1] is the newest sample, so ElapsedMs 2500 shows as "2.50 s"; an empty list means
    /// the first sample hasn't arrived yet.
    /// </summary>
    private static void LiveLine(RenderTreeBuilder builder, List<ThroughputSample> samples)
    {
        builder.OpenElement(135, "p");
        builder.AddAttribute(136, "class", "subtle");
        builder.AddContent(137, samples.Count == 0
            ? "Starting…"
            : $"Now {samples[^1].Mbps:N1} Mbps at {samples[^1].ElapsedMs / 1000.0:N2} s");
        builder.CloseElement();
        Samples(builder, samples);
    }

    /// <summary>
    /// One card with average, peak, total size and duration, followed by the bar strip; it is used
    /// for TCP and for both SMB halves.
    /// </summary>
    private static void ResultCard(RenderTreeBuilder builder, string title, SpeedTestResult result)
    {
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "card");
        builder.AddAttribute(142, "style", "margin-top: var(--space-4);");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "card-title");
        builder.AddContent(145, title);
        builder.CloseElement();
        builder.OpenElement(146, "p");
        builder.AddContent(147, $"Average {result.AvgMbps:N1} Mbps · peak {result.PeakMbps:N1} Mbps · {FormatBytes(result.TotalBytes)} in {result.DurationMs / 1000.0:N2} s");
        builder.CloseElement();
        Samples(builder, result.Samples);
        builder.CloseElement();
    }

    /// <summary>The samples as a bar strip, each bar's height relative to the fastest one.</summary>
    private static void Samples(RenderTreeBuilder builder, IReadOnlyList<ThroughputSample> samples)
    {
        // Max throws on an empty sequence, hence the count check first.
        var peak = samples.Count == 0 ? 0 : samples.Max(s => s.Mbps);
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "speed-samples");
        builder.AddAttribute(152, "style", "display: flex; align-items: flex-end; gap: 1px; height: 60px;");
        foreach (var sample in samples)
        {
            // The peak guard avoids dividing by zero. For example, 470 Mbps against a peak of 940
            // gives 50.
            var percent = peak <= 0 ? 0 : sample.Mbps / peak * 100;
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "title", $"{sample.ElapsedMs / 1000.0:N2} s: {sample.Mbps:N1} Mbps");
            // Invariant formatting keeps a '.' decimal separator in the CSS whatever the culture;
            // "0.#" turns 33.333 into "33.3%".
            builder.AddAttribute(155, "style", FormattableString.Invariant($"width: 4px; height: {percent:0.#}%; background: var(--accent);"));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void TextInput(RenderTreeBuilder builder, string label, string type, string placeholder, string value, Action<string> set)
    {
        builder.OpenElement(160, "label");
        builder.AddAttribute(161, "class", "form-inline");
        builder.OpenElement(162, "span");
        builder.AddContent(163, label);
        builder.CloseElement();
        builder.AddMarkupContent(164, " ");
        builder.OpenElement(165, "input");
        builder.AddAttribute(166, "type", type);
        builder.AddAttribute(167, "class", "form-input");
        builder.AddAttribute(168, "placeholder", placeholder);
        builder.AddAttribute(169, "value", value);
        // Null from the binder becomes "", so the text fields never hold null.
        builder.AddAttribute(170, "onchange", EventCallback.Factory.CreateBinder<string?>(this, v => set(v ?? ""), value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void NumberInput(RenderTreeBuilder builder, string label, int min, int max, int value, Action<int> set)
    {
        builder.OpenElement(180, "label");
        builder.AddAttribute(181, "class", "form-inline");
        builder.OpenElement(182, "span");
        builder.AddContent(183, label);
        builder.CloseElement();
        builder.AddMarkupContent(184, " ");
        builder.OpenElement(185, "input");
        builder.AddAttribute(186, "type", "number");
        builder.AddAttribute(187, "min", min);
        builder.AddAttribute(188, "max", max);
        builder.AddAttribute(189, "class", "form-input");
        builder.AddAttribute(190, "style", "width: 90px;");
        // The value is formatted and parsed with the invariant culture so the number input sees
        // plain digits regardless of the server culture.
        builder.AddAttribute(191, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(192, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// 1L &lt;&lt; 30 is 1,073,741,824. For example, 1,610,612,736 bytes gives "1.50 GiB" and
    /// 524,288,000 bytes gives "500.0 MiB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):N2} GiB" : $"{bytes / (double)(1L << 20):N1} MiB";

    // ---------------------------------------------------------------- Peers and tests

    protected override void OnInitialized()
    {
        // Read once up front so the table is filled on the first render instead of after the first
        // two-second tick.
        _peers = Discovery.KnownPeers();
        // Discovery only keeps a dictionary; the list is re-read every two seconds so new peers
        // appear, stale ones drop out and "last seen" moves on.
        _peerTimer = new Timer(_ => InvokeAsync(() =>
        {
            // Runs inside InvokeAsync because the timer fires on a thread-pool thread; both the
            // field write and StateHasChanged then run on the component's dispatcher.
            _peers = Discovery.KnownPeers();
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private async Task RunTcp()
    {
        // Looks up the chosen Id in the current list, because a timer tick may have dropped that
        // peer since it was selected; FirstOrDefault then yields null.
        var peer = _peers.FirstOrDefault(p => p.Id == _peerId);
        if (peer is null)
        {
            _tcpError = "That peer is no longer listed; choose another.";
            return;
        }
        // Earlier results and errors are cleared so they don't show beside the new run.
        _tcpError = null;
        _tcpResult = null;
        _tcpSamples.Clear();
        // Setting the source makes the test count as running, so the render at the first await
        // shows "Running…" and Cancel.
        _tcpCts = new CancellationTokenSource();
        var progress = LiveProgress(_tcpSamples);
        try
        {
            // Copying the fields into locals means the background run uses the values from the
            // click even if the inputs change meanwhile; 10 s becomes 10000 ms.
            var (direction, durationMs, token) = (_direction, _durationSeconds * 1000, _tcpCts.Token);
            // Task.Run keeps the client's synchronous work off the dispatcher, and the await
            // resumes on the component's context.
            _tcpResult = await Task.Run(() => Client.RunAsync(peer.EndPoint, direction, durationMs, progress, token));
        }
        catch (OperationCanceledException)
        {
            // Reached when the client throws OperationCanceledException, for example after Cancel
            // or Dispose fired the token.
            _tcpError = "Test cancelled.";
        }
        catch (Exception ex)
        {
            _tcpError = $"Test against {peer.EndpointString} failed: {ex.Message}";
        }
        finally
        {
            // Clearing the source ends the running state, and the event callback's final render
            // then shows the result or the error.
            _tcpCts.Dispose();
            _tcpCts = null;
        }
    }

    private async Task RunSmb()
    {
        _smbError = null;
        _smbResult = null;
        _smbSamples.Clear();
        _smbCts = new CancellationTokenSource();
        var progress = LiveProgress(_smbSamples);
        try
        {
            // A blank username and an empty password both become null; the password is not
            // trimmed. The size uses long math: 256 MB is 268,435,456 bytes, and 102400 MB is
            // 107,374,182,400 bytes, beyond int.
            var options = new SmbTestOptions(_sharePath.Trim(),
                string.IsNullOrWhiteSpace(_username) ? null : _username.Trim(),
                string.IsNullOrEmpty(_password) ? null : _password,
                _sizeMegabytes * 1024L * 1024L,
                _testDownload);
            var token = _smbCts.Token;
            _smbResult = await Task.Run(() => SmbClient.RunAsync(options, progress, token));
        }
        catch (OperationCanceledException)
        {
            _smbError = "Test cancelled.";
        }
        catch (Exception ex)
        {
            // Only the bare exception message is shown, whereas the TCP error also names the peer.
            _smbError = ex.Message;
        }
        finally
        {
            _smbCts.Dispose();
            _smbCts = null;
        }
    }

    /// <summary>Adds each sample to the given list on the page's own thread and redraws.</summary>
    private IProgress<ThroughputSample> LiveProgress(List<ThroughputSample> samples) =>
        new Progress<ThroughputSample>(sample => _ = InvokeAsync(() =>
        {
            // Progress<T> posts to the context captured when it was created; InvokeAsync also
            // moves the append and the redraw onto the dispatcher, so they don't overlap a render.
            // The returned task is discarded.
            samples.Add(sample);
            StateHasChanged();
        }));

    public void Dispose()
    {
        // Stops further ticks from calling StateHasChanged and cancels running tests; the
        // cancellation sources themselves are disposed by the run methods' finally blocks.
        _peerTimer?.Dispose();
        _tcpCts?.Cancel();
        _smbCts?.Cancel();
    }
}

/*
 * Exercises the running host end to end. HTTP requests to one in-process host check the home page,
 * the static script, the database file, the dashboard, the sidebar and the top bar. bUnit renders
 * the top bar and the command palette on their own, with their JS interop mocked. The SharedHost
 * fixture is created once for the class and disposed after its last test, so every test here
 * shares one data folder and one service provider.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Machine;
using SysAdminTools.Host.Components.Layout;
using SysAdminTools.Host.Startup;
using SysAdminTools.Tests;

namespace SysAdminTools.Host.Tests;

/// <summary>The host's own jobs, with the host started in-process as Program joins it.</summary>
public sealed class HostStartTests : IClassFixture<HostStartTests.SharedHost>
{
    private readonly HostFactory _factory;

    /// <summary>
    /// xUnit hands the same SharedHost to every test instance of this class.
    /// </summary>
    public HostStartTests(SharedHost host) => _factory = host.Factory;

    /// <summary>One host for the whole class.</summary>
    public sealed class SharedHost : IDisposable
    {
        public HostFactory Factory { get; } = new();

        public void Dispose() => Factory.Dispose();
    }

    [Fact]
    public async Task Host_starts_serves_its_pages_and_creates_the_database()
    {
        using var client = _factory.CreateClient();

        var page = await client.GetAsync("/");
        var script = await client.GetAsync("/js/sysadmintools.js");

        Assert.True(page.IsSuccessStatusCode);
        Assert.True(script.IsSuccessStatusCode);
        // The file has to exist after the first requests, at the path HostFactory set through
        // Database:Path.
        Assert.True(File.Exists(_factory.DatabasePath));
    }

    [Fact]
    public async Task Dashboard_shows_machine_os_hardware_memory_and_drives()
    {
        var html = await _factory.CreateClient().GetStringAsync("/");

        // The dashboard describes the machine running the tests, so the expected name and core
        // count come from the same process.
        Assert.Contains($"<h1>{Environment.MachineName}</h1>", html);
        Assert.Contains("Operating system", html);
        Assert.Contains($"<dt>Logical cores</dt><dd>{Environment.ProcessorCount}</dd>", html);
        Assert.Contains("class=\"usage-bar", html);
        Assert.Contains(" free of ", html);
    }

    [Fact]
    public async Task Sidebar_lists_dashboard_then_the_modules_for_this_machines_mode()
    {
        var html = await _factory.CreateClient().GetStringAsync("/");
        // The sidebar is the markup between the first sidebar-nav and the first sidebar-footer. If
        // either marker is missing, IndexOf returns -1 and building the range throws.
        var sidebar = html[html.IndexOf("sidebar-nav", StringComparison.Ordinal)..html.IndexOf("sidebar-footer", StringComparison.Ordinal)];

        // Dashboard has to appear before the first group title, which puts it above every module
        // group.
        Assert.True(sidebar.IndexOf("Dashboard", StringComparison.Ordinal) < sidebar.IndexOf("sidebar-group-title", StringComparison.Ordinal));
        Assert.Contains("href=\"/tools/folder-size\"", sidebar);
        // This machine is no domain member, so the directory tools are left out.
        Assert.DoesNotContain("/tools/ad-reporter", sidebar);
    }

    [Fact]
    public async Task Top_bar_shows_the_badges_and_a_breadcrumb_that_follows_the_route()
    {
        var html = await _factory.CreateClient().GetStringAsync("/tools/folder-size");

        // The expected classes assume the test process reports client mode, no domain role and
        // standard privileges.
        Assert.Contains("mode-badge mode-client\">Client", html);
        Assert.Contains("role-badge role-unknown", html);
        Assert.Contains("priv-badge priv-standard", html);
        // The breadcrumb text is the requested route itself.
        Assert.Contains("topbar-breadcrumb\">/tools/folder-size", html);
    }

    [Fact]
    public void Top_bar_theme_toggle_takes_the_remembered_theme_and_switches_it()
    {
        using var context = new BunitContext();
        // TopBar needs a MachineEnvironment, and MachineEnvironment.Unknown supplies one without
        // running detection.
        context.Services.AddSingleton(MachineEnvironment.Unknown);
        // Only these two interop calls are set up. The remembered theme reads as dark, and
        // toggling answers light.
        context.JSInterop.Setup<string>("sysadmintools.getTheme").SetResult("dark");
        context.JSInterop.Setup<string>("sysadmintools.toggleTheme").SetResult("light");

        var topBar = context.Render<TopBar>();
        // With a dark theme the button shows the sun icon. After the toggle returns light, it
        // shows the moon.
        Assert.Contains("lucide-sun", topBar.Find(".topbar-icon-btn").InnerHtml);

        topBar.Find(".topbar-icon-btn").Click();
        Assert.Contains("lucide-moon", topBar.Find(".topbar-icon-btn").InnerHtml);
    }

    [Fact]
    public async Task Command_palette_filters_moves_navigates_and_closes()
    {
        using var context = new BunitContext();
        // The palette takes the registry from the shared host, so its entries are the ones the
        // host discovered.
        context.Services.AddSingleton(_factory.Services.GetRequiredService<ModuleRegistry>());
        // Loose mode answers any interop call that was not set up with a default value instead of
        // failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var palette = context.Render<CommandPalette>();

        // Toggle goes through InvokeAsync so it runs on the renderer's dispatcher.
        await palette.InvokeAsync(palette.Instance.Toggle);
        Assert.Contains("is-open", palette.Find(".cmdk-backdrop").ClassName);

        var input = palette.Find(".cmdk-input");
        input.Input("storage");
        var labels = palette.FindAll(".cmdk-item-label").Select(l => l.TextContent).ToList();
        // The filtered list puts the network scan first, the reverse of the order the sidebar
        // group uses.
        Assert.Equal(["Network storage scan", "Storage scan"], labels);

        // ArrowDown moves the highlight to the second item. Enter then opens the local storage
        // scan and closes the palette.
        input.KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        input.KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.EndsWith("/tools/folder-size", context.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.DoesNotContain("is-open", palette.Find(".cmdk-backdrop").ClassName);

        await palette.InvokeAsync(palette.Instance.Toggle);
        // Escape alone closes the reopened palette.
        palette.Find(".cmdk-input").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.DoesNotContain("is-open", palette.Find(".cmdk-backdrop").ClassName);
    }
}

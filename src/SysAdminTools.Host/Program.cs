using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using SysAdminTools.Core.Data;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Host.Components;
using SysAdminTools.Host.Hubs;
using SysAdminTools.Host.Startup;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // Under the service manager the working folder is System32; settings and wwwroot sit next to the program.
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null,
});

builder.Host.UseWindowsService(options => options.ServiceName = "SysAdminTools");
// A build that isn't published serves wwwroot, the framework's and the modules' static files from
// where the build manifest says they are; a published one has none and serves its own wwwroot.
builder.WebHost.UseStaticWebAssets();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(builder.Configuration.GetValue("Port", 5280)));

using var startupLoggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
var registry = ModuleDiscovery.DiscoverAndRegister(
    builder.Services, builder.Configuration, startupLoggerFactory.CreateLogger("SysAdminTools.Host.Startup"));

builder.Services.AddSingleton(MachineEnvironmentDetector.Detect(Environment.GetEnvironmentVariable));

var databasePath = Path.Combine(AppContext.BaseDirectory, builder.Configuration["Database:Path"] ?? "sysadmintools.db");
builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));

builder.Services.AddSignalR();
builder.Services.AddSingleton<IScanProgressBroadcaster, SignalRScanProgressBroadcaster>();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.MapStaticAssets();
app.UseAntiforgery();
app.MapHub<ScanHub>(ScanHub.Route);
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(registry.AdditionalAssemblies.ToArray());

app.Run();

/// <summary>The host's entry point, public so tests can start it in-process.</summary>
public partial class Program;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace SysAdminTools.Tests;

/// <summary>Starts the host in-process, as Program joins it, with its database in a folder of
/// its own and any extra settings the test gives.</summary>
public sealed class HostFactory : WebApplicationFactory<Program>
{
    private readonly IReadOnlyDictionary<string, string?> _settings;

    public HostFactory(IReadOnlyDictionary<string, string?>? settings = null)
    {
        _settings = settings ?? new Dictionary<string, string?>();
        DataDirectory = Directory.CreateTempSubdirectory("sat-test-").FullName;
    }

    /// <summary>A temporary folder for this host's database and whatever else a test keeps.</summary>
    public string DataDirectory { get; }

    public string DatabasePath => Path.Combine(DataDirectory, "sysadmintools.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Database:Path", DatabasePath);
        // Discovery stays on this machine: the loopback broadcast, never the LAN's.
        builder.UseSetting("SpeedTest:AnnounceAddress", "127.255.255.255");
        foreach (var (key, value) in _settings)
        {
            builder.UseSetting(key, value);
        }
    }
}

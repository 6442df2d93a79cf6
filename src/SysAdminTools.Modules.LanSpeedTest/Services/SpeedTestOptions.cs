namespace SysAdminTools.Modules.LanSpeedTest.Services;

/// <summary>The speed test's settings, bound from the module's <c>SpeedTest</c> configuration section;
/// a setting left out keeps the default written here.</summary>
public sealed class SpeedTestOptions
{
    /// <summary>The configuration section these settings are read from.</summary>
    public const string SectionName = "SpeedTest";

    public int TcpPort { get; init; } = 52181;
    public int DiscoveryPort { get; init; } = 52182;
    public TimeSpan AnnounceInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PeerTtl { get; init; } = TimeSpan.FromSeconds(30);
    public string InstanceName { get; init; } = Environment.MachineName;
    /// <summary>Where discovery hellos are sent: the LAN broadcast unless configured otherwise
    /// (127.255.255.255 keeps them on this machine).</summary>
    public string AnnounceAddress { get; init; } = "255.255.255.255";
}

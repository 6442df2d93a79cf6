namespace SysAdminTools.Modules.LanSpeedTest.Services;

public sealed class SpeedTestOptions
{
    public int TcpPort { get; init; } = 52181;
    public int DiscoveryPort { get; init; } = 52182;
    public TimeSpan AnnounceInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PeerTtl { get; init; } = TimeSpan.FromSeconds(30);
    public string InstanceName { get; init; } = Environment.MachineName;
}

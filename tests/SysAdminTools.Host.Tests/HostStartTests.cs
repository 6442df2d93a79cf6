using SysAdminTools.Tests;

namespace SysAdminTools.Host.Tests;

public sealed class HostStartTests
{
    [Fact]
    public async Task Host_serves_the_dashboard_and_creates_the_database()
    {
        using var factory = new HostFactory();
        using var client = factory.CreateClient();

        var html = await client.GetStringAsync("/");

        Assert.Contains(Environment.MachineName, html);
        Assert.True(File.Exists(factory.DatabasePath));
    }
}

/*
 * An immutable snapshot of one discovered instance, exposing its source address and advertised TCP
 * port as text or as an endpoint.
 */
using System.Net;

namespace SysAdminTools.Modules.LanSpeedTest.Services;

public sealed record Peer(
    Guid Id,
    string InstanceName,
    IPAddress Address,
    int TcpPort,
    DateTime LastSeenUtc)
{
    public string EndpointString => $"{Address}:{TcpPort}";
    public IPEndPoint EndPoint => new(Address, TcpPort);
}

/*
 * Lets SignalR clients follow one scan by joining a group named "scan:" plus its id, and sends
 * each ScanProgress to that group as a "progress" message. Joins and broadcasts both build the
 * name through GroupName, so they match.
 */
using Microsoft.AspNetCore.SignalR;
using SysAdminTools.Core.Scanning;

namespace SysAdminTools.Host.Hubs;

public sealed class ScanHub : Hub
{
    public const string Route = "/hubs/scan";

    public Task JoinScan(string scanId)  => Groups.AddToGroupAsync(Context.ConnectionId, GroupName(scanId));
    public Task LeaveScan(string scanId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, GroupName(scanId));

    public static string GroupName(string scanId) => $"scan:{scanId}";
}

internal sealed class SignalRScanProgressBroadcaster : IScanProgressBroadcaster
{
    private readonly IHubContext<ScanHub> _hub;

    public SignalRScanProgressBroadcaster(IHubContext<ScanHub> hub) => _hub = hub;

    public Task BroadcastAsync(ScanProgress progress, CancellationToken ct = default)
    {
        // ScanId is turned into a string with ToString, so a client must join using that same text
        // form.
        return _hub.Clients
            .Group(ScanHub.GroupName(progress.ScanId.ToString()))
            .SendAsync("progress", progress, ct);
    }
}

using System.Runtime.Versioning;
using SysAdminTools.Platform.Windows.Native;

namespace SysAdminTools.Platform.Windows.Network;

/// <summary>
/// Holds a <c>WNetAddConnection2</c> session for an authenticated SMB share and releases it
/// via <c>WNetCancelConnection2</c> on dispose.
/// </summary>
/// <remarks>
/// Explicit <c>dwFlags=0</c> means the connection is <b>not</b> persisted in the Windows
/// profile — teardown is deterministic on dispose. Use this for scans against untrusted or
/// transient shares.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class ShareConnection : IDisposable
{
    private readonly string _shareRoot;
    private bool _disposed;

    private ShareConnection(string shareRoot) => _shareRoot = shareRoot;

    /// <summary>
    /// Authenticates <paramref name="shareRoot"/> with the given credentials and holds the
    /// session until dispose. Throws <see cref="ShareConnectionException"/> on failure,
    /// classified by Win32 error code. Bad credentials are reported here, not later on
    /// the first enumerate call.
    /// </summary>
    public static ShareConnection Open(string shareRoot, string username, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shareRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentNullException.ThrowIfNull(password);

        var nr = new WNetNativeMethods.NETRESOURCEW
        {
            dwType = WNetNativeMethods.RESOURCETYPE_DISK,
            lpRemoteName = shareRoot,
            lpLocalName = null,
            lpProvider = null
        };

        int rc = WNetNativeMethods.WNetAddConnection2W(
            ref nr, password, username, WNetNativeMethods.CONNECT_NONE);
        if (rc != 0)
            throw ShareConnectionException.FromCode(rc, shareRoot);

        return new ShareConnection(shareRoot);
    }

    /// <summary>
    /// Open + immediately dispose, as a one-shot "can this credential reach this share?"
    /// probe. Returns normally on success; throws <see cref="ShareConnectionException"/>
    /// on failure so the caller can display the reason.
    /// </summary>
    public static void Probe(string shareRoot, string username, string password)
    {
        using var _ = Open(shareRoot, username, password);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            WNetNativeMethods.WNetCancelConnection2W(
                _shareRoot, WNetNativeMethods.CONNECT_NONE, fForce: true);
        }
        catch
        {
            // Teardown is best-effort — if the handle is already gone we still want
            // Dispose() to run to completion in the caller's using block.
        }
    }
}

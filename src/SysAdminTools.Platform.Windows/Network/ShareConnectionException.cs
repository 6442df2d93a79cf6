/*
 * Turns a nonzero return code from WNetAddConnection2W, as passed in by ShareConnection.Open, into
 * an exception that keeps the raw Win32 code and adds a category and a readable message naming the
 * share. Callers branch on Kind instead of on raw codes.
 */
using System.ComponentModel;

namespace SysAdminTools.Platform.Windows.Network;

/// <summary>Category of <c>WNetAddConnection2</c> failure, for caller-side branching.</summary>
public enum ShareConnectionErrorKind
{
    /// <summary>
    /// Reached from two codes, 1326 and 86, which differ only in message wording.
    /// </summary>
    BadCredentials,
    PathNotFound,
    AccessDenied,
    CredentialConflict,
    NetworkUnavailable,
    /// <summary>
    /// Fallback for every code FromCode does not list; its message carries the numeric code.
    /// </summary>
    Unknown,
}

/// <summary>
/// Thrown on <c>WNetAddConnection2</c> failure. Preserves the original Win32 error code
/// and classifies the common SMB-auth failures so callers can branch without
/// duplicating Win32 error-code knowledge.
/// </summary>
public sealed class ShareConnectionException : Win32Exception
{
    public ShareConnectionErrorKind Kind { get; }
    public string ShareRoot { get; }

    /// <summary>
    /// The code goes to the Win32Exception base, so NativeErrorCode still reports it alongside
    /// Kind.
    /// </summary>
    private ShareConnectionException(int code, ShareConnectionErrorKind kind, string shareRoot, string message)
        : base(code, message)
    {
        Kind = kind;
        ShareRoot = shareRoot;
    }

    /// <summary>
    /// With the constructor private, this factory is the only way instances are made. For example,
    /// 1203 yields PathNotFound, the same kind as 53, but its message also mentions a missing
    /// network connection.
    /// </summary>
    internal static ShareConnectionException FromCode(int code, string shareRoot) => code switch
    {
        1326 => new ShareConnectionException(code, ShareConnectionErrorKind.BadCredentials, shareRoot,
                    $"Bad username or password for {shareRoot}."),
        86 => new ShareConnectionException(code, ShareConnectionErrorKind.BadCredentials, shareRoot,
                    $"Bad password for {shareRoot}."),
        53 => new ShareConnectionException(code, ShareConnectionErrorKind.PathNotFound, shareRoot,
                    $"Network path '{shareRoot}' not found."),
        1203 => new ShareConnectionException(code, ShareConnectionErrorKind.PathNotFound, shareRoot,
                    $"Network path '{shareRoot}' not found, or no network connection."),
        5 => new ShareConnectionException(code, ShareConnectionErrorKind.AccessDenied, shareRoot,
                    $"Access denied to {shareRoot}."),
        1219 => new ShareConnectionException(code, ShareConnectionErrorKind.CredentialConflict, shareRoot,
                    $"A different credential is already cached for {shareRoot}. Disconnect the existing session ('net use \\\\server /delete') and retry."),
        1222 => new ShareConnectionException(code, ShareConnectionErrorKind.NetworkUnavailable, shareRoot,
                    "Network is unavailable."),
        _ => new ShareConnectionException(code, ShareConnectionErrorKind.Unknown, shareRoot,
                    $"WNetAddConnection2 failed with Win32 error {code}."),
    };
}

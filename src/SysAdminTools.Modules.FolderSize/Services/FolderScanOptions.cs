namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// Knobs the user can flip before kicking off a scan.
/// </summary>
public sealed record FolderScanOptions(
    string RootPath,
    int MaxDegreeOfParallelism = 8,
    bool FollowReparsePoints = false,
    bool IncludeHidden = true,
    bool IncludeSystem = true,
    // When true, any directory matching one of the known cloud-sync product
    // names (OneDrive, Dropbox, Google Drive, etc.) is skipped along with
    // anything flagged as a cloud placeholder. Off by default.
    bool SkipCloudSyncRoots = false,
    // Absolute paths the user explicitly opted out of. Each entry is a
    // case-insensitive prefix check against directory FullPath; descendants
    // are skipped. Empty / null list = no app-side exclusions.
    IReadOnlyList<string>? ExcludedPaths = null,
    // When true, the scan opens a connection to the share referenced by the
    // root before walking it, using a credential pulled from the
    // <see cref="CredentialStore"/>, so the service account doesn't need
    // direct grants on it. Defaults false: scanning as the service account
    // stays the simplest path.
    bool UseStoredCredentials = false);

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>The fix a <see cref="ScanFinding"/> gets when its Remediate button is pressed.</summary>
public enum RemediationKind
{
    /// <summary>Delete the stored Windows credential.</summary>
    DeleteStoredCredential,

    /// <summary>Remove the mapped drive and its saved mapping.</summary>
    RemoveDriveMapping,

    /// <summary>Disable the scheduled task that signs in as the user.</summary>
    DisableScheduledTask,

    /// <summary>A service signing in as the user: no safe automatic fix, its password is set by hand.</summary>
    UpdateServicePassword,
}

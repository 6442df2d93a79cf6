namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>Lockout and password settings from the domain's default password policy.</summary>
public sealed record LockoutPolicy(
    int LockoutThreshold,
    string LockoutDuration,
    string ObservationWindow,
    int MinPasswordLength,
    int PasswordHistoryCount,
    string MaxPasswordAge,
    string MinPasswordAge,
    bool ComplexityEnabled,
    bool ReversibleEncryption);

/// <summary>A single Advanced Audit Policy subcategory and its state.</summary>
public sealed record AuditSubcategory(string Name, string State, string Logs);

/// <summary>How many events with a given ID were found.</summary>
public sealed record EventCount(int Id, string Description, int Count, string? Error);

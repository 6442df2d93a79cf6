namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// A parsed failed logon (4625).
/// </summary>
public sealed record FailedLogon(
    DateTime TimeUtc,
    string?  Workstation,
    string?  IpAddress,
    int      LogonType,
    string?  LogonTypeName,
    string?  SubStatus,
    string?  FailureReason,
    string?  ReportingDc);

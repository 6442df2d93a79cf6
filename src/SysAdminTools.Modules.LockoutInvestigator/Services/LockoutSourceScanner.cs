/*
 * Finds what on this machine still signs in as a given user name and undoes a chosen finding. Scan
 * runs four independent readers (the credential store, the current user's mapped drives, service
 * configuration in the registry, and the task scheduler), and each adds ScanFinding records whose
 * Id, Kind and Target carry what Remediate later needs. IsUser is the one matching rule every
 * reader shares. Remediate takes a finding from an earlier Scan and dispatches on its Kind.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SysAdminTools.Modules.LockoutInvestigator.Services;

/// <summary>
/// Looks on this machine for what may still sign in as a user with an old password — stored
/// Windows credentials, mapped drives, services and scheduled tasks — and fixes a finding on
/// request. It reads the credential store, the registry and the task scheduler, so it works on
/// Windows only; elsewhere the scan says so and finds nothing.
/// </summary>
public sealed class LockoutSourceScanner
{
    private readonly ILogger<LockoutSourceScanner> _log;

    /// <summary>What the scan can't look at from this machine.</summary>
    private static readonly string[] ManualChecks =
    {
        "Phones and tablets with this user's mail, calendar or Wi-Fi set up (ActiveSync and 802.1X keep the old password).",
        "Other computers and servers where the user is signed in, including disconnected RDP sessions.",
        "Programs that keep their own saved password (mail clients, browsers, VPN clients, backup and sync tools).",
        "Printers, scanners and other devices that sign in to shares or mail as this user.",
    };

    private const string Unavailable =
        "The source scan reads the Windows credential store, the registry and the task scheduler, so it runs on Windows only; nothing was scanned here.";

    public LockoutSourceScanner(ILogger<LockoutSourceScanner> log) => _log = log;

    /// <summary>Scans this machine for sources that sign in as <paramref name="user"/>.</summary>
    public ScanResult Scan(string user)
    {
        // Checked before the platform test, so a blank name fails the same way on every OS.
        if (string.IsNullOrWhiteSpace(user))
            throw new InvalidOperationException(LockoutService.EnterUserName);
        user = user.Trim();
        var findings = new List<ScanFinding>();
        var notes = new List<string>();
        // Off Windows the result still carries the manual checklist, so the caller gets the same
        // shape with no findings and one note.
        if (!OperatingSystem.IsWindows())
        {
            notes.Add(Unavailable);
            return new ScanResult(Environment.MachineName, user, findings, ManualChecks, notes);
        }

        // Each reader runs inside Collect, so one that throws (for example, access denied on the
        // scheduler) becomes a note and the later readers still run.
        Collect("Stored credentials", () => ScanCredentials(user, findings), notes);
        Collect("Mapped drives", () => ScanDriveMappings(user, findings), notes);
        Collect("Services", () => ScanServices(user, findings), notes);
        Collect("Scheduled tasks", () => ScanScheduledTasks(user, findings), notes);

        _log.LogInformation("Lockout source scan for {User}: {Count} findings", user, findings.Count);
        return new ScanResult(Environment.MachineName, user, findings, ManualChecks, notes);
    }

    /// <summary>Performs the fix of <paramref name="finding"/>'s kind and says how it went.</summary>
    public RemediationOutcome Remediate(ScanFinding finding)
    {
        if (!OperatingSystem.IsWindows())
            return new RemediationOutcome(false, Unavailable);
        try
        {
            switch (finding.Kind)
            {
                case RemediationKind.DeleteStoredCredential:
                    // The finding's Id is "cred:{type}:{target}", so element 1 is the credential
                    // type CredDeleteW needs. For "cred:2:fileserver:445", it is "2" even though
                    // the target holds a colon.
                    var type = uint.Parse(finding.Id.Split(':')[1]);
                    return CredDeleteW(finding.Target, type, 0)
                        ? new RemediationOutcome(true, $"Deleted the stored credential {finding.Target}.")
                        : new RemediationOutcome(false, $"Could not delete {finding.Target}: Win32 error {Marshal.GetLastPInvokeError()}.");
                case RemediationKind.RemoveDriveMapping:
                    // CONNECT_UPDATE_PROFILE also drops the remembered mapping, so the drive does
                    // not come back at next sign-in. Force=true closes it even with open files.
                    const uint CONNECT_UPDATE_PROFILE = 0x1;
                    // Target is the "Z:" form built by ScanDriveMappings. This API returns its
                    // error code directly instead of through the last-error slot.
                    var rc = WNetCancelConnection2W(finding.Target, CONNECT_UPDATE_PROFILE, true);
                    return rc == 0
                        ? new RemediationOutcome(true, $"Removed the mapping of {finding.Target}.")
                        : new RemediationOutcome(false, $"Could not remove {finding.Target}: Win32 error {rc}.");
                case RemediationKind.DisableScheduledTask:
                    // Connect with no arguments opens the local scheduler as the current user.
                    // Target is the task's full path, which GetTask on the root folder accepts for
                    // nested tasks too.
                    dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
                    service.Connect();
                    service.GetFolder("\\").GetTask(finding.Target).Enabled = false;
                    return new RemediationOutcome(true, $"Disabled the scheduled task {finding.Target}; set its new password and enable it again.");
                // UpdateServicePassword lands here, along with any kind not listed.
                default:
                    return new RemediationOutcome(false,
                        $"No safe automatic fix: set the new password for {finding.Target} on its Log On tab in Services, then restart it.");
            }
        }
        catch (Exception ex)
        {
            // Every failure, COM and parse errors included, comes back as an unsuccessful outcome,
            // so Remediate does not throw to its caller.
            return new RemediationOutcome(false, ex.Message);
        }
    }

    /// <summary>True when <paramref name="candidate"/> (user, DOMAIN\user or user@domain) names <paramref name="user"/>.</summary>
    internal static bool IsUser(string? candidate, string user)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var name = candidate.Trim();
        // Keeps only the part after the last backslash, then the part before the first '@'.
        // "CORP\admin" and "admin@corp" both reduce to "admin" and match "ADMIN"
        // case-insensitively.
        if (name.Contains('\\')) name = name[(name.LastIndexOf('\\') + 1)..];
        if (name.Contains('@')) name = name[..name.IndexOf('@')];
        return string.Equals(name, user, StringComparison.OrdinalIgnoreCase);
    }

    private static void Collect(string what, Action scan, List<string> notes)
    {
        try { scan(); }
        catch (Exception ex) { notes.Add($"{what} could not be checked: {ex.Message}"); }
    }

    private static void ScanCredentials(string user, List<ScanFinding> findings)
    {
        // A null filter with flags 0 enumerates every credential of the current user.
        if (!CredEnumerateW(null, 0, out var count, out var list))
        {
            const int ERROR_NOT_FOUND = 1168;
            var error = Marshal.GetLastPInvokeError();
            // ERROR_NOT_FOUND means the store is empty, which counts as no findings, not a
            // failure.
            if (error == ERROR_NOT_FOUND) return;
            throw new InvalidOperationException($"CredEnumerate failed with Win32 error {error}.");
        }
        try
        {
            for (var i = 0; i < count; i++)
            {
                // list points to an array of count pointers, and each pointer is read by offset
                // before marshalling its CREDENTIALW.
                var credential = Marshal.PtrToStructure<CREDENTIALW>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                // PtrToStringUni copies into a managed string, so values used after CredFree do
                // not point into freed memory.
                var userName = Marshal.PtrToStringUni(credential.UserName);
                if (!IsUser(userName, user)) continue;
                var target = Marshal.PtrToStringUni(credential.TargetName) ?? "";
                findings.Add(new ScanFinding($"cred:{credential.Type}:{target}", "Stored credential", target,
                    "Saved in Credential Manager; Windows signs in with it when it reaches " + target,
                    RemediationKind.DeleteStoredCredential, target, userName));
            }
        }
        finally
        {
            // In finally so the native block is released even if marshalling a record throws.
            CredFree(list);
        }
    }

    private static void ScanDriveMappings(string user, List<ScanFinding> findings)
    {
        // HKCU\Network holds one subkey per persistent drive letter, each with the saved UserName
        // and RemotePath.
        using var network = Registry.CurrentUser.OpenSubKey("Network");
        if (network is null) return;
        foreach (var letter in network.GetSubKeyNames())
        {
            using var drive = network.OpenSubKey(letter);
            var userName = drive?.GetValue("UserName") as string;
            if (!IsUser(userName, user)) continue;
            // drive is non-null here because IsUser already returned true for a value read from
            // it.
            var remote = drive!.GetValue("RemotePath") as string ?? "";
            findings.Add(new ScanFinding($"drive:{letter}", "Mapped drive", $"{letter.ToUpperInvariant()}: → {remote}",
                "Reconnects at sign-in with the saved user name", RemediationKind.RemoveDriveMapping,
                letter.ToUpperInvariant() + ":", userName));
        }
    }

    private static void ScanServices(string user, List<ScanFinding> findings)
    {
        // ObjectName is the account a service starts as. Built-in accounts match only if their
        // bare name equals the user.
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services is null) return;
        foreach (var name in services.GetSubKeyNames())
        {
            using var service = services.OpenSubKey(name);
            var account = service?.GetValue("ObjectName") as string;
            if (!IsUser(account, user)) continue;
            // Falls back to the key name when there is no DisplayName.
            var display = service!.GetValue("DisplayName") as string ?? name;
            findings.Add(new ScanFinding($"service:{name}", "Service", display,
                "Starts as this user with the password stored in its configuration", RemediationKind.UpdateServicePassword,
                name, account));
        }
    }

    /// <summary>
    /// Walks the scheduler folder tree depth-first with an explicit stack, starting at the root.
    /// </summary>
    private static void ScanScheduledTasks(string user, List<ScanFinding> findings)
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        service.Connect();
        var folders = new Stack<dynamic>();
        folders.Push(service.GetFolder("\\"));
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            const int TASK_ENUM_HIDDEN = 1;
            // TASK_ENUM_HIDDEN includes hidden tasks in the enumeration.
            foreach (var task in folder.GetTasks(TASK_ENUM_HIDDEN))
            {
                string? runAs = task.Definition.Principal.UserId;
                if (!IsUser(runAs, user)) continue;
                // The full path goes into Id and Target, so Remediate can find a task in any
                // subfolder.
                string path = task.Path;
                findings.Add(new ScanFinding($"task:{path}", "Scheduled task", (string)task.Name,
                    $"Runs as this user ({(task.Enabled ? "enabled" : "disabled")})", RemediationKind.DisableScheduledTask,
                    path, runAs));
            }
            foreach (var sub in folder.GetFolders(0)) folders.Push(sub);
        }
    }

    // ── Win32: the credential store (advapi32) and the network redirector (mpr) ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIALW
    {
        /// <summary>
        /// Field order and sizes follow the native CREDENTIALW layout that PtrToStructure reads, so
        /// fields cannot be reordered or dropped.
        /// </summary>
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    /// <summary>
    /// SetLastError=true is what lets Marshal.GetLastPInvokeError report the failure code after the
    /// call.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerateW(string? filter, uint flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    /// <summary>
    /// Frees the whole block CredEnumerateW returned, including the strings its records point to.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, uint flags, [MarshalAs(UnmanagedType.Bool)] bool force);
}

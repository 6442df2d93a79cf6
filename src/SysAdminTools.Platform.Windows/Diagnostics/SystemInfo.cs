/*
 * Builds a one-time snapshot of the machine for the dashboard. Collect uses cross-platform .NET
 * APIs for uptime, name, OS build, architecture, runtime, CPU count, memory and drives, and adds
 * registry values only when OperatingSystem.IsWindows is true. Each registry read can come back
 * null, so those fields stay optional, and the product name falls back to the runtime's OS
 * description.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SysAdminTools.Platform.Windows.Diagnostics;

/// <summary>A snapshot of the machine for the dashboard.</summary>
public sealed record SystemInfo(
    string MachineName,
    TimeSpan Uptime,
    DateTime BootTimeUtc,
    string OsProductName,
    string? OsDisplayVersion,
    string OsBuild,
    string OsArchitecture,
    string FrameworkDescription,
    string? Manufacturer,
    string? Model,
    string? CpuName,
    int CpuLogicalCores,
    long UsedMemoryBytes,
    long TotalMemoryBytes,
    IReadOnlyList<DiskInfo> Disks)
{
    /// <summary>Fraction of memory in use; 0 when the total is unknown.</summary>
    public double MemoryUsedFraction =>
        TotalMemoryBytes <= 0 ? 0.0 : (double)UsedMemoryBytes / TotalMemoryBytes;
}

/// <summary>
/// Collects <see cref="SystemInfo"/>: .NET's cross-platform APIs give what they can; the edition,
/// display version, CPU name, manufacturer and model are read from the registry on Windows only.
/// </summary>
public static class SystemInfoProvider
{
    public static SystemInfo Collect()
    {
        // Environment.TickCount64 counts milliseconds since the system started, so it serves as
        // uptime without the 32-bit wrap of TickCount.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Used and total memory are the GC's MemoryLoadBytes and TotalAvailableMemoryBytes, which
        // MemoryUsedFraction divides.
        var memory = GC.GetGCMemoryInfo();
        var windows = OperatingSystem.IsWindows();

        // Boot time is now minus uptime: 3 hours up at 12:00 UTC gives 09:00 UTC. Every registry
        // call sits behind the windows flag, as ReadWindowsValue's platform attribute requires,
        // and a missing ProductName falls through ?? to the OS description.
        return new SystemInfo(
            MachineName: Environment.MachineName,
            Uptime: uptime,
            BootTimeUtc: DateTime.UtcNow - uptime,
            OsProductName: (windows ? ReadWindowsValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") : null)
                           ?? RuntimeInformation.OSDescription,
            OsDisplayVersion: windows ? ReadWindowsValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") : null,
            OsBuild: Environment.OSVersion.Version.ToString(),
            OsArchitecture: RuntimeInformation.OSArchitecture.ToString(),
            FrameworkDescription: RuntimeInformation.FrameworkDescription,
            Manufacturer: windows ? ReadWindowsValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer") : null,
            Model: windows ? ReadWindowsValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName") : null,
            CpuName: windows ? ReadWindowsValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim() : null,
            CpuLogicalCores: Environment.ProcessorCount,
            UsedMemoryBytes: memory.MemoryLoadBytes,
            TotalMemoryBytes: memory.TotalAvailableMemoryBytes,
            Disks: CollectDisks());
    }

    private static IReadOnlyList<DiskInfo> CollectDisks()
    {
        var disks = new List<DiskInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive whose properties throw is skipped without losing the others.
            try
            {
                // A drive is kept only when ready, with a positive size, and fixed, removable or
                // network; CD, RAM and unknown drives are dropped.
                if (!drive.IsReady || drive.TotalSize <= 0
                    || drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network))
                {
                    continue;
                }

                disks.Add(new DiskInfo(drive.Name, drive.VolumeLabel, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return disks;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsValue(string subKey, string name)
    {
        // Opens HKEY_LOCAL_MACHINE read-only; a missing key gives null, as does a value that is
        // absent or not a string, through the as cast.
        using var key = Registry.LocalMachine.OpenSubKey(subKey);
        return key?.GetValue(name) as string;
    }
}

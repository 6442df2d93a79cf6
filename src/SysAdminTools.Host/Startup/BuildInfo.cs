using System.Reflection;

namespace SysAdminTools.Host.Startup;

/// <summary>
/// Version, commit, and build-time metadata read once from the entry assembly's
/// InformationalVersion and Configuration attributes and its file write time.
/// When no "+commit" suffix is stamped, Commit comes out null.
/// </summary>
public static class BuildInfo
{
    /// <summary>The semver release version alone (no <c>+commit</c> suffix), eg "1.6.0".
    /// Falls back through the assembly version, then 0.0.0.</summary>
    public static string Version => Info.Value.Version;

    /// <summary>The short git commit hash (at most 7 characters), or null when none is stamped.</summary>
    public static string Commit => Info.Value.Commit;

    /// <summary>When this build's assembly was written (an approximation of its build/publish
    /// time — exact enough for "how old is this deployment"), in UTC; null when unavailable.</summary>
    public static DateTime? BuiltUtc => Info.Value.BuiltUtc;

    /// <summary>Whether this is a Debug (developer) build.</summary>
    public static bool IsDebug => Info.Value.IsDebug;

    /// <summary>"v" + <see cref="Version"/>, eg "v1.6.0".</summary>
    public static string VersionLabel => "v" + Version;

    /// <summary>A single short string for page footers / status bars: "dev", the commit and
    /// the local build time, whichever are present, joined by " · ".</summary>
    public static string BuildLabel
    {
        get
        {
            var parts = new List<string>(3);
            if (IsDebug)
            {
                parts.Add("dev");
            }

            if (!string.IsNullOrEmpty(Commit))
            {
                parts.Add(Commit);
            }

            if (BuiltUtc is { } when)
            {
                // Local time uses the server's zone; the invariant culture keeps month names in
                // English.
                parts.Add(when.ToLocalTime().ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }

            // No parts present yields an empty string.
            return string.Join(" · ", parts);
        }
    }

    private static (string Version, string Commit, DateTime? BuiltUtc, bool IsDebug) Load()
    {
        // Entry assembly can be null under some hosts such as test runners, so this assembly
        // stands in.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;

        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = informational.IndexOf('+', StringComparison.Ordinal);
        // A leading '+' (plus == 0) is not treated as a separator, so the whole string becomes the
        // version; assembly version is used only when the attribute is missing or empty.
        var version = plus > 0 ? informational[..plus] : informational.Length > 0 ? informational : (assembly.GetName().Version?.ToString(3) ?? "0.0.0");
        // Needs at least one character after '+'; "1.6.0+" gives a null commit. "1.6.0+abcdef123"
        // gives "abcdef1".
        var commit = plus > 0 && informational.Length > plus + 1
            ? informational[(plus + 1)..].Substring(0, Math.Min(7, informational.Length - plus - 1))
            : null;

        DateTime? builtUtc = null;
        try
        {
            var location = assembly.Location;
            // Location is empty for single-file or in-memory assemblies, leaving BuiltUtc null.
            if (!string.IsNullOrEmpty(location) && File.Exists(location))
            {
                builtUtc = File.GetLastWriteTimeUtc(location);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // A missing attribute yields false, so only an explicit "Debug" marks a developer build.
        var isDebug = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration.Equals("Debug", StringComparison.OrdinalIgnoreCase) == true;

        return (version, commit!, builtUtc, isDebug);
    }

    /// <summary>
    /// Lazy makes Load run once and thread-safely on first access of any property.
    /// </summary>
    private static readonly Lazy<(string Version, string Commit, DateTime? BuiltUtc, bool IsDebug)> Info = new(Load);
}

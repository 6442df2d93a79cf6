using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace SysAdminTools.Modules.NetworkScanner.Services;

/// <summary>
/// The vendor of a MAC address from its OUI (first three octets), read from the IEEE MA-L
/// list in its text form ("00-22-72   (hex)  Vendor" / "002272  (base 16)  Vendor") at the
/// path set as <c>NetworkScanner:OuiFile</c>. The file is read once, on first use; with no
/// setting or no file every lookup answers null.
/// </summary>
public sealed class OuiLookup
{
    /// <summary>The setting that names the MA-L file.</summary>
    public const string FileSetting = "NetworkScanner:OuiFile";

    private readonly Lazy<IReadOnlyDictionary<string, string>> _vendors;

    public OuiLookup(IConfiguration configuration)
        => _vendors = new Lazy<IReadOnlyDictionary<string, string>>(() => Load(configuration[FileSetting]));

    /// <summary>
    /// The organisation registered for the MAC's OUI, or null when the MAC is missing, not
    /// hex, or not in the list. Separators (colon, dash, dot) are ignored.
    /// </summary>
    public string? Find(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return null;
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        if (hex.Length < 6) return null;
        return _vendors.Value.TryGetValue(hex[..6], out var vendor) ? vendor : null;
    }

    private static IReadOnlyDictionary<string, string> Load(string? path)
    {
        var vendors = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return vendors;

        foreach (var line in File.ReadLines(path))
        {
            // Only the "(base 16)" lines: six hex digits, the marker, then the organisation.
            var marker = line.IndexOf("(base 16)", StringComparison.Ordinal);
            if (marker < 0) continue;
            var oui = line[..marker].Trim();
            if (oui.Length != 6 || !int.TryParse(oui, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) continue;
            var organisation = line[(marker + "(base 16)".Length)..].Trim();
            if (organisation.Length > 0) vendors.TryAdd(oui.ToUpperInvariant(), organisation);
        }
        return vendors;
    }
}

using System.Text.RegularExpressions;

namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>A short model name for a device, for map labels.</summary>
public static partial class DeviceModel
{
    private const int MaxLength = 40;

    /// <summary>
    /// The first clause of the first line of sysDescr ("Layer 2 managed switch, 48 x 1G" gives
    /// "Layer 2 managed switch"), whitespace collapsed and cut to 40 characters. With no
    /// sysDescr, "enterprise N" from sysObjectID; with neither, empty.
    /// </summary>
    public static string Describe(string? sysDescr, string? sysObjectId)
    {
        var line = (sysDescr ?? "").Split('\n', '\r')[0];
        var clause = Whitespace().Replace(line.Split(',', ';')[0], " ").Trim();
        if (clause.Length > 0)
            return clause.Length <= MaxLength ? clause : clause[..(MaxLength - 1)].TrimEnd() + "…";

        return SnmpDeviceClassifier.EnterpriseNumber(sysObjectId) is { } enterprise ? $"enterprise {enterprise}" : "";
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}

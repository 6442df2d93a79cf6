namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// Deterministic extension → color mapping. Folders get a distinct shade
/// even though they aren't really a "file extension."
/// </summary>
public static class ExtensionPalette
{
    public const string Folder = "#2d343d";
    private static readonly string[] Palette = new[]
    {
        "#5b8def", "#3fb950", "#d29922", "#bc8cff", "#f78166",
        "#56d4dd", "#ff7eb6", "#a371f7", "#79c0ff", "#7ee787",
        "#ffa657", "#f0883e", "#db61a2", "#85e89d", "#9ecbff",
        "#ffab70", "#b392f0", "#dbedff",
    };

    public static string ColorFor(string? extension)
    {
        if (string.IsNullOrEmpty(extension)) return "#3a4250"; // "(no extension)"

        // FNV-1a so the same extension always picks the same slot across runs.
        uint h = 2166136261;
        foreach (var c in extension)
        {
            h ^= char.ToLowerInvariant(c);
            h *= 16777619;
        }
        return Palette[h % Palette.Length];
    }
}

using System.Windows.Forms;

/// <summary>
/// Small bootstrap used by the tray. Initializes visual styles,
/// text rendering and high DPI mode.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
    }
}

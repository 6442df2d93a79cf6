/*
 * Runs a Windows Forms tray icon, with no main window, for the SysAdminTools service. The menu and
 * a double-click open the web UI on localhost, first starting the service through an elevated
 * sc.exe and waiting up to 30 seconds when it is installed but not running; other items start or
 * stop the service, show the version, or quit. Quitting ends the message loop, after which
 * disposing the context hides and releases the icon.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SysAdminTools.Tray;

internal static class Program
{
    /// <summary>
    /// Used as the service name for ServiceController and sc.exe, and as the tooltip and message
    /// box caption.
    /// </summary>
    private const string ServiceName = "SysAdminTools";
    private const int DefaultPort = 5280;
    private const string AppUrl = "http://localhost:";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        using var context = new TrayContext();
        // Blocks in the message loop until ExitThread; the using then disposes the context, taking
        // the icon out of the tray.
        Application.Run(context);
    }

    private sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon _icon;
        private readonly Icon _appIcon;
        private readonly int _port = DefaultPort;

        public TrayContext()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open SysAdminTools", null, (_, _) => OpenBrowser());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Start service", null, (_, _) => ControlService(true));
            menu.Items.Add("Stop service", null, (_, _) => ControlService(false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("About", null, (_, _) => MessageBox.Show(
                $"SysAdminTools Tray v{typeof(Program).Assembly.GetName().Version}",
                ServiceName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information));
            menu.Items.Add("Quit", null, (_, _) => ExitThread());

            _appIcon = LoadAppIcon();
            _icon = new NotifyIcon
            {
                Icon = _appIcon,
                Text = ServiceName,
                Visible = true,
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (_, _) => OpenBrowser();
        }

        // Prefer the embedded app.ico resource; fall back to a system icon.
        // This lets the exe ship its own icon without the .ico file being
        // present on disk.
        private static Icon LoadAppIcon()
        {
            var asm = typeof(Program).Assembly;
            var names = asm.GetManifestResourceNames();
            // Resource names carry a namespace prefix, so the match is on the ending,
            // case-insensitive; the first match wins.
            var resource = Array.Find(names, n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));

            if (resource != null)
            {
                using var stream = asm.GetManifestResourceStream(resource);
                if (stream != null)
                    return new Icon(stream, SystemInformation.SmallIconSize);
            }

            return SystemIcons.Application;
        }

        private void OpenBrowser()
        {
            try
            {
                // Start the service if it's installed but not running, then open the UI.
                var status = GetServiceStatus();
                // Null means the status could not be read, for instance the service is not
                // installed, and the browser opens with no start attempt. Any state other than
                // Running, such as Stopped or Paused, triggers a start.
                if (status is not null and not ServiceControllerStatus.Running)
                {
                    ControlService(start: true);
                    // sc.exe only asks for the start; the browser opens once the service is running.
                    using var controller = new ServiceController(ServiceName);
                    // After 30 seconds WaitForStatus throws a timeout, which the catch below
                    // shows, and the browser does not open; the same follows when the elevation
                    // prompt was declined.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }

                Process.Start(new ProcessStartInfo($"{AppUrl}{_port}/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static ServiceControllerStatus? GetServiceStatus()
        {
            // Any failure to read the status, including a service that does not exist, is reported
            // as null.
            try { using var controller = new ServiceController(ServiceName); return controller.Status; }
            catch { return null; }
        }

        private static void ControlService(bool start)
        {
            try
            {
                // The runas verb needs shell execution and raises the elevation prompt;
                // Process.Start does not wait, so whether sc.exe succeeded is never checked here.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = (start ? "start" : "stop") + " " + ServiceName,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User declined the elevation prompt - ignore silently.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Hiding before disposing removes the icon from the notification area at once.
                _icon.Visible = false;
                _icon.Dispose();
                _appIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Starts the fleet manager process. It parses launch options and can run one of two support
 * dialogs and exit. Otherwise it makes sure only one UI instance runs, loads the monitor from its
 * config, and starts the dashboard server and a background poller thread. It then either waits
 * headless for the page's Quit or runs the control window until it closes. Exit codes are 0 for a
 * normal run, 2 for bad options, config or server start, and 4 when the licence-info check fails.
 */
using System.Diagnostics;
using System.Text.Json;
using BraveNex.Core;
using BraveNex.Core.Dashboard;
using BraveNex.Core.Licensing;

namespace BraveNex.FleetManager;

/// <summary>Fleet manager launcher: starts the dashboard host, opens the browser, and shows a small Windows control window.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        LicenseService.IsShippedBuild = true;
        AppLog.Write($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} pid {Environment.ProcessId} BraveNex Fleet Manager {AppVersion.Current} args={string.Join(' ', args)}");
        var options = LaunchOptions.Parse(args);
        if (options.Error != null)
        {
            MessageBox.Show(options.Error, "BraveNex Fleet Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        // These must run before any form or dialog is created, including the support-mode dialogs
        // below. System DPI awareness is set in App.config (net48 has no SetHighDpiMode).
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Support/diagnostic modes show their own dialog and exit instead of starting the dashboard.
        if (options.RequestCode) return ShowRequestCode(options);
        if (options.LicenseInfo) return ShowLicenseInfo(options);

        // A single instance: a second launch shows the existing one and exits, rather than starting a
        // second dashboard that then fails (or steals the port) for no reason a user can understand.
        if (!options.NoUi && !SingleInstance.Acquire())
        {
            AppLog.Line("already running - showing it");
            SingleInstance.SignalExisting(!options.NoBrowser);
            return 0;
        }

        var baseDir = AppContext.BaseDirectory;
        var configPath = options.ConfigPath ?? Path.Combine(baseDir, "ipsfm_config.json");
        var licenseService = new LicenseService { Log = AppLog.Write };
        MonitorService monitor;
        try
        {
            monitor = new MonitorService(configPath, licenseService, null, options.LicensePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Config file problem ({configPath}): {ex.Message}", "BraveNex Fleet Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        // A missing licence is logged and startup continues, so the dashboard can still be opened.
        if (monitor.LicenseInfo == null)
        {
            AppLog.Write("LICENSE REQUIRED: " + monitor.LicenseError);
            monitor.PrewarmRequestCode();
        }

        // Declared before the server so the Quit callback can reach the form once it exists; a
        // Quit arriving while it is still null does nothing. In headless mode, Quit instead
        // releases the wait below.
        ControlForm? form = null;
        using var headlessQuit = new ManualResetEventSlim(false);
        var server = new DashboardServer(monitor,
            onQuit: options.NoUi ? () => headlessQuit.Set() : () => form?.PostExit());
        try
        {
            server.Start(options.Port);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "BraveNex Fleet Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        // A background thread, so it cannot keep the process alive after Main finishes.
        var pollThread = new Thread(monitor.Run) { IsBackground = true, Name = "poller" };
        pollThread.Start();

        AppLog.Write("Open: " + server.Url);
        AppLog.Write("Config: " + monitor.ConfigPath);

        // The browser opens after an 800 ms delay, and only for a normal interactive launch.
        // Tray-only, no-browser and headless runs skip it, and a failure is only logged.
        if (!options.NoBrowser && !options.Tray && !options.NoUi) _ = Task.Run(async () =>
        {
            await Task.Delay(800);
            try { Process.Start(new ProcessStartInfo(server.Url) { UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Line("browser open failed: " + ex.Message); }
        });

        if (options.NoUi)
        {
            AppLog.Write("Headless. Stop with Quit on the dashboard page.");
            headlessQuit.Wait();
            // The same stop sequence the control form uses: cancel the monitor, call RefreshNow,
            // stop the server.
            monitor.Stop.Cancel();
            monitor.RefreshNow();
            server.Stop();
            Environment.Exit(0);
            return 0;
        }

        form = new ControlForm(monitor, server, () =>
        {
            monitor.Stop.Cancel();
            monitor.RefreshNow();
            server.Stop();
        }, options.Tray);
        using var listenLife = new CancellationTokenSource();
        // The token is cancelled once Application.Run returns, ending the listener along with the
        // window.
        SingleInstance.Listen(open => form.ActivateFromSecondInstance(open), listenLife.Token);
        Application.Run(form);
        listenLife.Cancel();
        // The stop sequence runs again after the window closes, even if ExitApp already ran it.
        // Environment.Exit then ends the process regardless of remaining threads.
        monitor.Stop.Cancel();
        monitor.RefreshNow();
        server.Stop();
        AppLog.Write("Dashboard stopped.");
        Environment.Exit(0);
        return 0;
    }

    private static int ShowRequestCode(LaunchOptions options)
    {
        using var dialog = new RequestCodeForm(options.LicensePath);
        Application.Run(dialog);
        return 0;
    }

    private static int ShowLicenseInfo(LaunchOptions options)
    {
        var service = new LicenseService();
        var status = service.Status(options.LicensePath);
        // Counts as licensed only when "ok" is a true boolean, which picks the message icon and
        // exit code 0; anything else gives a warning and exit code 4.
        var ok = status.TryGetValue("ok", out var v) && v is bool b && b;
        var text = JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true });
        MessageBox.Show(text, "BraveNex Fleet Manager", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok ? 0 : 4;
    }
}

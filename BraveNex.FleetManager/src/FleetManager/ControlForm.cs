/*
 * Runs the fleet manager's desktop side: a small status window plus a tray icon, both driving the
 * monitor and dashboard server passed in by the launcher. A 3-second UI timer reads the monitor's
 * snapshot into the status label and tray tooltip. Poll notifications arrive as tray balloons
 * posted onto the UI thread. The window can start fully hidden for tray-only launches. Closing it
 * asks whether to exit or keep running in the tray. Every exit path ends in the injected stop
 * action, then Close, with the _exiting flag letting OnFormClosing skip the prompt.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BraveNex.Core.Dashboard;

namespace BraveNex.FleetManager;

/// <summary>Small control window with a tray icon: status, refresh and quit.</summary>
internal sealed class ControlForm : Form
{
    private readonly MonitorService _monitor;
    private readonly DashboardServer _server;
    /// <summary>
    /// Stops the monitor and server. It may run more than once, because both ExitApp and the
    /// close-now path in OnFormClosing call it.
    /// </summary>
    private readonly Action _stopServer;
    private readonly NotifyIcon _tray;
    private readonly Label _status;
    private readonly System.Windows.Forms.Timer _timer;
    private Icon? _appIcon;
    /// <summary>
    /// Message id Explorer broadcasts when the taskbar is recreated; 0 means registration failed,
    /// and WndProc then ignores it.
    /// </summary>
    private readonly int _taskbarCreated;
    private readonly bool _startHidden;
    /// <summary>
    /// Set by ShowWindow; until then a form started hidden refuses every attempt to become visible
    /// (see SetVisibleCore).
    /// </summary>
    private bool _allowShow;
    /// <summary>
    /// Once true, OnFormClosing closes without asking, and tray re-creation is skipped.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Keeps the "still running" hint balloon to one per run.
    /// </summary>
    private bool _balloonShown;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public ControlForm(MonitorService monitor, DashboardServer server, Action stopServer, bool startHidden)
    {
        _monitor = monitor;
        _server = server;
        _stopServer = stopServer;
        _startHidden = startHidden;
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        Text = "BraveNex Fleet Manager";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        // Standard title bar with close + minimize-to-taskbar. Closing gives a choice: keep the
        // monitor running in the tray, or stop it. Real stopping still works via the tray "Exit"
        // menu and "Exit" button below.
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Layout coordinates below are in 96-DPI units and are scaled to the monitor's actual DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(540, 222);

        _appIcon = LoadIcon();
        if (_appIcon != null) Icon = _appIcon;

        var logo = new PictureBox
        {
            Location = new Point(16, 16),
            Size = new Size(48, 48),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = _appIcon?.ToBitmap()
        };
        var title = new Label { Text = "BraveNex Fleet Manager", Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(78, 12), Size = new Size(450, 28), AutoEllipsis = true };
        var url = new Label { Text = "Running at " + server.Url, Location = new Point(78, 44), Size = new Size(450, 20) };
        _status = new Label { Text = "Starting...", Location = new Point(78, 64), Size = new Size(450, 20), AutoEllipsis = true };
        var hint = new Label { Text = "To stop it: click Exit (or right-click the tray icon > Exit).", Location = new Point(16, 96), Size = new Size(510, 20) };

        var open = MakeButton("&Open Dashboard", 16, 126, 150, 32, (_, _) => OpenDashboard());
        open.Font = new Font(Font, FontStyle.Bold);
        var refresh = MakeButton("&Refresh now", 176, 126, 110, 32, (_, _) => RefreshNow());
        // Opens the dashboard at its "#license" fragment; OpenDashboard builds the URL.
        var license = MakeButton("&License...", 296, 126, 110, 32, (_, _) => OpenDashboard("#license"));
        var exit = MakeButton("E&xit", 416, 126, 108, 32, (_, _) => ExitApp("Exit command"));
        var about = MakeButton("&About...", 16, 166, 110, 28, (_, _) => AboutDialog.Show(this));
        var website = new LinkLabel { Text = "https://www.software-vendor.example", Location = new Point(136, 172), AutoSize = true };
        website.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://www.software-vendor.example") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, $"Could not open the website.\nhttps://www.software-vendor.example\n\n{ex.Message}", "BraveNex Fleet Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        var credits = new Label { Text = "Created by Example Software  ·  © 2026 Example Software. All rights reserved.", Location = new Point(16, 200), Size = new Size(510, 18), AutoEllipsis = true };

        Controls.AddRange(new Control[] { logo, title, url, _status, hint, open, refresh, license, exit, about, website, credits });

        // The tray icon is visible from the start, whether or not the window is shown, and falls
        // back to the generic application icon when LoadIcon finds none.
        _tray = new NotifyIcon
        {
            Icon = _appIcon ?? SystemIcons.Application,
            Text = TrimTip("BraveNex Fleet Manager"),
            Visible = true
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, (_, _) => OpenDashboard());
        menu.Items.Add("Show window", null, (_, _) => ShowWindow());
        menu.Items.Add("Refresh now", null, (_, _) => RefreshNow());
        menu.Items.Add("License...", null, (_, _) => OpenDashboard("#license"));
        menu.Items.Add("About...", null, (_, _) => AboutDialog.Show(this));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit BraveNex Fleet Manager", null, (_, _) => ExitApp("Exit command"));
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
        _tray.MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenDashboard(); };

        // Refreshes the status every 3000 ms. The direct call right after it fills the label at
        // once instead of leaving "Starting..." up for the first 3 seconds.
        _timer = new System.Windows.Forms.Timer { Interval = 3000 };
        _timer.Tick += (_, _) => UpdateStatus();
        _timer.Start();
        UpdateStatus();

        // Started for the tray: the window stays out of view until it is requested.
        if (_startHidden)
        {
            // Opacity 0, together with the SetVisibleCore override, keeps the form from flashing
            // on screen when Application.Run shows it.
            ShowInTaskbar = false;
            Opacity = 0;
            // The startup balloon already explains the tray, so HideToTray later does not repeat
            // its own hint.
            _balloonShown = true;
            Balloon("BraveNex Fleet Manager is running", "Right-click the tray icon to open the dashboard or exit.");
            // Never shown, the form would get no handle, and a second launch's BeginInvoke needs one.
            CreateHandle();
        }

        // Supply events from a poll show as a tray balloon, posted from the poller to the UI thread.
        var ui = SynchronizationContext.Current!;
        _monitor.Notifier = (title, text) => ui.Post(_ => Balloon(title, text), null);

        // Stop cleanly on logoff/shutdown instead of dying mid-operation.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) =>
        {
            // Set before ExitApp so the Close it triggers goes straight through OnFormClosing with
            // no prompt.
            _exiting = true;
            ExitApp("Windows logoff/shutdown");
        };
    }

    /// <summary>Called off the UI thread by the web page's Quit button.</summary>
    public void PostExit()
    {
        // BeginInvoke queues the exit onto the UI thread. If that throws, for instance with no
        // window handle, ExitApp runs directly on the calling thread instead.
        if (IsDisposed) return;
        try { BeginInvoke(new Action(() => ExitApp("web page Quit"))); }
        catch { ExitApp("web page Quit"); }
    }

    /// <summary>A second launch found this one running: show it, and open the dashboard if asked.</summary>
    public void ActivateFromSecondInstance(bool openBrowser)
    {
        if (IsDisposed) return;
        // Runs on the UI thread even though the single-instance listener calls this from its own
        // thread. It relies on the handle created in the constructor when the form started hidden.
        BeginInvoke(new Action(() =>
        {
            AppLog.Line("second launch detected - showing window");
            ShowWindow();
            if (openBrowser) OpenDashboard();
        }));
    }

    private Button MakeButton(string text, int x, int y, int w, int h, EventHandler click)
    {
        var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Tries the icon associated with the executable first, then the dashboard's favicon bytes. It
    /// returns null if both fail, and callers then fall back to the system icon and an empty logo.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                var embedded = Icon.ExtractAssociatedIcon(exePath);
                if (embedded != null) return embedded;
            }
        }
        catch
        {
            // fall through to the dashboard favicon
        }
        try
        {
            using var stream = new MemoryStream(DashboardAssets.Favicon);
            return new Icon(stream);
        }
        catch
        {
            return null;
        }
    }

    private void OpenDashboard(string fragment = "")
    {
        var url = _server.Url;
        // Trims trailing slashes before joining, so a URL ending in "/" plus "#license" becomes
        // ".../#license" with exactly one slash before the fragment.
        if (!string.IsNullOrEmpty(fragment))
            url = url.TrimEnd('/') + "/" + fragment;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, $"Could not open the browser.\n{url}\n\n{ex.Message}", "BraveNex Fleet Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ShowWindow()
    {
        // Lifts the start-hidden block, restores the taskbar entry and full opacity, and
        // un-minimizes before showing.
        _allowShow = true;
        ShowInTaskbar = true;
        Opacity = 1;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        // Also asks Windows directly to bring the window forward, since activation alone may not
        // raise it over another application's window.
        SetForegroundWindow(Handle);
    }

    protected override void SetVisibleCore(bool value)
    {
        // While started hidden and not yet requested, every show request, including the initial
        // one from Application.Run, is turned into a hide.
        if (_startHidden && !_allowShow) value = false;
        base.SetVisibleCore(value);
    }

    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
        if (!_balloonShown)
        {
            _balloonShown = true;
            Balloon("BraveNex Fleet Manager is still running", "It keeps monitoring your printers in the background. Click the tray icon to show it, or right-click it > Exit to close it.");
        }
    }

    private void RefreshNow()
    {
        // A failed manual refresh is only logged, so a menu or button click never raises an error
        // dialog.
        try { _monitor.RefreshNow(); }
        catch (Exception ex) { AppLog.Line("refresh failed: " + ex.Message); }
    }

    public void ExitApp(string reason)
    {
        // _exiting is set before anything else so the Close at the end passes through
        // OnFormClosing without the Yes/No/Cancel prompt.
        if (_exiting && IsDisposed) return;
        _exiting = true;
        AppLog.Line("exit requested (" + reason + ")");
        _timer.Stop();
        // The tray icon is hidden and disposed before the server stops, so it does not linger in
        // the notification area during shutdown.
        _tray.Visible = false;
        _tray.Dispose();
        try { _stopServer(); }
        catch (Exception ex) { AppLog.Line("stop failed: " + ex.Message); }
        try { Close(); }
        catch { }
    }

    private void Balloon(string title, string text)
    {
        try
        {
            // The title is clipped to 63 characters and the text to 255. For example, a
            // 300-character message shows only its first 255 characters, and the balloon asks for
            // a 15000 ms display time.
            _tray.BalloonTipTitle = title.Length > 63 ? title[..63] : title;
            _tray.BalloonTipText = text.Length > 255 ? text[..255] : text;
            _tray.BalloonTipIcon = ToolTipIcon.Info;
            _tray.ShowBalloonTip(15000);
        }
        catch (Exception ex)
        {
            AppLog.Line("balloon failed: " + ex.Message);
        }
    }

    private void UpdateStatus()
    {
        try
        {
            var snapshot = _monitor.Snapshot();
            // Values of an unexpected type become null, or 0 for "configured", and are then
            // handled by the branches below.
            var license = snapshot["license"] as Dictionary<string, object?>;
            var summary = snapshot["summary"] as Dictionary<string, int>;
            var configured = snapshot["configured"] is int n ? n : 0;
            string line;
            string tip;
            // The first matching case wins: unlicensed, licence limited, no printers, no results
            // yet, then the attention count. For example, configured 5 with summary total 5 and
            // attention 2 gives "2 of 5 printer(s) need attention."
            if (license == null || !(license.TryGetValue("ok", out var ok) && ok is bool b && b))
            {
                line = "Not licensed yet - click License... to get your request code.";
                tip = "BraveNex Fleet Manager\nNot licensed";
            }
            else if (license.TryGetValue("limited", out var limited) && limited is bool lim && lim)
            {
                line = "License needs an online check - monitoring is paused. Open the dashboard for details.";
                tip = "BraveNex Fleet Manager\nLicense online check required";
            }
            else if (configured == 0)
            {
                line = "No printers yet - click Open Dashboard > Printers & settings.";
                tip = "BraveNex Fleet Manager\nNo printers configured";
            }
            else if (summary == null || summary.GetValueOrDefault("total") == 0)
            {
                line = $"{configured} printer(s) - checking...";
                tip = "BraveNex Fleet Manager\nChecking printers...";
            }
            else
            {
                var attn = summary.GetValueOrDefault("attention");
                // Indexing directly works here because the previous branch already ruled out a
                // missing or zero "total".
                var total = summary["total"];
                if (attn > 0)
                {
                    line = $"{attn} of {total} printer(s) need attention.";
                    tip = $"BraveNex Fleet Manager\n{attn} printer(s) need attention";
                }
                else
                {
                    line = $"All {total} printer(s) OK.";
                    tip = $"BraveNex Fleet Manager\nAll {total} printer(s) OK";
                }
            }
            _status.Text = line;
            // Newlines become " — " before the 63-character cut, e.g. "BraveNex Fleet Manager —
            // All 12 printer(s) OK".
            _tray.Text = TrimTip(tip.Replace("\n", " — "));
        }
        catch (Exception ex)
        {
            AppLog.Line("status update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clips tooltip text to 63 characters; both the initial tooltip and every status update go
    /// through it.
    /// </summary>
    private static string TrimTip(string text) => text.Length > 63 ? text[..63] : text;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closes immediately when an exit is already under way, Windows is shutting down, or Task
        // Manager ends the app. Any other close is cancelled and turned into a choice.
        var closeNow = _exiting || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing;
        if (closeNow)
        {
            _exiting = true;
            try { _tray.Visible = false; } catch { }
            try { _stopServer(); } catch { }
            base.OnFormClosing(e);
            return;
        }

        e.Cancel = true;
        // The default button is Cancel, so pressing Enter goes back and leaves the window as it
        // was.
        var choice = MessageBox.Show(this,
            "Do you want to stop BraveNex Fleet Manager?\n\nYes  -  stop monitoring and exit\nNo   -  keep it running in the notification area (tray)\nCancel  -  go back",
            "BraveNex Fleet Manager", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
        if (choice == DialogResult.Yes) ExitApp("window closed");
        else if (choice == DialogResult.No) HideToTray();
    }

    protected override void WndProc(ref Message m)
    {
        // After Explorer restarts, the old tray icon is gone; toggling Visible off and on adds it
        // again.
        if (_taskbarCreated != 0 && m.Msg == _taskbarCreated && !_exiting)
        {
            try
            {
                _tray.Visible = false;
                _tray.Visible = true;
            }
            catch (Exception ex)
            {
                AppLog.Line("tray recreate failed: " + ex.Message);
            }
        }
        base.WndProc(ref m);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // A form started hidden is hidden again once it has been shown.
        if (Opacity == 0) Hide();
    }
}

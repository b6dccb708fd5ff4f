/*
 * Produces a license request code from this machine's hardware fingerprint and lets the user copy
 * it. Showing the form calls Begin, which resets the controls to a waiting state, starts a
 * one-second timer for the elapsed counter, and collects the fingerprint on a thread-pool task.
 * The task posts back through BeginInvoke to ShowCode on success or to ShowError on failure. Both
 * stop the timer and clear _busy, and "Try again" calls Begin again. _busy keeps a second
 * collection from starting while one is still running.
 */
using System.Drawing;
using System.Windows.Forms;
using BraveNex.Core.Licensing;

namespace BraveNex.FleetManager;

/// <summary>
/// Shows the request code, reassuring rather than frightening. Computing the hardware
/// fingerprint can take a while, so a marquee bar and an elapsed-seconds counter stay
/// visible the whole time, letting the user see it is working.
/// </summary>
internal sealed class RequestCodeForm : Form
{
    private readonly string _licensePath;
    private readonly Label _title;
    private readonly Label _msg;
    private readonly ProgressBar _spin;
    private readonly Label _secs;
    private readonly TextBox _code;
    private readonly Label _err;
    private readonly Button _retry;
    private readonly Button _copy;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Begin resets this on every run, and each timer tick measures from it; a tick 37 seconds
    /// after the start shows "(37 s)".
    /// </summary>
    private DateTime _started;
    private bool _busy;

    public RequestCodeForm(string licensePath)
    {
        _licensePath = licensePath;
        Text = "BraveNex Fleet Manager — License";
        Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 280);
        try
        {
            // Reuse our own icon so the taskbar badge matches the shortcut.
            string? exe = Environment.ProcessPath;
            // Any failure to extract the icon is swallowed by the empty catch, so the dialog still
            // opens with the default icon.
            if (!string.IsNullOrEmpty(exe)) Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { }

        _title = new Label { AutoSize = false, Height = 28, Dock = DockStyle.Top, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Text = "Please wait…" };
        _msg = new Label { AutoSize = false, Height = 40, Dock = DockStyle.Top, Text = "Generating your license request code…" };
        _spin = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Height = 18, Dock = DockStyle.Top };
        _secs = new Label { AutoSize = false, Height = 24, Dock = DockStyle.Top, ForeColor = SystemColors.GrayText };
        _code = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), Visible = false, ScrollBars = ScrollBars.Vertical };
        _err = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.DarkRed, Visible = false };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8) };
        _retry = new Button { Text = "Try again", AutoSize = true, Visible = false };
        _retry.Click += (_, _) => Begin();
        _copy = new Button { Text = "Copy request code", AutoSize = true, Visible = false };
        _copy.Click += (_, _) =>
        {
            // Setting the clipboard can throw, for example when another process holds it open. The
            // fallback then tells the user to copy by hand instead of letting the exception
            // escape.
            try { Clipboard.SetText(_code.Text); _secs.Text = "Copied."; }
            catch { _secs.Text = "Select the code and copy it manually."; }
        };
        _close = new Button { Text = "Close", AutoSize = true };
        _close.Click += (_, _) => Close();
        buttons.Controls.Add(_retry);
        buttons.Controls.Add(_copy);
        buttons.Controls.Add(_close);

        // Docking is applied in reverse order of addition, so _title, added last, takes the top,
        // followed by the message, bar and counter. The code box or the error label, added first,
        // fills whatever space is left.
        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        pad.Controls.Add(_err);
        pad.Controls.Add(_code);
        pad.Controls.Add(_secs);
        pad.Controls.Add(_spin);
        pad.Controls.Add(_msg);
        pad.Controls.Add(_title);
        Controls.Add(pad);
        // The panel was added before the button strip, so the strip's 40-pixel Bottom dock is
        // applied first and the Fill panel takes the remaining height.
        Controls.Add(buttons);

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // The elapsed time is cast to int, which truncates it, so 1.9 seconds displays as 1.
        _timer.Tick += (_, _) => _secs.Text = $"Reading this PC's hardware IDs can take up to a minute. ({(int)(DateTime.UtcNow - _started).TotalSeconds} s)";

        // Collection starts only once the form is on screen, so the waiting view is visible before
        // the slow work begins.
        Shown += (_, _) => Begin();
    }

    private void Begin()
    {
        // This blocks re-entry, such as a second call arriving while a collection task is still
        // running.
        if (_busy) return;
        _busy = true;
        _title.Text = "Please wait…";
        _msg.Text = "Generating your license request code…";
        _msg.Visible = true;
        _spin.Visible = true;
        _secs.Visible = true;
        _err.Visible = false;
        _code.Visible = false;
        _retry.Visible = false;
        _copy.Visible = false;
        _started = DateTime.UtcNow;
        _secs.Text = "Reading this PC's hardware IDs can take up to a minute. (0 s)";
        _timer.Start();

        // Collect off the UI thread.
        Task.Run(() =>
        {
            try
            {
                var svc = new LicenseService();
                Fingerprint info = svc.Fingerprints.Collect();
                // An empty component list counts as a failure, so no request code is ever built
                // from no hardware data. The throw sends this case through the catch to ShowError.
                if (info.Components.Count == 0)
                    throw new InvalidOperationException(
                        "Could not read any hardware IDs on this PC. Machine GUID, board UUID, disk serial, " +
                        "and network MAC all came back empty.");
                string code = svc.BuildRequestCode(info);
                // Controls may only be changed on the UI thread, so the result is posted with
                // BeginInvoke. The VM reason is passed only when the fingerprint is flagged as a
                // VM; otherwise the empty string selects the plain message.
                BeginInvoke(new Action(() => ShowCode(code, info.IsVm ? info.VmReason : "")));
            }
            catch (Exception ex)
            {
                // Any exception from collection or code building is shown to the user as its
                // message only.
                BeginInvoke(new Action(() => ShowError(ex.Message)));
            }
        });
    }

    private void ShowCode(string code, string vm)
    {
        // The timer is stopped first so that a late tick cannot overwrite the instruction text
        // written to _secs below.
        _timer.Stop();
        _busy = false;
        _spin.Visible = false;
        _title.Text = "Request code";
        // An empty vm gives the plain instructions, while a non-empty reason adds a note naming
        // it.
        _msg.Text = string.IsNullOrEmpty(vm)
            ? "Paste this code at https://activation.example/activate/ with your activation key, or send it to your vendor. Save the ipsfm_key.license file next to the program."
            : $"Paste this code at https://activation.example/activate/ with your activation key, or send it to your vendor. This PC looks like a virtual machine ({vm}). Licenses are flagged, not blocked, on VMs.";
        _code.Text = code;
        _code.Visible = true;
        _copy.Visible = true;
        _secs.Text = "Place the file next to BraveNex-Fleet-Manager.exe, then click License → Reload.";
    }

    private void ShowError(string message)
    {
        // Stopping the timer here keeps _secs blank after it is cleared at the end of this method.
        _timer.Stop();
        _busy = false;
        _spin.Visible = false;
        _msg.Visible = false;
        _code.Visible = false;
        _title.Text = "Could not get the request code";
        // _retry is shown only in this error state, which gives the user the only way to restart
        // Begin after a failure.
        _err.Text = message + "\n\nClick Try again.";
        _err.Visible = true;
        _retry.Visible = true;
        _secs.Text = "";
    }
}

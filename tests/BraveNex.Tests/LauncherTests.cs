/*
 * Drives the launcher's WinForms windows on one shared STA thread that runs queued actions in
 * turn. OnUiThread queues a test body, blocks until it ends and rethrows its failure. Work that a
 * second instance, the web server or a poll would do is started on Task.Run. PumpUntil then runs
 * the UI message loop until the form shows the result or 20 seconds pass. Most tests get a monitor
 * and server from DashboardTests.Start. The last test uses a licence server script that answers
 * 403 and checks that the licence stays usable.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using BraveNex.Core.Dashboard;
using BraveNex.Core.Licensing;
using BraveNex.FleetManager;

namespace BraveNex.Tests;

/// <summary>The launcher's windows, on one UI thread as the program runs them (under Xvfb).</summary>
[Collection("printer")]
public class LauncherTests
{
    /// <summary>
    /// Fixture shared through the "printer" collection; its Port is put into the config of the
    /// low-supply test.
    /// </summary>
    private readonly PrinterStandIn _printer;
    public LauncherTests(PrinterStandIn printer) => _printer = printer;

    // Mono posts every WinForms SynchronizationContext.Post through one control made on the first
    // UI thread, so the tests share one UI thread that lives as long as the run, as the program has.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// SetApartmentState must come before Start. As a background thread, the consumer loop, which
    /// never ends, does not keep the test process alive.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var body in work.GetConsumingEnumerable()) body(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// The exception is caught inside the queued action so the shared thread survives for later
    /// tests. The caller rethrows it with the original as inner exception, so a failed Assert in
    /// the body still fails the calling test.
    /// </summary>
    private static void OnUiThread(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) throw new Exception("UI thread failed: " + failure.Message, failure);
    }

    /// <summary>
    /// DoEvents handles only the calling thread's messages, so this works only when called from the
    /// UI thread, as every use here is. It checks every 20 ms and returns false after 20 seconds.
    /// </summary>
    private static bool PumpUntil(Func<bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; Thread.Sleep(20))
        {
            Application.DoEvents();
            if (done()) return true;
        }
        return false;
    }

    [Fact]
    public void ControlWindowShowsTheUnlicensedStatus()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService());
        using var _ = server;
        OnUiThread(() =>
        {
            var form = new ControlForm(monitor, server, () => { }, false);
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Not licensed yet - click License... to get your request code.");
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Running at " + server.Url);
            // Each test ends its window with ExitApp or Close before it leaves the shared UI
            // thread.
            form.ExitApp("test");
        });
    }

    [Fact]
    public void SecondLaunchShowsAWindowStartedInTheTray()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService());
        using var _ = server;
        OnUiThread(() =>
        {
            var form = new ControlForm(monitor, server, () => { }, true);
            // Activation is called from a pool thread, as a second instance would call it, and
            // waited for. Visible is then awaited by pumping, so the show may be queued to the UI
            // thread.
            Task.Run(() => form.ActivateFromSecondInstance(false)).Wait();
            Assert.True(PumpUntil(() => form.Visible), "window not shown");
            form.ExitApp("test");
        });
    }

    [Fact]
    public void WebQuitOfAWindowStartedInTheTrayRunsOnTheUiThread()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService());
        using var _ = server;
        OnUiThread(() =>
        {
            var form = new ControlForm(monitor, server, () => { }, true);
            // Right after PostExit returns from the other thread, the form must still exist. It
            // may be disposed only once the UI thread pumps the queued exit.
            Task.Run(() => form.PostExit()).Wait();
            Assert.False(form.IsDisposed, "exit ran on the server's thread");
            Assert.True(PumpUntil(() => form.IsDisposed), "no exit");
        });
    }

    [Fact]
    public void LowSupplyAfterAPollRaisesATrayBalloon()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService { BypassForTests = true },
            $$"""{"printers":[{"name":"Lab printer","host":"127.0.0.1","port":{{_printer.Port}},"timeout":1}]}""");
        using var _ = server;
        OnUiThread(() =>
        {
            var form = new ControlForm(monitor, server, () => { }, false);
            // The tray icon is read by reflection from the private field "_tray", so renaming that
            // field breaks this test.
            var tray = (NotifyIcon)typeof(ControlForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            Task.Run(() => monitor.PollOnce());
            Assert.True(PumpUntil(() => tray.BalloonTipTitle != ""), "no balloon");
            Assert.Equal("Printer supplies LOW", tray.BalloonTipTitle);
            Assert.Equal("Lab printer: Cyan Toner LOW (12%)", tray.BalloonTipText);
            form.ExitApp("test");
        });
    }

    [Fact]
    public void RequestCodeDialogShowsThisMachinesCode()
    {
        OnUiThread(() =>
        {
            var form = new RequestCodeForm(Path.Combine(TestSupport.TempDir(), "ipsfm_key.license"));
            form.Show();
            // Re-queried on each call; Single requires exactly one TextBox among the controls of
            // the form's panels.
            TextBox Code() => form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<TextBox>()).Single();
            Assert.True(PumpUntil(() => Code().Visible), "no request code");
            Assert.StartsWith("IPSFM1.", Code().Text);
            form.Close();
        });
    }

    [Fact]
    public void RefusedOnlineCheckIsRecordedAndStaysInGrace()
    {
        var dir = TestSupport.TempDir();
        // The new key is trusted only through PublicKeysOverride. The licence file Issue writes
        // before its own re-check throws is therefore valid for this service.
        var key = LicenseCrypto.GeneratePrivate();
        File.WriteAllText(Path.Combine(dir, "key.pem"), LicenseCrypto.WritePrivatePem(key));
        var licences = new LicenseService
        {
            PublicKeysOverride = new[] { LicenseCrypto.PublicRaw(key) },
            Fingerprints = { Override = () => TestSupport.Machine("this-pc") },
        };
        // The issuer's own re-check trusts only the embedded keys; the file is written first.
        Assert.Throws<InvalidOperationException>(() => LicenseIssuer.Issue(new IssueRequest
        {
            Customer = "Lab", LicenseId = "LIC-42", RequestCode = licences.BuildRequestCode(),
            PrivateKeyPath = Path.Combine(dir, "key.pem"), OutPath = Path.Combine(dir, "licence.license"),
        }));

        var port = TestSupport.FreeTcpPort();
        using var refusing = Process.Start(new ProcessStartInfo("python3",
            $"\"{TestSupport.RepoFile("stubs/license-server/server.py")}\" {port}") { UseShellExecute = false })!;
        try
        {
            // Points the online check at the local script; the variable is process-wide and is
            // cleared in finally.
            Environment.SetEnvironmentVariable("IPSFM_LICENSE_CHECK_URL", $"http://127.0.0.1:{port}/license/check.php");
            licences.DataDirectoryOverride = TestSupport.TempDir();
            var configPath = Path.Combine(dir, "ipsfm_config.json");
            MonitorService? monitor = null;
            string? message = null;
            // Loops until a message starting "Online check did not complete" is taken or 20
            // seconds pass. The monitor is built once, on the first round.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); message?.StartsWith("Online check did not complete") != true && DateTime.UtcNow < deadline; Thread.Sleep(200))
            {
                // Until the stand-in listens, the check fails with a refused connection instead.
                monitor ??= new MonitorService(configPath, licences, null, Path.Combine(dir, "licence.license"));
                // Only a saved message containing "403" is taken. Until then another check is
                // forced each round.
                if (OnlineCheckState.Load(licences.DataDirectory()).LastMessage is { } m && m.Contains("403")) message = m;
                else monitor.KickOnlineCheck(force: true);
            }
            Assert.StartsWith("Online check did not complete", message);
            // Despite the refused check, the refreshed licence reports tier Ok and is not limited,
            // so it stays in grace.
            Assert.Equal(OnlineCheckTier.Ok, monitor!.RefreshLicense()!.OnlineTier);
            Assert.False(monitor.LicenseInfo!.Limited);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IPSFM_LICENSE_CHECK_URL", null);
            // Kill ends the script process; the using declaration only disposes the Process
            // object.
            refusing.Kill();
        }
    }
}

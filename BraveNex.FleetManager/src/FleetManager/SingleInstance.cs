using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace BraveNex.FleetManager;

/// <summary>
/// One dashboard per install. Kicking off two launchers in a row used to start two servers
/// that both tried to bind the port and both opened a browser.
/// The mutex decides who wins, and the pipe gets a second instance's "show yourself" request.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// "Local\" scopes the mutex to the current logon session, so each signed-in user gets their
    /// own copy.
    /// </summary>
    public const string MutexName = @"Local\BraveNexFleetManager.SingleInstance";
    public const string PipeName = "BraveNexFleetManager.Show";

    /// <summary>
    /// Held in a static field for the process lifetime. If the mutex were released, its handle
    /// would close and a later launch would see createdNew as true.
    /// </summary>
    private static Mutex? _mutex;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public static bool Acquire()
    {
        try
        {
            _mutex = new Mutex(initiallyOwned: false, MutexName, out bool createdNew);
            return createdNew;
        }
        catch (Exception ex)
        {
            // A mutex that can't be created shouldn't take the launcher down with it.
            AppLog.Line($"mutex failed ({ex.Message}); continuing without single-instance guard");
            // If the mutex fails, the launcher behaves as the first instance.
            return true;
        }
    }

    public static void SignalExisting(bool openBrowser)
    {
        // Let the first instance take foreground when it pops the dialog.
        try { AllowSetForegroundWindow(-1); } catch { }

        // The first instance may still be mid-startup when this one arrives, so retry for a
        // few seconds, since a silent exit after an apparently busy double-click reads as no answer.
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // With a 400 ms connect timeout plus a 250 ms sleep, about seven or eight attempts
                // fit in the 5 s window. After that it gives up silently.
                pipe.Connect(timeout: 400);
                using var w = new StreamWriter(pipe) { AutoFlush = true };
                w.WriteLine(openBrowser ? "OPEN" : "SHOW");
                return;
            }
            catch
            {
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>Listen for "show yourself" requests from later launches.</summary>
    public static void Listen(Action<bool> onActivate, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One server per connection, so requests are handled one after another.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    string msg = (await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? "").Trim();
                    // Anything without OPEN, including an empty line or an early disconnect, only
                    // shows the window.
                    bool open = msg.Contains("OPEN", StringComparison.OrdinalIgnoreCase);
                    try { onActivate(open); } catch (Exception ex) { AppLog.Line($"activate failed: {ex.Message}"); }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    AppLog.Line($"pipe listen: {ex.Message}");
                    // The short delay keeps a repeating failure from spinning the loop.
                    await Task.Delay(200, ct).ConfigureAwait(false);
                }
            }
        }, ct);
    }
}

/*
 * Appends each message as a line to ipsfm.log in the temp folder, with one lock serialising
 * writers. Before a write, a file over 1,000,000 bytes is renamed to ipsfm.log.1, replacing any
 * older backup. Every failure is swallowed, so logging never throws to its callers. Line tags UI
 * messages with "[ui] ".
 */
using System;
using System.IO;

namespace BraveNex.FleetManager;

/// <summary>Tiny always-on file log: %TEMP%\ipsfm.log.</summary>
internal static class AppLog
{
    private static readonly object Gate = new();
    private static string Path => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ipsfm.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                var path = Path;
                try
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Move(path, path + ".1", true);
                }
                catch { }
                File.AppendAllText(path, message + Environment.NewLine);
            }
        }
        catch { }
    }

    public static void Line(string message) => Write("[ui] " + message);
}

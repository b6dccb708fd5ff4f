/*
 * Turns the launcher's command-line arguments into an immutable set of options. Parse walks the
 * arguments left to right and uses Value to take the argument that follows any flag needing one. A
 * help request, an unknown flag or any parse failure stops parsing at once and returns an instance
 * whose Error is set while every other property keeps its default. Callers should check Error
 * before trusting the other values.
 */
namespace BraveNex.FleetManager;

/// <summary>
/// Command-line options for the desktop launcher, parsed by hand so the desktop app
/// has no dependency on a CLI parser library.
/// </summary>
internal sealed class LaunchOptions
{
    /// <summary>
    /// Dashboard port: 8765 unless --port gives another one.
    /// </summary>
    public int Port { get; init; } = 8765;
    public string? ConfigPath { get; init; }
    public string? LicensePath { get; init; }
    public bool NoBrowser { get; init; }
    public bool Tray { get; init; }
    public bool NoUi { get; init; }
    public bool RequestCode { get; init; }
    public bool LicenseInfo { get; init; }
    /// <summary>
    /// When this is non-null, parsing stopped early and it holds either the help text or the
    /// failure message; the other properties are then left at their defaults.
    /// </summary>
    public string? Error { get; init; }

    public static LaunchOptions Parse(string[] args)
    {
        // This matches the Port initializer's default, so an argument list without --port still
        // yields 8765.
        int port = 8765;
        string? config = null, license = null;
        bool noBrowser = false, tray = false, noUi = false, requestCode = false, licenseInfo = false;

        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            try
            {
                // Flags are matched exactly and case-sensitively, and a repeated flag overwrites
                // the earlier one, so "--port 1 --port 2" gives 2.
                switch (a)
                {
                    // int.Parse throws on input like "abc" or on a number too large for int, and
                    // the catch below turns that into Error. Zero or negative ports are not
                    // rejected here.
                    case "--port": port = int.Parse(Value(args, ref i, a)); break;
                    case "--config": config = Value(args, ref i, a); break;
                    case "--license": license = Value(args, ref i, a); break;
                    case "--no-browser": noBrowser = true; break;
                    case "--tray": tray = true; break;
                    case "--no-ui": noUi = true; break;
                    case "--request-code": requestCode = true; break;
                    case "--license-info": licenseInfo = true; break;
                    case "--help" or "-h":
                        return new LaunchOptions
                        {
                            Error = "BraveNex Fleet Manager\n\n"
                                    + "Double-click to open the dashboard.\n"
                                    + "--port N   --config FILE   --license FILE\n"
                                    + "--no-browser   --tray   --no-ui\n"
                                    + "--request-code   --license-info"
                        };
                    default:
                        return new LaunchOptions { Error = $"Unknown option: {a}" };
                }
            }
            catch (Exception ex)
            {
                // This catch handles both the missing-value ArgumentException from Value and the
                // int.Parse failures, and reports only the exception message.
                return new LaunchOptions { Error = ex.Message };
            }
        }

        return new LaunchOptions
        {
            Port = port, ConfigPath = config, LicensePath = license,
            NoBrowser = noBrowser, Tray = tray, NoUi = noUi,
            RequestCode = requestCode, LicenseInfo = licenseInfo
        };
    }

    private static string Value(string[] args, ref int i, string flag)
    {
        if (i + 1 >= args.Length) throw new ArgumentException($"Missing value for {flag}");
        // The pre-increment moves the shared loop index past the value. For
        // ["--port","9000","--tray"], "9000" is read at index 1 and the loop's i++ resumes at
        // index 2.
        return args[++i];
    }
}

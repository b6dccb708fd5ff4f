/*
 * Tests LaunchOptions.Parse. A full option list fills every field, leaving Tray false and Error
 * null. No arguments give port 8765. Help, an unknown option (even after a valid --tray), a flag
 * missing its value and a non-numeric port all come back as an Error string, not an exception.
 */
using BraveNex.FleetManager;

namespace BraveNex.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void ParsesOptionsHelpAndMistakes()
    {
        var o = LaunchOptions.Parse(new[] { "--port", "9000", "--config", "c.json", "--license", "k.license", "--no-browser", "--no-ui" });
        Assert.Equal((9000, "c.json", "k.license", true, true, false, null), (o.Port, o.ConfigPath, o.LicensePath, o.NoBrowser, o.NoUi, o.Tray, o.Error));
        Assert.Equal(8765, LaunchOptions.Parse(new string[0]).Port);
        Assert.Contains("--request-code", LaunchOptions.Parse(new[] { "--help" }).Error);
        Assert.Equal("Unknown option: --bogus", LaunchOptions.Parse(new[] { "--tray", "--bogus" }).Error);
        Assert.Equal("Missing value for --port", LaunchOptions.Parse(new[] { "--port" }).Error);
        Assert.NotNull(LaunchOptions.Parse(new[] { "--port", "eighty" }).Error);
    }
}

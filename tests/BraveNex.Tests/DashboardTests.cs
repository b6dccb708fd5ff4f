/*
 * Tests the dashboard HTTP server against a real listener on a free port. Start builds a
 * MonitorService and DashboardServer from a temp config. The first test checks an unlicensed
 * server's licence answer, its request guards and the shutdown path that fires onQuit. The second
 * checks that the page, favicon and logo are served with their content types.
 */
using System.Text.Json;
using BraveNex.Core.Dashboard;
using BraveNex.Core.Licensing;

namespace BraveNex.Tests;

public class DashboardTests
{
    /// <summary>
    /// Every call gets a new temp directory for the config. The licence data directory and machine
    /// fingerprint use ??=, so a caller that set its own keeps it. The config file is written only
    /// when JSON is given. Callers dispose the returned server.
    /// </summary>
    internal static (MonitorService monitor, DashboardServer server) Start(LicenseService licenses, string? configJson = null,
        Action? onQuit = null)
    {
        var dir = TestSupport.TempDir();
        if (configJson != null) File.WriteAllText(Path.Combine(dir, "ipsfm_config.json"), configJson);
        licenses.DataDirectoryOverride ??= TestSupport.TempDir();
        licenses.Fingerprints.Override ??= () => TestSupport.Machine("this-pc");
        var monitor = new MonitorService(Path.Combine(dir, "ipsfm_config.json"), licenses);
        var server = new DashboardServer(monitor, onQuit);
        server.Start(TestSupport.FreeTcpPort());
        return (monitor, server);
    }

    [Fact]
    public void UnlicensedServerAnswersLicenceGuardsRequestsAndQuits()
    {
        using var quit = new ManualResetEventSlim(false);
        var (_, server) = Start(new LicenseService(), onQuit: () => quit.Set());
        using var _ = server;
        var port = server.Port;

        Assert.Equal("""{"service":"ipsfm-dashboard"}""", TestSupport.Http(port, "GET", "/api/ping").body);
        var (status, body, _) = TestSupport.Http(port, "GET", "/api/license");
        Assert.Equal(200, status);
        using var lic = JsonDocument.Parse(body);
        Assert.False(lic.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("missing", lic.RootElement.GetProperty("code").GetString());
        Assert.StartsWith("IPSFM1.", lic.RootElement.GetProperty("request_code").GetString());

        // A Host header naming another site is refused with 403 even for ping. A POST with a
        // foreign Origin is also 403, a non-JSON content type gives 415, and malformed JSON gives
        // 400.
        Assert.Equal(403, TestSupport.Http(port, "GET", "/api/ping", host: "evil.example:" + port).status);
        Assert.Equal(403, TestSupport.Http(port, "POST", "/api/refresh", "{}", origin: "http://evil.example").status);
        Assert.Equal(415, TestSupport.Http(port, "POST", "/api/refresh", "{}", contentType: "text/plain").status);
        Assert.Equal(400, TestSupport.Http(port, "POST", "/api/refresh", "{oops").status);
        // Without a licence, scan start is refused with a body naming the missing licence file
        // (its status is not checked here).
        Assert.Contains("no license file", TestSupport.Http(port, "POST", "/api/scan/start", """{"range":"127.0.0.1"}""").body);
        Assert.Equal(400, TestSupport.Http(port, "POST", "/api/config", """{"printers":[]}""").status);

        // A shutdown with the wrong content type must not reach onQuit: Wait(500) returning false
        // shows the event stayed unset. The proper request answers {"ok":true} and must fire
        // onQuit within five seconds.
        Assert.Equal(415, TestSupport.Http(port, "POST", "/api/shutdown", "{}", contentType: "text/plain").status);
        Assert.False(quit.Wait(500));
        Assert.Equal("""{"ok":true}""", TestSupport.Http(port, "POST", "/api/shutdown", "{}").body);
        Assert.True(quit.Wait(5000));
    }

    [Fact]
    public void ServesThePageAndItsArt()
    {
        var (_, server) = Start(new LicenseService());
        using var _ = server;
        // Each of the three paths must answer 200 with its Content-Type in the response head and a
        // non-empty body.
        foreach (var (path, type) in new[] { ("/", "text/html"), ("/favicon.ico", "image/x-icon"), ("/logo.png", "image/png") })
        {
            var (status, body, head) = TestSupport.Http(server.Port, "GET", path);
            Assert.Equal(200, status);
            Assert.Contains("Content-Type: " + type, head);
            Assert.NotEmpty(body);
        }
        Assert.Contains("/api/status", TestSupport.Http(server.Port, "GET", "/").body);
    }
}

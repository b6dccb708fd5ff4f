using System.Text.Json;
using BraveNex.Core.Licensing;

namespace BraveNex.Tests;

[Collection("printer")]
public class MonitoringTests
{
    private readonly PrinterStandIn _printer;
    public MonitoringTests(PrinterStandIn printer) => _printer = printer;

    private static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;

    [Fact]
    public void SavedPrinterIsPolledTestedAndLoggedThroughTheApi()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService { BypassForTests = true });
        using var _ = server;
        new Thread(monitor.Run) { IsBackground = true }.Start();
        // Until the loop runs, WaitForPoll does not wait.
        Assert.True(SpinWait.SpinUntil(() => monitor.LoopRunning, 5000));
        var port = server.Port;

        var printer = $$"""{"name":"Lab printer","host":"127.0.0.1","port":{{_printer.Port}},"version":"2c","community":"public","timeout":1,"retries":1}""";
        var saved = TestSupport.Http(port, "POST", "/api/config", $$"""{"printers":[{{printer}}],"log_raw_snmp":true}""");
        Assert.Equal(200, saved.status);
        Assert.Equal(200, TestSupport.Http(port, "POST", "/api/refresh", "{}").status);

        var status = Json(TestSupport.Http(port, "GET", "/api/status").body);
        var p = status.GetProperty("printers")[0];
        Assert.Equal(("LOW", true), (p.GetProperty("status").GetString(), p.GetProperty("ok").GetBoolean()));
        Assert.Equal(3, p.GetProperty("supplies").GetArrayLength());
        Assert.Equal("Cyan Toner", p.GetProperty("supplies")[1].GetProperty("description").GetString());
        var summary = status.GetProperty("summary");
        Assert.Equal((1, 1, 1, 0), (summary.GetProperty("total").GetInt32(), summary.GetProperty("attention").GetInt32(),
            summary.GetProperty("low").GetInt32(), summary.GetProperty("offline").GetInt32()));
        Assert.Contains(status.GetProperty("events").EnumerateArray(), e => e.GetProperty("message").GetString() == "Lab printer: Cyan Toner LOW (12%)");

        var tested = TestSupport.Http(port, "POST", "/api/test", $$"""{"printer":{{printer}}}""");
        Assert.Equal(200, tested.status);
        var log = Json(tested.body).GetProperty("diagnostic_log").GetString()!;
        Assert.Equal("LOW", Json(tested.body).GetProperty("status").GetString());
        var served = TestSupport.Http(port, "GET", "/api/snmp-log?name=" + Path.GetFileName(log));
        Assert.Equal(200, served.status);
        Assert.Contains("GETBULK", served.body);
        Assert.Equal(404, TestSupport.Http(port, "GET", "/api/snmp-log?name=../" + Path.GetFileName(log)).status);
        monitor.Stop.Cancel();
    }

    [Fact]
    public void ScanFindsThePrinterAndMarksItOnceAdded()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService { BypassForTests = true },
            $$"""{"printers":[{"host":"127.0.0.1","port":{{_printer.Port}}}]}""");
        using var _ = server;
        monitor.PollOnce();
        var start = TestSupport.Http(server.Port, "POST", "/api/scan/start",
            $$"""{"range":"127.0.0.1","port":{{_printer.Port}},"community":"public","version":"2c","timeout_ms":1000}""");
        Assert.Equal(200, start.status);

        JsonElement scan;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        do
        {
            Thread.Sleep(100);
            scan = Json(TestSupport.Http(server.Port, "GET", "/api/scan").body);
        } while (!scan.GetProperty("done").GetBoolean() && DateTime.UtcNow < deadline);

        var hit = Assert.Single(scan.GetProperty("found").EnumerateArray());
        Assert.Equal(("127.0.0.1", "Test Color MFP C300", "BNX0001234", true),
            (hit.GetProperty("host").GetString(), hit.GetProperty("model").GetString(), hit.GetProperty("serial").GetString(),
             hit.GetProperty("alreadyAdded").GetBoolean()));
    }
}

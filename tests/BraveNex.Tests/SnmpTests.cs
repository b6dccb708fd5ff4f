using System.Net;
using System.Net.Sockets;
using BraveNex.Core.Snmp;
using Lextm.SharpSnmpLib;

namespace BraveNex.Tests;

[Collection("printer")]
public class SnmpTests
{
    private readonly PrinterStandIn _printer;
    public SnmpTests(PrinterStandIn printer) => _printer = printer;

    [Theory]
    [InlineData("1")]
    [InlineData("2c")]
    public void QueryReadsAndClassifiesTheSupplies(string version)
    {
        var report = new SnmpPrinterClient().Query(_printer.Printer(version));

        Assert.True(report.Ok, report.Error);
        Assert.Equal(("LOW", 1), (report.Status, report.Severity));
        Assert.Equal("BraveNex Test Printer C300", report.Info["sys_descr"]);
        Assert.Equal("Test Color MFP C300", report.Info["model"]);
        Assert.Equal("BNX0001234", report.Info["serial"]);
        Assert.Collection(report.Supplies,
            s => Assert.Equal(("Black Toner", "black", 80.0, "OK", "toner"), (s.Description, s.Colorant, s.Percent, s.Status, s.Type)),
            s => Assert.Equal(("Cyan Toner", "cyan", 12.0, "LOW", 1), (s.Description, s.Colorant, s.Percent, s.Status, s.Severity)),
            s => Assert.Equal(("Waste Toner Box", true, 75.0, "full", "OK", "receptacle"), (s.Description, s.IsReceptacle, s.Percent, s.PercentMeaning, s.Status, s.SupplyClass)));
    }

    [Fact]
    public void QueryManyKeepsOrderAndReportsSilentPrinters()
    {
        var silent = _printer.Printer();
        silent.Port = TestSupport.FreeUdpPort();
        silent.Retries = 0;
        var reports = new SnmpPrinterClient().QueryMany(new[] { silent, _printer.Printer() });

        Assert.Equal(new[] { silent.Port, _printer.Port }, reports.Select(r => r.Port));
        Assert.False(reports[0].Ok);
        Assert.Equal("ERROR", reports[0].Status);
        // 127.0.0.1 refuses TCP 80/443 and so counts as up but silent on SNMP, unless that refusal
        // takes longer than the code's 200 ms TCP check on a busy machine.
        Assert.Matches("did not answer SNMP on UDP " + silent.Port + "|^No response: printer is offline", reports[0].Error);
        Assert.True(reports[1].Ok);
    }

    [Fact]
    public void ALateReplyToATimedOutGetIsNotTakenForTheNextOne()
    {
        // A relay in front of the printer holds the first request until the second comes, then
        // passes both on and sends both replies back, the late one first.
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var agent = new UdpClient();
        agent.Connect(IPAddress.Loopback, _printer.Port);
        var relaying = Task.Run(() =>
        {
            IPEndPoint? client = null;
            foreach (var request in new[] { relay.Receive(ref client), relay.Receive(ref client) })
            {
                agent.Send(request, request.Length);
                IPEndPoint? from = null;
                var reply = agent.Receive(ref from);
                relay.Send(reply, reply.Length, client);
            }
        });
        using var session = new SnmpSession(_printer.Printer(), (IPEndPoint)relay.Client.LocalEndPoint, VersionCode.V2,
            new OctetString("public"), null, null, 300, 1, new SnmpPacketLog());

        Assert.Equal("timeout", Assert.Throws<SnmpQueryException>(() => session.Get("1.3.6.1.2.1.1.1.0")).Message);
        Assert.Equal("BNX0001234", session.Get("1.3.6.1.2.1.43.5.1.1.17.1"));
        relaying.Wait();
    }

    [Fact]
    public void ProbePrintsBothWalksAndFailsOnASilentPort()
    {
        var dir = TestSupport.TempDir();
        foreach (var v in new[] { "--v2c", "--v1" })
        {
            var ok = SnmpProbeRunner.Run(new[] { "127.0.0.1", "public", v, "--port", _printer.Port.ToString(), "--timeout", "1" }, TextWriter.Null, dir);
            Assert.Equal(0, ok.ExitCode);
            Assert.Contains("sysDescr) = BraveNex Test Printer C300", ok.Output);
            Assert.Contains("GETNEXT: 21 varbind(s).", ok.Output);
            Assert.Contains("(level 1.2) = 12", ok.Output);
            Assert.True(File.Exists(ok.LogPath));
        }
        Assert.Contains("GETBULK skipped (SNMPv1)", SnmpProbeRunner.Run(new[] { "127.0.0.1", "--v1", "--port", _printer.Port.ToString() }, TextWriter.Null, dir).Output);

        var failed = SnmpProbeRunner.Run(new[] { "127.0.0.1", "--port", TestSupport.FreeUdpPort().ToString(), "--timeout", "0.3", "--retries", "0" }, TextWriter.Null, dir);
        Assert.Equal(1, failed.ExitCode);
        Assert.Contains("FAILED", failed.Summary);
        Assert.Equal(2, SnmpProbeRunner.Run(new[] { "--port" }, TextWriter.Null, dir).ExitCode);
    }
}

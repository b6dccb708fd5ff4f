using System.Text.Json;
using BraveNex.Core.Licensing;
using BraveNex.Core.Snmp;

namespace BraveNex.Tests;

[Collection("printer")]
public class SnmpV3Tests
{
    private readonly PrinterStandIn _printer;
    public SnmpV3Tests(PrinterStandIn printer) => _printer = printer;

    private PrinterConfig V3(string user, string auth = "SHA", string authKey = "authpass1", string priv = "AES", string privKey = "privpass1")
    {
        var pc = _printer.Printer("3");
        pc.User = user;
        pc.AuthProto = auth;
        pc.AuthKey = authKey;
        pc.PrivProto = priv;
        pc.PrivKey = privKey;
        return pc;
    }

    [Theory]
    [InlineData("v3noauth", "SHA", "", "AES", "")]
    [InlineData("v3md5", "MD5", "authpass1", "AES", "")]
    [InlineData("v3md5des", "MD5", "authpass1", "DES", "privpass1")]
    [InlineData("v3shaaes", "SHA", "authpass1", "AES", "privpass1")]
    [InlineData("v3sha224", "SHA224", "authpass1", "AES192", "privpass1")]
    [InlineData("v3sha256", "SHA256", "authpass1", "AES256", "privpass1")]
    [InlineData("v3sha384", "SHA384", "authpass1", "AES128", "privpass1")]
    [InlineData("v3sha512", "SHA512", "authpass1", "DES", "privpass1")]
    [InlineData("v3md5aes256", "MD5", "authpass1", "AES256", "privpass1")]
    public void QueryReadsSuppliesForEveryProtocolPair(string user, string auth, string authKey, string priv, string privKey)
    {
        var report = new SnmpPrinterClient().Query(V3(user, auth, authKey, priv, privKey));
        Assert.True(report.Ok, report.Error);
        Assert.Equal(("LOW", 3, "BNX0001234"), (report.Status, report.Supplies.Count, report.Info["serial"]));
    }

    [Theory]
    [InlineData("v3shaaes", "wrong-auth", "privpass1", "SNMPv3 authentication failed")]
    // net-snmp drops a request it cannot decrypt (no decryptionError report), so the printer looks silent.
    [InlineData("v3shaaes", "authpass1", "wrong-priv", "(Printer is on the network but did not answer SNMP|No response)")]
    [InlineData("nobody", "authpass1", "privpass1", "SNMPv3 user 'nobody' is not known to the printer")]
    [InlineData("v3shaaes", "", "privpass1", "Configuration error: SNMPv3 privacy needs an auth protocol")]
    public void WrongCredentialsGiveTheCodesMessages(string user, string authKey, string privKey, string message)
    {
        var report = new SnmpPrinterClient().Query(V3(user, authKey: authKey, privKey: privKey));
        Assert.False(report.Ok);
        Assert.Matches("^" + message, report.Error);
    }

    [Fact]
    public void SavedV3PrinterIsPolledAndItsKeysStayMasked()
    {
        var (monitor, server) = DashboardTests.Start(new LicenseService { BypassForTests = true });
        using var _ = server;
        var port = server.Port;
        var printer = $$"""{"host":"127.0.0.1","port":{{_printer.Port}},"version":"3","user":"v3sha256","auth_proto":"SHA256","priv_proto":"AES256","timeout":1""";
        Assert.Equal(200, TestSupport.Http(port, "POST", "/api/config", $$"""{"printers":[{{printer}},"auth_key":"authpass1","priv_key":"privpass1"}]}""").status);

        var config = JsonDocument.Parse(TestSupport.Http(port, "GET", "/api/config").body).RootElement.GetProperty("printers")[0];
        Assert.Equal(("__unchanged__", "__unchanged__"), (config.GetProperty("auth_key").GetString(), config.GetProperty("priv_key").GetString()));
        Assert.Equal(200, TestSupport.Http(port, "POST", "/api/config",
            $$"""{"printers":[{{printer}},"_orig":0,"auth_key":"__unchanged__","priv_key":"__unchanged__"}]}""").status);

        monitor.PollOnce();
        var status = JsonDocument.Parse(TestSupport.Http(port, "GET", "/api/status").body).RootElement.GetProperty("printers")[0];
        Assert.True(status.GetProperty("ok").GetBoolean(), status.GetProperty("error").ToString());
        Assert.Equal(3, status.GetProperty("supplies").GetArrayLength());
    }
}

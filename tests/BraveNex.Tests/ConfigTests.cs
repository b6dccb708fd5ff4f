/*
 * Tests FleetConfigStore in two steps. First, one printer plus global settings are saved and
 * loaded back. Then MergeSecrets takes printer entries as the UI sends them: an entry whose keys
 * are the mask "__unchanged__" gets the stored secrets of the printer at its "_orig" index. A
 * table of invalid entries must each make MergeSecrets throw ArgumentException with a given
 * fragment in the message.
 */
using System.Text.Json;
using BraveNex.Core.Config;
using BraveNex.Core.Snmp;

namespace BraveNex.Tests;

public class ConfigTests
{
    [Fact]
    public void SaveLoadAndSecretMergeKeepStoredKeys()
    {
        var path = Path.Combine(TestSupport.TempDir(), "ipsfm_config.json");
        FleetConfigStore.Save(path, new FleetConfig
        {
            Printers = { new PrinterConfig { Host = "10.0.0.5", Name = "Hall", Version = "3", User = "ops", AuthKey = "a-secret", PrivKey = "p-secret" } },
            RefreshMinutes = 30, Notifications = false, LogRawSnmp = true,
        });
        var loaded = FleetConfigStore.Load(path);
        var p = Assert.Single(loaded.Printers);
        // The saved printer set no port, protocols, timeout or retries, so the loaded values show
        // the defaults: port 161, SHA, AES, timeout 3.0 and 1 retry.
        Assert.Equal(("Hall", 161, "3", "a-secret", "SHA", "AES", 3.0, 1), (p.Name, p.Port, p.Version, p.AuthKey, p.AuthProto, p.PrivProto, p.Timeout, p.Retries));
        Assert.Equal((30, false, true), (loaded.RefreshMinutes, loaded.Notifications, loaded.LogRawSnmp));

        // The UI sends the masks back, with the host edited: _orig still finds the stored keys.
        using var ui = JsonDocument.Parse("""[{"_orig":0,"host":"10.0.0.6","version":"v3","user":"ops","auth_key":"__unchanged__","priv_key":"__unchanged__"},{"host":"10.0.0.7","version":"2"}]""");
        var merged = FleetConfigStore.MergeSecrets(loaded.Printers, ui.RootElement);
        // The UI's "v3" comes back as "3", and both masked keys resolve to the stored secrets even
        // though the host changed.
        Assert.Equal(("10.0.0.6", "3", "a-secret", "p-secret"), (merged[0].Host, merged[0].Version, merged[0].AuthKey, merged[0].PrivKey));
        // An entry without "_orig" has no stored printer to take secrets from. Its version "2"
        // becomes "2c", it gets the community "public", and its auth key stays empty.
        Assert.Equal(("2c", "public", ""), (merged[1].Version, merged[1].Community, merged[1].AuthKey));
    }

    [Theory]
    [InlineData("""{"host":" "}""", "host is required")]
    [InlineData("""{"host":"h","port":70000}""", "port")]
    [InlineData("""{"host":"h","version":"4"}""", "version")]
    [InlineData("""{"host":"h","timeout":0}""", "timeout")]
    [InlineData("""{"host":"h","retries":-1}""", "retries")]
    [InlineData("""{"host":"h","version":"3","user":""}""", "user")]
    [InlineData("""{"host":"h","version":"3","auth_proto":"SHA1"}""", "auth protocol")]
    [InlineData("""{"host":"h","version":"3","priv_proto":"3DES"}""", "privacy protocol")]
    public void MergeRejectsPrintersThatCannotBeQueried(string entry, string message)
    {
        // Each case is wrapped in a one-element array and merged against an empty stored list.
        // Only part of the message is checked: for example, port 70000 is above 65535, timeout 0
        // and retries -1 are out of range, and "SHA1" and "3DES" are not accepted protocol names.
        using var ui = JsonDocument.Parse("[" + entry + "]");
        Assert.Contains(message, Assert.Throws<ArgumentException>(() =>
            FleetConfigStore.MergeSecrets(new List<PrinterConfig>(), ui.RootElement)).Message);
    }
}

using BraveNex.Core.Licensing;

namespace BraveNex.Tests;

public class LicensingTests
{
    [Fact]
    public void RequestCodeRoundTripsThroughParse()
    {
        var svc = new LicenseService();
        var code = svc.BuildRequestCode(TestSupport.Machine("pc-a"));
        Assert.StartsWith(LicenseService.RequestCodePrefix + ".", code);
        var parsed = svc.ParseRequestCode(code);
        Assert.Equal(TestSupport.Machine("pc-a").Components["board_uuid"], parsed["components"].GetProperty("board_uuid").GetString());
        Assert.ThrowsAny<Exception>(() => svc.ParseRequestCode("IPSFM1.not-base64!"));
    }

    [Fact]
    public void IssuedLicenceVerifiesOnlyWithItsKeyOnItsMachineBeforeExpiry()
    {
        var dir = TestSupport.TempDir();
        var key = LicenseCrypto.GeneratePrivate();
        File.WriteAllText(Path.Combine(dir, "key.pem"), LicenseCrypto.WritePrivatePem(key));
        var code = new LicenseService().BuildRequestCode(TestSupport.Machine("pc-a"));
        var warning = new StringWriter();
        var licencePath = Path.Combine(dir, "ipsfm_key.license");

        // Not one of the embedded keys: the issuer warns, writes the file, and its own re-check fails.
        var issue = Assert.Throws<InvalidOperationException>(() => LicenseIssuer.Issue(new IssueRequest
        {
            Customer = "Lab", MaxPrinters = 5, Expires = "2030-01-31", RequestCode = code,
            PrivateKeyPath = Path.Combine(dir, "key.pem"), OutPath = licencePath,
        }, warning));
        Assert.Contains("verify FAILED", issue.Message);
        Assert.Contains("does NOT match", warning.ToString());

        LicenseService Service(string machine, DateTimeOffset now) => new()
        {
            PublicKeysOverride = new[] { LicenseCrypto.PublicRaw(key) },
            DataDirectoryOverride = TestSupport.TempDir(),
            UtcNow = () => now,
            Fingerprints = { Override = () => TestSupport.Machine(machine) },
        };

        var info = Service("pc-a", new DateTimeOffset(2029, 6, 1, 0, 0, 0, TimeSpan.Zero)).Require(licencePath, 5);
        Assert.Equal(("Lab", 5, 4), (info.Customer, info.MaxPrinters, info.Matches));
        Assert.Equal(new[] { "dashboard", "cli" }, info.Features);

        Assert.Equal("over_limit", Assert.Throws<LicenseException>(() =>
            Service("pc-a", new DateTimeOffset(2029, 6, 1, 0, 0, 0, TimeSpan.Zero)).Require(licencePath, 6)).Code);
        Assert.Equal("wrong_machine", Assert.Throws<LicenseException>(() =>
            Service("pc-b", new DateTimeOffset(2029, 6, 1, 0, 0, 0, TimeSpan.Zero)).LoadAndVerify(licencePath)).Code);
        Assert.Equal("expired", Assert.Throws<LicenseException>(() =>
            Service("pc-a", new DateTimeOffset(2030, 2, 1, 0, 0, 0, TimeSpan.Zero)).LoadAndVerify(licencePath)).Code);
        Assert.Equal("invalid", Assert.Throws<LicenseException>(() => new LicenseService
        {
            DataDirectoryOverride = TestSupport.TempDir(), Fingerprints = { Override = () => TestSupport.Machine("pc-a") },
        }.LoadAndVerify(licencePath)).Code);
    }
}

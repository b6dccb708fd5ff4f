/*
 * Turns an operator's IssueRequest and a customer's request code into a signed license file. Issue
 * checks the printer limit and keeps only known, non-empty fingerprint components from the parsed
 * code. It normalizes the expiry and the features, loads the private key, and warns when the key's
 * public half is not a trusted key. The claims are written with Utf8JsonWriter, and their
 * canonical bytes are signed. The same properties plus a trailing signature go into an indented
 * file. That file is then loaded through LicenseService with a fingerprint override taken from the
 * request code, so it is checked against the requesting machine instead of the issuing one.
 */
using System.Globalization;
using System.Text.Json;
using BraveNex.Core.Canonical;

namespace BraveNex.Core.Licensing;

/// <summary>
/// Builds a machine-locked license non-interactively. Used by the Admin
/// Tool after a customer pastes a request code; the operator supplies the
/// license fields; we sign with the Admin private key and write
/// the license file next to the Admin binary.
/// </summary>
public static class LicenseIssuer
{
    /// <summary>Filesystem-safe folder name for a customer (e.g. ACME-Corp).</summary>
    public static string SafeCustomerFolder(string customer)
    {
        // Each run of characters other than letters, digits, dot, underscore or hyphen becomes one
        // hyphen, then leading and trailing hyphens and dots are trimmed. For example, "ACME
        // Corp!" becomes "ACME-Corp-" and then "ACME-Corp". Null input, or input that trims to
        // nothing such as "!!", yields "customer".
        string s = System.Text.RegularExpressions.Regex.Replace(customer ?? "", @"[^A-Za-z0-9._-]+", "-").Trim('-', '.');
        return s.Length > 0 ? s : "customer";
    }

    /// <summary>
    /// Each customer gets its own folder under licenses, and the file name is the same one
    /// LicenseService.DefaultLicensePath looks for beside the program.
    /// </summary>
    public static string DefaultOutPath(string appDirectory, string customer)
        => Path.Combine(appDirectory, "licenses", SafeCustomerFolder(customer), "ipsfm_key.license");

    public static string DefaultPrivateKeyPath(string appDirectory)
        => Path.Combine(appDirectory, "keys", "license_private_key.pem");

    /// <summary>
    /// Full end-to-end: parse the request code, build the claims, canonicalize,
    /// sign, write to disk, then verify the result. Throws
    /// InvalidOperationException on failure with a friendly message.
    /// </summary>
    public static IssueResult Issue(IssueRequest req, TextWriter? warning = null)
    {
        // The limit must lie in 1..250. 250 is the same product cap EnforceMaxPrinters applies
        // when the license is loaded.
        if (req.MaxPrinters < 1) throw new InvalidOperationException("max printers must be >= 1");
        if (req.MaxPrinters > 250)
            throw new InvalidOperationException(FleetLimits.IssueLimitMessage());

        var svc = new LicenseService();
        Dictionary<string, JsonElement> parsed;
        // Any parse failure (wrong prefix, bad base64 or JSON, wrong version, no components) is
        // rethrown as InvalidOperationException with the original message, so callers catch one
        // exception type.
        try { parsed = svc.ParseRequestCode(req.RequestCode); }
        catch (Exception e) { throw new InvalidOperationException(e.Message); }

        var comps = new Dictionary<string, string>(StringComparer.Ordinal);
        if (parsed.TryGetValue("components", out var cel) && cel.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in cel.EnumerateObject())
            {
                // Names not in FingerprintComponents.Order are skipped, as are non-string and
                // empty values, so comps holds only usable identifiers.
                if (Array.IndexOf(FingerprintComponents.Order, p.Name) < 0) continue;
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                string v = p.Value.GetString() ?? "";
                if (v.Length == 0) continue;
                comps[p.Name] = v;
            }
        }
        // Fewer than two usable components is refused here, before any key is read or any file
        // written. For example, a code with one known component and one unknown name gives a count
        // of 1.
        if (comps.Count < 2)
            throw new InvalidOperationException(
                $"request code only has {comps.Count} fingerprint component(s); need at least 2 for a robust lock.");

        // Normalize expires (null or string only).
        string? expires = req.Expires;
        // Blank, "perpetual" and "none" (in any case) all become null, which is written as JSON
        // null and read back by ParseExpiry as perpetual.
        if (string.IsNullOrWhiteSpace(expires)
            || expires.Equals("perpetual", StringComparison.OrdinalIgnoreCase)
            || expires.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            expires = null;
        }
        else
        {
            // Must parse: YYYY-MM-DD or ISO next.
            try
            {
                // A 10-character value must be exactly yyyy-MM-dd, and anything else is parsed as
                // a full timestamp with Z turned into +00:00. The parsed value is discarded: only
                // validity is checked, and the original string is what gets signed.
                if (expires.Length == 10)
                    DateTime.ParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                    DateTimeOffset.Parse(expires.Replace("Z", "+00:00"), CultureInfo.InvariantCulture);
            }
            catch (Exception e) { throw new InvalidOperationException($"bad expiry value {expires}: {e.Message}"); }
        }

        // Features list.
        var features = (req.Features ?? "dashboard,cli")
            .Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
        // A null Features uses "dashboard,cli". Entries are trimmed and blanks dropped, and if
        // nothing is left (e.g. ", ,") the default pair is restored.
        if (features.Count == 0) features = new List<string> { "dashboard", "cli" };

        // Only a JSON true counts as a VM flag, and a missing or non-string platform becomes an
        // empty string.
        bool vm = parsed.TryGetValue("vm", out var vmel) && vmel.ValueKind == JsonValueKind.True;
        string platform = parsed.TryGetValue("platform", out var pel) && pel.ValueKind == JsonValueKind.String
            ? pel.GetString() ?? ""
            : "";

        // A blank PrivateKeyPath falls back to keys/license_private_key.pem under the app
        // directory.
        string privPath = string.IsNullOrWhiteSpace(req.PrivateKeyPath)
            ? DefaultPrivateKeyPath(req.AppDirectory)
            : req.PrivateKeyPath;
        if (!File.Exists(privPath))
            throw new InvalidOperationException(
                $"No private key at {privPath}. Place license_private_key.pem next to the admin program (keys folder) or choose the file.");

        var priv = LicenseCrypto.LoadPrivatePem(privPath);
        byte[] rawPub = LicenseCrypto.PublicRaw(priv);

        // Detect mismatch.
        bool trusted = LicenseCrypto.TrustedPublicKeys().Any(k => rawPub.AsSpan().SequenceEqual(k));
        // The key's raw public bytes are compared with each trusted key. With no match, issuing
        // still goes on, but the warning goes to the optional writer and into the result. The
        // verify step below then throws, because LoadAndVerify checks against those same trusted
        // keys.
        string keyMismatchWarning = "";
        if (!trusted)
        {
            keyMismatchWarning =
                $"this private key does NOT match either public key embedded in BraveNex Fleet Manager.\n" +
                $"  key file:  {LicenseCrypto.HexLower(rawPub)}\n" +
                $"  manual:    cfa6c56a89b3dec14dfcb16ef53aeabe3c6c75ac449d43b8249957ba26580ab6\n" +
                $"  website:   12f9f1e2f01217fef5f8e2abfc4ddf18a3ec4f725d768ba29f6629c6059bb348\n" +
                $"Licenses you sign now will be REJECTED by the current app build. Use a private key that matches one of the embedded public keys.";
            if (warning is not null) warning.WriteLine("WARNING: " + keyMismatchWarning);
        }

        // The issue time is in UTC to the second with a literal Z, formatted invariantly.
        string issued = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        // Build the claims dict as canonical-ready JSON bytes. Here we just hand
        // Utf8JsonWriter what we have.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", 1);
            w.WriteString("customer", req.Customer);
            w.WriteString("issued", issued);
            if (expires is null) w.WriteNull("expires");
            else w.WriteString("expires", expires);
            w.WriteNumber("max_printers", req.MaxPrinters);
            w.WritePropertyName("features");
            w.WriteStartArray();
            foreach (var f in features) w.WriteStringValue(f);
            w.WriteEndArray();
            w.WritePropertyName("fingerprint");
            w.WriteStartObject();
            // Components are written in FingerprintComponents.Order sequence, not in the order
            // they came in the request code.
            foreach (var name in FingerprintComponents.Order)
                if (comps.TryGetValue(name, out var val)) w.WriteString(name, val);
            w.WriteEndObject();
            w.WriteBoolean("vm_flagged", vm);
            w.WriteString("platform_at_request", platform);
            // Optional license id + issuer tag for the online check.
            // Skipped when empty.
            if (!string.IsNullOrWhiteSpace(req.LicenseId)) w.WriteString("license_id", req.LicenseId.Trim());
            if (!string.IsNullOrWhiteSpace(req.Issuer)) w.WriteString("issuer", req.Issuer.Trim());
            w.WriteEndObject();
        }
        string claimsJson = System.Text.Encoding.UTF8.GetString(ms.ToArray());
        using var doc = JsonDocument.Parse(claimsJson);
        // The signature covers the canonical form of the claims, not the writer's bytes. Because
        // VerifySignature rebuilds canonical bytes from the file without its signature, the file's
        // indentation and layout do not affect verification.
        byte[] canonical = CanonicalJson.GetBytes(CanonicalJson.Parse(claimsJson), ensureAscii: false);
        byte[] sig = LicenseCrypto.Sign(canonical, priv);

        // Reserialize with the signature added at the end. The on-disk file is a
        // wrapper, not what gets signed.
        using var outMs = new MemoryStream();
        using (var w = new Utf8JsonWriter(outMs, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // Every claim is copied as parsed, so the file holds exactly the signed properties,
            // with signature appended last.
            foreach (var p in doc.RootElement.EnumerateObject()) p.WriteTo(w);
            w.WriteString("signature", LicenseCrypto.B64UrlEncode(sig));
            w.WriteEndObject();
        }
        string fileContents = System.Text.Encoding.UTF8.GetString(outMs.ToArray()) + "\n";

        string outPath = string.IsNullOrWhiteSpace(req.OutPath)
            ? DefaultOutPath(req.AppDirectory, req.Customer)
            : req.OutPath;
        // The parent folder is created if needed, and an existing file at outPath is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        File.WriteAllText(outPath, fileContents);

        // Verify immediately so the operator can't ship a signature that won't load.
        string verifyMsg = "OK";
        // While the override is set, LoadAndVerify receives a fingerprint rebuilt from the request
        // code: every kept component is marked present, the VM flag and reason are taken from the
        // code, and an empty platform is given as "win32".
        var origOverride = svc.Fingerprints.Override;
        svc.Fingerprints.Override = () =>
        {
            var fp = new Fingerprint
            {
                Components = new Dictionary<string, string>(comps, StringComparer.Ordinal),
                RawPresent = comps.Keys.ToDictionary(k => k, _ => true, StringComparer.Ordinal),
                IsVm = vm,
                VmReason = parsed.TryGetValue("vm_reason", out var vmr) && vmr.ValueKind == JsonValueKind.String
                    ? vmr.GetString() ?? "" : "",
                Platform = platform.Length == 0 ? "win32" : platform,
            };
            return fp;
        };
        try
        {
            // This runs the full load path, so the expiry and clock checks run against this
            // machine's clock and may write the last-seen file in this machine's data directory.
            var info = svc.LoadAndVerify(outPath);
            verifyMsg = $"OK (matched {info.Matches}/{info.Required})";
        }
        catch (LicenseException e)
        {
            // Only LicenseException is turned into this message; the written file stays on disk.
            throw new InvalidOperationException($"license written but verify FAILED: {e.Message}");
        }
        finally
        {
            // Restored in finally, so the collector gets its previous override back even when
            // verification throws.
            svc.Fingerprints.Override = origOverride;
        }

        return new IssueResult
        {
            Path = outPath,
            Customer = req.Customer,
            MaxPrinters = req.MaxPrinters,
            ExpiresDisplay = expires ?? "perpetual",
            Components = string.Join(", ", comps.Keys),
            VmFlagged = vm,
            VerifyMessage = verifyMsg,
            KeyMismatch = !trusted,
            KeyMismatchDetail = keyMismatchWarning,
        };
    }
}

/// <summary>
/// Summary of one issue; Components is the kept component names joined with ", ".
/// </summary>
public sealed class IssueResult
{
    public string Path { get; init; } = "";
    public string Customer { get; init; } = "";
    public int MaxPrinters { get; init; }
    public string ExpiresDisplay { get; init; } = "perpetual";
    public string Components { get; init; } = "";
    public bool VmFlagged { get; init; }
    public string VerifyMessage { get; init; } = "";
    public bool KeyMismatch { get; init; }
    public string KeyMismatchDetail { get; init; } = "";
}

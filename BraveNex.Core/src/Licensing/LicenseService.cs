/*
 * Verifies and enforces a machine-locked license and builds the request codes customers send to
 * get one. A request code is the prefix, a dot and base64url of canonical fingerprint JSON, and
 * ParseRequestCode reverses that. LoadAndVerify checks the format version and the signature over
 * the canonical JSON without its signature property. It then matches the machine fingerprint and
 * checks expiry against a last-seen time kept in a per-user data directory. Finally it reads the
 * remaining claims into LicenseInfo and applies stored online-check state. Require adds the
 * printer cap and a one-time VM warning, and Status turns LicenseException into a readout
 * dictionary.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraveNex.Core.Canonical;

namespace BraveNex.Core.Licensing;

/// <summary>Thrown when license verification fails. Distinguishes missing/expired from wrong-machine.</summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// Codes produced here are "invalid" (the default), "missing", "wrong_machine", "expired",
    /// "clock_rollback" and "over_limit"; Status passes the code through to its readout.
    /// </summary>
    public string Code { get; }
    public LicenseException(string message, string code = "invalid") : base(message) => Code = code;
}

/// <summary>
/// Built only by LoadAndVerify. The online fields use set rather than init, so they can be filled
/// in after construction.
/// </summary>
public sealed class LicenseInfo
{
    public string Customer { get; init; } = "";
    public int MaxPrinters { get; init; }
    public string Expires { get; init; } = "perpetual";
    public List<string> Features { get; init; } = new();
    public Dictionary<string, string> Fingerprint { get; init; } = new(StringComparer.Ordinal);
    public string Issued { get; init; } = "";
    public bool VmFlaggedAtIssue { get; init; }
    public string Path { get; init; } = "";
    public int Matches { get; init; }
    public int Required { get; init; }
    public List<string> MatchedComponents { get; init; } = new();
    public bool CurrentIsVm { get; init; }
    public string CurrentVmReason { get; init; } = "";
    public bool Perpetual { get; init; }
    public string? LicenseId { get; init; }
    public string? Issuer { get; init; }
    /// <summary>Online-check result.</summary>
    public OnlineCheckTier OnlineTier { get; set; }
    public string? OnlineMessage { get; set; }
    public bool Limited { get; set; }

    /// <summary>
    /// The lists are copied, so changes to the returned dictionary do not reach this object. "ok"
    /// is always true because a failure never produces a LicenseInfo, and online_tier is the
    /// lowercased enum name.
    /// </summary>
    public Dictionary<string, object?> AsPublicDict() => new()
    {
        ["customer"] = Customer,
        ["max_printers"] = MaxPrinters,
        ["expires"] = Expires,
        ["perpetual"] = Perpetual,
        ["features"] = Features.ToList(),
        ["issued"] = Issued,
        ["matches"] = Matches,
        ["required"] = Required,
        ["matched_components"] = MatchedComponents.ToList(),
        ["vm_flagged"] = CurrentIsVm,
        ["vm_reason"] = CurrentVmReason,
        ["path"] = Path,
        ["ok"] = true,
        ["license_id"] = LicenseId,
        ["issuer"] = Issuer,
        ["online_tier"] = OnlineTier.ToString().ToLowerInvariant(),
        ["online_message"] = OnlineMessage,
        ["limited"] = Limited,
        ["activate_url"] = "https://licensing.example/activate/",
    };
}

/// <summary>
/// Loads, verifies, and enforces the BraveNex Fleet Manager license.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// A request code is this prefix, a dot, then the base64url payload.
    /// </summary>
    public const string RequestCodePrefix = "IPSFM1";
    /// Anti-rollback tolerance (1h).
    public const int ClockToleranceSeconds = 3600;
    /// <summary>
    /// The file holding the rollback high-water mark, under DataDirectory().
    /// </summary>
    public const string LastSeenFileName = "ipsfm_last_seen.json";

    /// <summary>
    /// Static, so it affects every instance; when true, both bypass paths below are ignored.
    /// </summary>
    public static bool IsShippedBuild { get; set; }

    /// <summary>
    /// LicenseIssuer swaps this collector's Override to verify against a fingerprint from a request
    /// code.
    /// </summary>
    public FingerprintCollector Fingerprints { get; } = new FingerprintCollector();

    /// For unit tests: pin the verification key.
    public byte[]? PublicKeyOverride { get; set; }

    /// For unit tests: pin an ordered set of trusted license keys.
    public IReadOnlyList<byte[]>? PublicKeysOverride { get; set; }

    public bool BypassForTests { get; set; }

    /// For unit tests: isolate the machine-global return-validation state.
    public string? DataDirectoryOverride { get; set; }

    public OnlineLicenseClient Online { get; } = new OnlineLicenseClient();

    /// Injectable clock for tests (default DateTimeOffset.UtcNow). Used for the
    /// anti-rollback high-water-mark check and expiry evaluation.
    public Func<DateTimeOffset>? UtcNow { get; set; }

    /// Where warnings (not errors) get reported — e.g. running on a virtual
    /// machine. Set by the caller (a dashboard log sink, a CLI stderr writer, …).
    /// If null, the warning is simply discarded (tests can observe it by setting this).
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Per instance, so Require logs the VM warning at most once for each service object.
    /// </summary>
    private bool _vmWarned;

    /// <summary>
    /// IPSFM_LICENSE_PATH, when non-blank, wins over any directory; otherwise the file sits in the
    /// given directory or AppContext.BaseDirectory.
    /// </summary>
    public string DefaultLicensePath(string? appDirectory = null)
    {
        var envPath = Environment.GetEnvironmentVariable("IPSFM_LICENSE_PATH");
        if (!string.IsNullOrWhiteSpace(envPath)) return envPath;
        return Path.Combine(appDirectory ?? AppContext.BaseDirectory, "ipsfm_key.license");
    }

    /// Where the rollback high-water-mark lives (see <see cref="ClockToleranceSeconds"/>).
    /// Per-user local application data, or <see cref="DataDirectoryOverride"/> when set.
    public string DataDirectory()
    {
        // An override directory is created on each call, and no app subfolder is added to it.
        if (!string.IsNullOrEmpty(DataDirectoryOverride))
        {
            Directory.CreateDirectory(DataDirectoryOverride);
            return DataDirectoryOverride;
        }
        string baseDir;
        // Windows falls back to UserProfile\AppData\Local when LOCALAPPDATA is unset; macOS uses
        // Library/Application Support; other systems use XDG_DATA_HOME or ~/.local/share.
        if (OperatingSystem.IsWindows())
        {
            baseDir = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local");
        }
        else if (OperatingSystem.IsMacOS())
        {
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support");
        }
        else
        {
            baseDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
        var dir = Path.Combine(baseDir, "BraveNex Fleet Manager");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Each call goes through DataDirectory(), so the folder is created if missing.
    /// </summary>
    public string LastSeenPath() => Path.Combine(DataDirectory(), LastSeenFileName);

    // -------------------------------------------------------------------
    // Request code
    // -------------------------------------------------------------------

    public string BuildRequestCode(Fingerprint? fingerprint = null)
    {
        // The payload is canonicalized with the second GetBytes argument true, the parameter
        // LicenseIssuer passes by the name ensureAscii.
        fingerprint ??= Fingerprints.Collect();
        var json = CanonicalJson.GetBytes(
            CanonicalJson.Parse(JsonSerializer.Serialize(fingerprint.RequestPayload())),
            true, null);
        return RequestCodePrefix + "." + LicenseCrypto.B64UrlEncode(json);
    }

    public Dictionary<string, JsonElement> ParseRequestCode(string code)
    {
        // Line breaks, spaces and tabs anywhere in the code are removed, so a code wrapped or
        // indented when pasted still parses.
        code = (code ?? "").Trim().Replace("\n", "").Replace(" ", "").Replace("\r", "").Replace("\t", "");
        var prefix = RequestCodePrefix + ".";
        if (!code.StartsWith(prefix, StringComparison.Ordinal))
            throw new FormatException($"request code must start with {RequestCodePrefix}.");
        // Splits at the first dot only; everything after the prefix is the base64url body.
        var body = code.Split('.', 2)[1];
        var raw = LicenseCrypto.B64UrlDecode(body);
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(raw));
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("v", out var vEl) ||
            vEl.ValueKind != JsonValueKind.Number || vEl.GetInt32() != 1)
            throw new FormatException("unsupported request-code version");
        // components must be a non-empty object, but its values are not checked here;
        // LicenseIssuer filters them afterwards.
        if (!doc.RootElement.TryGetProperty("components", out var compEl) ||
            compEl.ValueKind != JsonValueKind.Object ||
            !compEl.EnumerateObject().Any())
            throw new FormatException("request code has no fingerprint components");

        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Each value is cloned so it stays usable after doc is disposed at the end of the method.
        foreach (var prop in doc.RootElement.EnumerateObject())
            result[prop.Name] = prop.Value.Clone();
        return result;
    }

    // -------------------------------------------------------------------
    // Load / verify
    // -------------------------------------------------------------------

    /// <summary>
    /// Bypass for pulling printer data without the Fleet Manager EXE (tests, dev) —
    /// honoured only on source builds; shipped builds ignore it.
    /// </summary>
    public bool BypassProductCap =>
        !IsShippedBuild && (BypassForTests || Environment.GetEnvironmentVariable("IPSFM_SKIP_LICENSE") == "1");

    /// <summary>Product cap (250) and license max.</summary>
    public static void EnforceMaxPrinters(LicenseInfo info, int printerCount, bool bypassProductCap = false)
    {
        // Example without bypass: a license for 300 with 260 printers fails the product cap here,
        // while 200 printers passes because the cap is min(300, 250) = 250. With bypass, the cap
        // is the license's own limit, so a license for 10 with 12 printers fails either way.
        if (!bypassProductCap && printerCount > 250)
            throw new LicenseException(FleetLimits.OverLimitMessage(printerCount), code: "over_limit");
        var cap = bypassProductCap ? info.MaxPrinters : Math.Min(info.MaxPrinters, 250);
        if (printerCount > cap)
            throw new LicenseException(
                $"license allows {info.MaxPrinters} printer(s); {printerCount} are configured. " +
                "Remove printers or ask for a license with a higher limit.", code: "over_limit");
    }

    /// Loads and verifies the license, enforces the printer cap when a count is
    /// given, and warns once when running on a virtual machine.
    /// Returns the loaded LicenseInfo so callers may consult e.g. Features.
    public LicenseInfo Require(string? path = null, int? printerCount = null)
    {
        var info = LoadAndVerify(path);
        // The cap is checked only when a count is passed, and the bypass flag lifts only the 250
        // product cap.
        if (printerCount is { } n)
            EnforceMaxPrinters(info, n, bypassProductCap: BypassProductCap);
        // The warning fires on the current machine's VM detection, not on the vm_flagged claim
        // made at issue time.
        if (info.CurrentIsVm && !_vmWarned)
        {
            var msg = $"[license] WARNING: running on a virtual machine ({(string.IsNullOrEmpty(info.CurrentVmReason) ? "detected" : info.CurrentVmReason)}). Licenses are flagged, not blocked, on VMs.";
            Log?.Invoke(msg);
            _vmWarned = true;
        }
        return info;
    }

    /// <summary>
    /// The status readout shown by the licensing panel — license failures are
    /// returned as an error readout rather than thrown.
    /// </summary>
    public Dictionary<string, object?> Status(string? path = null)
    {
        // Only LicenseException becomes an error readout; other exceptions propagate to the
        // caller.
        try
        {
            var info = LoadAndVerify(path);
            var d = info.AsPublicDict();
            d["code"] = "ok";
            return d;
        }
        catch (LicenseException ex)
        {
            return new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["code"] = ex.Code,
                ["error"] = ex.Message,
                ["path"] = path ?? DefaultLicensePath(),
                ["request_code"] = null,
            };
        }
    }

    /// <summary>
    /// On a source build with the bypass on, no file is read and a placeholder with 10000 printers
    /// and the test feature is returned.
    /// </summary>
    public LicenseInfo LoadAndVerify(string? path = null, Fingerprint? fingerprint = null)
    {
        // The bypass escape hatch (for pulling printer data without the EXE: tests,
        // dev) — but only on a source build; a shipped build ignores it entirely and
        // always enforces the license.
        if (!IsShippedBuild && (BypassForTests || Environment.GetEnvironmentVariable("IPSFM_SKIP_LICENSE") == "1"))
            return new LicenseInfo
            {
                Customer = "(test bypass)", MaxPrinters = 10000,
                Features = new List<string> { FleetLimits.FeatureDashboard, FleetLimits.FeatureCli, FleetLimits.FeatureTest },
                Perpetual = true, Path = "(skipped)",
            };
        path ??= DefaultLicensePath();
        if (!File.Exists(path))
            throw new LicenseException(
                $"no license file found at {path}. Open License in BraveNex Fleet Manager " +
                "(or run with --request-code), send the code to your vendor, then place the .license " +
                "file next to the program (or set IPSFM_LICENSE_PATH).", code: "missing");

        JsonDocument doc;
        // IO, JSON and access errors map to code "invalid"; other exception types are not caught
        // here.
        try { doc = JsonDocument.Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { throw new LicenseException($"cannot read license file {path}: {ex.Message}", code: "invalid"); }

        // The document is disposed at the end of this block, so every value needed later is copied
        // out as a string or number inside it.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("v", out var vEl) ||
                vEl.ValueKind != JsonValueKind.Number || vEl.GetInt32() != 1)
                throw new LicenseException("license file has unsupported format", code: "invalid");

            // The signature is checked before any claim is used, so fingerprint, expiry and limits
            // are read only from signed content.
            VerifySignature(doc.RootElement);

            fingerprint ??= Fingerprints.Collect();

            if (!doc.RootElement.TryGetProperty("fingerprint", out var fpEl) ||
                fpEl.ValueKind != JsonValueKind.Object)
                throw new LicenseException("license has no fingerprint", code: "invalid");
            // Only string values are kept. A fingerprint that is empty or has only empty strings
            // is rejected rather than matching every machine.
            var expected = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in fpEl.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String)
                    expected[prop.Name] = prop.Value.GetString() ?? "";
            if (expected.Count == 0 || expected.Values.All(string.IsNullOrEmpty))
                throw new LicenseException("license has no fingerprint", code: "invalid");

            var (matched, matches, required, matchedComponents) = FingerprintCollector.Match(fingerprint, expected);
            if (!matched)
                throw new LicenseException(
                    $"this license is locked to a different computer (matched {matches} of {required} " +
                    "hardware IDs). Generate a new request code on this PC and ask for a re-issue.",
                    code: "wrong_machine");

            object? expires = null;
            if (doc.RootElement.TryGetProperty("expires", out var expEl))
                expires = JsonToPlain(expEl);
            // For example, "2030-01-31" becomes 2030-01-31T23:59:59+00:00, so a date-only license
            // stays valid through the end of that UTC day.
            var expiresDt = ParseExpiry(expires);
            var perpetual = expiresDt == null;
            if (expiresDt != null)
            {
                // The rollback check runs before the expiry comparison, so setting the clock back
                // cannot slip past expiry silently.
                CheckClockRollback(expiresDt.Value);
                var now = Now();
                if (now > expiresDt.Value)
                    throw new LicenseException(
                        $"license expired on {expires}. Contact your vendor for a renewal.", code: "expired");
            }
            else
            {
                // Perpetual licenses skip the rollback check but store the current time as last
                // seen, without comparing it with the stored value.
                TryWriteLastSeen(Now().ToUnixTimeMilliseconds() / 1000.0);
            }

            int maxPrinters;
            try
            {
                // A missing or null value and a 0 both become 1. A non-integer number or an
                // integer beyond int range throws inside the try and is reported as "not a
                // number". Negatives are clamped to 1 below, so "-5" yields 1.
                if (!doc.RootElement.TryGetProperty("max_printers", out var mpEl) ||
                    mpEl.ValueKind == JsonValueKind.Null)
                    maxPrinters = 1;
                else if (mpEl.ValueKind == JsonValueKind.Number)
                {
                    var mpLong = mpEl.GetInt64();
                    maxPrinters = mpLong == 0 ? 1 : checked((int)mpLong);
                }
                else if (mpEl.ValueKind == JsonValueKind.String && int.TryParse(mpEl.GetString(), out var parsed))
                    maxPrinters = parsed == 0 ? 1 : parsed;
                else
                    throw new LicenseException("license max_printers is not a number", code: "invalid");
            }
            catch (LicenseException) { throw; }
            catch (Exception) { throw new LicenseException("license max_printers is not a number", code: "invalid"); }
            if (maxPrinters < 1) maxPrinters = 1;

            // Dashboard and CLI are the defaults only when features is absent or not an array. An
            // empty array yields no features, and non-string entries are kept as their raw JSON
            // text.
            var features = new List<string> { FleetLimits.FeatureDashboard, FleetLimits.FeatureCli };
            if (doc.RootElement.TryGetProperty("features", out var featEl) && featEl.ValueKind == JsonValueKind.Array)
                features = featEl.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).ToList();

            var customer = "";
            if (doc.RootElement.TryGetProperty("customer", out var cEl) && cEl.ValueKind == JsonValueKind.String)
                customer = cEl.GetString() ?? "";
            var issued = "";
            if (doc.RootElement.TryGetProperty("issued", out var isEl) && isEl.ValueKind == JsonValueKind.String)
                issued = isEl.GetString() ?? "";
            var vmFlaggedAtIssue = doc.RootElement.TryGetProperty("vm_flagged", out var vfEl) &&
                                   vfEl.ValueKind == JsonValueKind.True;
            // A blank license_id becomes null, while a missing issuer is left as an empty string.
            string? licenseId = null;
            if (doc.RootElement.TryGetProperty("license_id", out var lidEl) && lidEl.ValueKind == JsonValueKind.String)
            {
                var lidRaw = (lidEl.GetString() ?? "").Trim();
                if (lidRaw.Length > 0) licenseId = lidRaw;
            }
            var issuer = "";
            if (doc.RootElement.TryGetProperty("issuer", out var issEl) && issEl.ValueKind == JsonValueKind.String)
                issuer = issEl.GetString() ?? "";

            var info = new LicenseInfo
            {
                Customer = customer,
                MaxPrinters = maxPrinters,
                Expires = perpetual ? null : Convert.ToString(expires, CultureInfo.InvariantCulture),
                Features = features,
                Fingerprint = expected,
                Issued = issued,
                VmFlaggedAtIssue = vmFlaggedAtIssue,
                Path = path,
                Matches = matches,
                Required = required,
                MatchedComponents = matchedComponents,
                CurrentIsVm = fingerprint.IsVm,
                CurrentVmReason = fingerprint.VmReason,
                Perpetual = perpetual,
                LicenseId = licenseId,
                Issuer = issuer,
            };
            // Runs after every claim is set, with the data directory and the injectable clock.
            OnlineCheckPolicy.ApplyStoredState(info, DataDirectory(), Now());
            return info;
        }
    }

    /// Verify the license signature against the trusted keys.
    public void VerifySignature(JsonElement doc)
    {
        // The signature must be a non-empty string before decoding is tried.
        if (!doc.TryGetProperty("signature", out var sigEl) ||
            sigEl.ValueKind != JsonValueKind.String ||
            string.IsNullOrEmpty(sigEl.GetString()))
            throw new LicenseException("license is missing a signature", code: "invalid");
        byte[] sig;
        try { sig = LicenseCrypto.B64UrlDecode(sigEl.GetString()!); }
        catch (Exception ex) { throw new LicenseException("license signature is not valid base64: " + ex.Message, code: "invalid"); }

        // Canonical bytes of the whole document with "signature" passed as the property to
        // exclude, and ASCII escaping off, the same setting LicenseIssuer uses when signing.
        var message = CanonicalJson.GetBytes(doc, false, "signature");

        IEnumerable<byte[]> trustedKeys;
        // The list override wins over the single-key override, and both win over the built-in
        // trusted keys.
        if (PublicKeysOverride != null) trustedKeys = PublicKeysOverride;
        else if (PublicKeyOverride != null) trustedKeys = new[] { PublicKeyOverride };
        else trustedKeys = LicenseCrypto.TrustedPublicKeys();

        if (!LicenseCrypto.VerifyWithAnyTrusted(message, sig, trustedKeys))
            throw new LicenseException(
                "license signature does not match (file was tampered with or signed with a different key)", code: "invalid");
    }

    /// <summary>
    /// Every time check in this class goes through here, so setting UtcNow controls expiry and
    /// rollback checks together.
    /// </summary>
    private DateTimeOffset Now() => UtcNow?.Invoke() ?? DateTimeOffset.UtcNow;

    internal static DateTimeOffset? ParseExpiry(object? expires)
    {
        if (expires == null) return null;
        if (expires is string s)
        {
            // Blank, "perpetual" and "none" (any case) mean no expiry, matching what LicenseIssuer
            // writes as null.
            s = s.Trim();
            if (s.Length == 0 || string.Equals(s, "perpetual", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "none", StringComparison.OrdinalIgnoreCase))
                return null;
            // Plain YYYY-MM-DD
            if (s.Length == 10 && s[4] == '-')
                return DateTimeOffset.Parse(s + "T23:59:59+00:00", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            // Normalise a trailing "Z" to an explicit "+00:00" offset before parsing.
            if (s.EndsWith("Z", StringComparison.Ordinal))
                s = s[..^1] + "+00:00";
            // Unsigned = treat as UTC.
            return DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }
        // A JsonElement is first turned into a plain string, number or bool, then parsed again.
        if (expires is JsonElement el)
            return ParseExpiry(JsonToPlain(el));
        // Numbers are Unix seconds and may have fractions; for example 1.5 becomes 1500 ms after
        // the epoch.
        if (expires is int || expires is long || expires is double || expires is float || expires is decimal)
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(Convert.ToDouble(expires, CultureInfo.InvariantCulture) * 1000)).ToUniversalTime();
        // Any other type is turned into invariant text and parsed as a string.
        return ParseExpiry(Convert.ToString(expires, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Integral numbers become long and others double, so ParseExpiry's number branch gets a type
    /// it handles; arrays and objects become their raw text.
    /// </summary>
    private static object? JsonToPlain(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => el.ToString(),
    };

    /// <summary>
    /// Example with stored last_seen 10000 and tolerance 3600: now 5000 gives 8600 &lt; 10000, so
    /// it throws. Now 7000 gives 10600, which passes, and max(7000, 10000) = 10000 is stored, so
    /// the mark does not move backwards. An unreadable or malformed file counts as no previous
    /// value.
    /// </summary>
    private void CheckClockRollback(DateTimeOffset expiresDt)
    {
        var path = LastSeenPath();
        var now = Now().ToUnixTimeMilliseconds() / 1000.0;
        double? prev = null;
        if (File.Exists(path))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("last_seen", out var el) && el.ValueKind == JsonValueKind.Number)
                    prev = el.GetDouble();
            }
            catch { prev = null; }
        }

        if (prev is { } p && now + ClockToleranceSeconds < p)
        {
            // Both times are shown in round-trip ISO 8601 UTC form.
            var red = DateTimeOffset.FromUnixTimeMilliseconds((long)(now * 1000)).UtcDateTime
                        .ToString("o", CultureInfo.InvariantCulture);
            var lastSeenStr = DateTimeOffset.FromUnixTimeMilliseconds((long)(p * 1000)).UtcDateTime
                        .ToString("o", CultureInfo.InvariantCulture);
            throw new LicenseException(
                $"system clock appears to have been rolled back (now={red}, last seen={lastSeenStr}). " +
                "Fix the clock or contact support.", code: "clock_rollback");
        }

        TryWriteLastSeen(Math.Max(now, prev ?? 0));
    }

    /// <summary>
    /// The JSON goes to a .tmp file first and is then moved over the target, so the target is
    /// replaced in one step rather than being rewritten in place.
    /// </summary>
    private void TryWriteLastSeen(double value)
    {
        try
        {
            var path = LastSeenPath();
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(new Dictionary<string, double> { ["last_seen"] = value },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best-effort — a failed write must never itself brick startup.
        }
    }
}

using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BraveNex.Core.Canonical;

namespace BraveNex.Core.Licensing;

/// <summary>
/// The online licence check.
///
/// Request: POST to the licence check endpoint with
///   { "v":1, "license_id":"...", "app_version":"3.9.0", "fingerprint": { component: value, ... } }
/// (fingerprint components only — no raw MAC/disk/host/IP spellings are transmitted).
///
/// Response: { "v":1, "status", "license_id", "expires", "message", "checked_at", "max_printers"?, "signature": "b64url" }
/// The signature covers the canonical JSON of the same object without "signature".
/// A response whose signature does not verify is rejected — it must never move the enforcement state.
/// </summary>
public sealed class OnlineLicenseClient
{
    /// <summary>
    /// Applies only to the built-in HttpClient, not to SendAsync.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Override the endpoint (tests / private deployments). Also IPSFM_LICENSE_CHECK_URL.</summary>
    public string? CheckUrlOverride { get; set; }

    /// <summary>Override the trusted public keys (tests only).</summary>
    public IReadOnlyList<byte[]>? PublicKeysOverride { get; set; }

    /// <summary>Test seam: replaces the HTTP send (request -> response).</summary>
    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? SendAsync { get; set; }

    /// <summary>
    /// Clock seam. When null, the system UTC clock is used.
    /// </summary>
    public Func<DateTimeOffset>? UtcNow { get; set; }

    public string CheckUrl()
    {
        // The environment variable takes precedence over CheckUrlOverride. Both are trimmed, and
        // blank values are ignored.
        var env = Environment.GetEnvironmentVariable("IPSFM_LICENSE_CHECK_URL");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        if (!string.IsNullOrWhiteSpace(CheckUrlOverride)) return CheckUrlOverride.Trim();
        return "https://licensing.example/license/check.php";
    }

    /// <summary>Is an online check due (at the normal interval after a verified non-final status; otherwise every 6 hours).</summary>
    public bool ShouldAttempt(OnlineCheckState state, DateTimeOffset now, bool force = false)
    {
        if (force) return true;
        if (state.LastAttemptUtc == null) return true;
        // The normal interval applies only after a verified reply whose status is not final. A
        // final status, an unverified reply or no verified reply yet all fall back to retrying
        // every 6 hours.
        var lastFinal = state.LastSignatureValid && !OnlineCheckPolicy.StatusIsFinal(state.LastStatus);
        var interval = lastFinal ? OnlineCheckPolicy.CheckInterval : TimeSpan.FromHours(6);
        // Elapsed time exactly equal to the interval counts as due.
        return now - state.LastAttemptUtc.Value >= interval;
    }

    /// <summary>
    /// Parse + VERIFY a check response (signature input = the object minus "signature"). Returns the
    /// verified result; throws LicenseException when the JSON/signature shape is wrong — the caller
    /// treats a failed verification as "no online evidence" (never a status change).
    /// </summary>
    public static OnlineCheckResult ParseAndVerify(string json, IEnumerable<byte[]>? keys = null)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (Exception e) { throw new LicenseException($"online check response was not valid JSON: {e.Message}", "online_invalid"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new LicenseException("online check response has unsupported format", "online_invalid");
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1)
                throw new LicenseException("online check response has unsupported format", "online_invalid");
            if (!root.TryGetProperty("signature", out var sigEl) || sigEl.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(sigEl.GetString()))
                throw new LicenseException("online check response is missing a signature", "online_invalid");

            byte[] sig;
            try { sig = LicenseCrypto.B64UrlDecode(sigEl.GetString()!); }
            catch (Exception e) { throw new LicenseException($"online check signature is not valid base64: {e.Message}", "online_invalid"); }

            // Canonical bytes of the response without its top-level "signature".
            var body = Canonical.CanonicalJson.GetBytes(root, ensureAscii: false, skipTopKey: "signature");
            var trusted = keys ?? LicenseCrypto.TrustedPublicKeys();
            // The signature is checked before any field is read, so nothing from an unverified
            // reply reaches the result.
            if (!LicenseCrypto.VerifyWithAnyTrusted(body, sig, trusted))
                throw new LicenseException("online check signature does not match (response was spoofed or signed with a different key)", "online_invalid");

            // A missing or non-string status becomes "unknown". Case and surrounding spaces are
            // normalised, so " Active" reads as "active".
            string status = "unknown";
            if (root.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String)
                status = (st.GetString() ?? "unknown").Trim().ToLowerInvariant();

            int? max = null;
            // A fractional or out-of-range max_printers becomes null instead of rejecting the
            // reply.
            if (root.TryGetProperty("max_printers", out var mp) && mp.ValueKind == JsonValueKind.Number && mp.TryGetInt32(out var mpv))
                max = mpv;

            return new OnlineCheckResult
            {
                Status = status,
                LicenseId = root.TryGetProperty("license_id", out var lid) && lid.ValueKind == JsonValueKind.String ? lid.GetString() : null,
                Expires = root.TryGetProperty("expires", out var ex) && ex.ValueKind == JsonValueKind.String ? ex.GetString() : null,
                Message = root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString() : null,
                CheckedAt = root.TryGetProperty("checked_at", out var ca) && ca.ValueKind == JsonValueKind.String ? ca.GetString() : null,
                MaxPrinters = max,
                SignatureValid = true,
            };
        }
    }

    /// <summary>
    /// Perform the online check for a license + fingerprint, persist the resulting state in
    /// <paramref name="dataDirectory"/>, and refresh <paramref name="info"/> for today's
    /// enforcement decision. A bad/unreachable/unverifiable response is recorded as
    /// "no evidence" and the local grace clock keeps running.
    /// </summary>
    public async Task<OnlineCheckState> CheckAndStoreAsync(LicenseInfo info, string dataDirectory, Fingerprint fingerprint,
                                                            string? appVersion = null, bool force = false,
                                                            CancellationToken cancellationToken = default)
    {
        // Captured once so every timestamp in this attempt agrees.
        var now = UtcNow?.Invoke() ?? DateTimeOffset.UtcNow;
        var state = OnlineCheckState.Load(dataDirectory);
        // With no licence id, the stored state is returned as loaded. Nothing is saved and
        // enforcement is not re-applied.
        if (string.IsNullOrWhiteSpace(info.LicenseId)) return state; // nothing to validate against

        // Set only while null, so later checks never move the grace anchor.
        if (state.FirstNeedUtc == null)
            state.FirstNeedUtc = now; // anchor the local grace window on the first recognized license
        state.LicenseId = info.LicenseId;

        if (!ShouldAttempt(state, now, force))
        {
            // Not due: no request and no save. Enforcement is recomputed from what is already
            // stored.
            OnlineCheckPolicy.ApplyStoredState(info, dataDirectory, now);
            return state;
        }

        // Stamped before the request, so a failed or unverifiable attempt still counts and delays
        // the next try. The interval then follows whatever verified outcome was stored earlier.
        state.LastAttemptUtc = now;
        try
        {
            var body = BuildRequestBody(info, fingerprint, appVersion ?? "3.9.0");
            var json = await PostAsync(body, cancellationToken).ConfigureAwait(false);
            var result = ParseAndVerify(json, PublicKeysOverride ?? LicenseCrypto.TrustedPublicKeys());
            state.LastSignatureValid = result.SignatureValid;
            state.LastStatus = result.Status;
            state.LastMessage = result.Message;
            // Only reached after verification, so LastSuccessUtc marks the last verified reply.
            state.LastSuccessUtc = now;
        }
        catch (Exception e)
        {
            // No trustworthy evidence → store it and let the local clock keep running.
            // A final verdict from a previous check is kept — a later network/parse error
            // must not erase it.
            if (!OnlineCheckPolicy.StatusIsFinal(state.LastStatus))
                state.LastMessage = $"Online check did not complete: {e.Message}";
        }
        // ApplyStoredState gets only the directory, not this object, so saving first is what lets
        // it see this attempt.
        state.Save(dataDirectory);
        OnlineCheckPolicy.ApplyStoredState(info, dataDirectory, now);
        return state;
    }

    /// <summary>The JSON body posted to the check endpoint (fingerprint components only — no raw
    /// MAC/disk/host/IP spellings are transmitted).</summary>
    public static string BuildRequestBody(LicenseInfo info, Fingerprint fingerprint, string appVersion)
    {
        var fp = new Dictionary<string, string>(StringComparer.Ordinal);
        // Components follow FingerprintComponents.Order. Missing or empty values are left out of
        // the request.
        foreach (var c in FingerprintComponents.Order)
            if (fingerprint.Components.TryGetValue(c, out var v) && !string.IsNullOrEmpty(v))
                fp[c] = v;

        var payload = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["license_id"] = info.LicenseId,
            ["app_version"] = appVersion,
            ["fingerprint"] = fp,
        };
        return JsonSerializer.Serialize(payload);
    }

    private async Task<string> PostAsync(string body, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, CheckUrl())
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("User-Agent", "BraveNex-Fleet-Manager/3.9.0");

        if (SendAsync != null)
        {
            using var resp = await SendAsync(req, cancellationToken).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body text goes into the exception message, which the caller stores as
            // LastMessage.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"online check HTTP {(int)resp.StatusCode}: {text}");
            return text;
        }

        // A timeout surfaces as an exception and is recorded as "no evidence" by the caller.
        using var client = new HttpClient { Timeout = Timeout };
        using var r = await client.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var t = await r.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"online check HTTP {(int)r.StatusCode}: {t}");
        return t;
    }
}

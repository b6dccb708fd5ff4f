using System.Text.Json;

namespace BraveNex.Core.Licensing;

/// <summary>
/// Machine-global record of the last online license response. Lives in the
/// same data directory as <c>ipsfm_last_seen.json</c>.
/// </summary>
public sealed class OnlineCheckState
{
    public string? LicenseId { get; set; }

    /// UTC stamp of the last successful online confirmation.
    public DateTimeOffset? LastSuccessUtc { get; set; }

    public DateTimeOffset? LastAttemptUtc { get; set; }

    /// When this PC first needed an online confirmation; anchors the grace
    /// window before any success has ever been recorded.
    public DateTimeOffset? FirstNeedUtc { get; set; }

    public string? LastStatus { get; set; }
    public string? LastMessage { get; set; }
    /// <summary>
    /// Loaded as true only from a JSON true. Evaluate only honours a final status while this is
    /// set.
    /// </summary>
    public bool LastSignatureValid { get; set; }

    public static string FilePath(string dataDirectory) =>
        Path.Combine(dataDirectory, "ipsfm_online_check.json");

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty state, which ApplyStoredState treats
    /// as a new first need.
    /// </summary>
    public static OnlineCheckState Load(string dataDirectory)
    {
        var path = FilePath(dataDirectory);
        if (!File.Exists(path)) return new OnlineCheckState();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            // Fields of the wrong JSON type load as null or false instead of discarding the whole
            // file.
            return new OnlineCheckState
            {
                LicenseId = Str(r, "license_id"),
                LastSuccessUtc = Ts(r, "last_success_utc"),
                LastAttemptUtc = Ts(r, "last_attempt_utc"),
                FirstNeedUtc = Ts(r, "first_need_utc"),
                LastStatus = Str(r, "last_status"),
                LastMessage = Str(r, "last_message"),
                LastSignatureValid = r.TryGetProperty("last_signature_valid", out var v)
                                     && v.ValueKind == JsonValueKind.True,
            };
        }
        catch
        {
            return new OnlineCheckState();
        }
    }

    /// Best-effort atomic write, same shape as the anti-rollback high-water
    /// mark. A failed write never propagates.
    public void Save(string dataDirectory)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            var path = FilePath(dataDirectory);
            var tmp = path + ".tmp";
            // Timestamps are written as round-trip "o" strings in UTC, which Ts parses back to the
            // same instant.
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["license_id"] = LicenseId,
                ["last_success_utc"] = LastSuccessUtc?.UtcDateTime.ToString("o"),
                ["last_attempt_utc"] = LastAttemptUtc?.UtcDateTime.ToString("o"),
                ["first_need_utc"] = FirstNeedUtc?.UtcDateTime.ToString("o"),
                ["last_status"] = LastStatus,
                ["last_message"] = LastMessage,
                ["last_signature_valid"] = LastSignatureValid,
            }, new JsonSerializerOptions { WriteIndented = true });
            // Temp file then replace, so an interrupted write keeps the previous state rather than
            // a truncated file.
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best-effort — never brick startup over a state file.
        }
    }

    private static string? Str(JsonElement r, string name)
    {
        return r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static DateTimeOffset? Ts(JsonElement r, string name)
    {
        var s = Str(r, name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        // An unparseable stamp becomes null, so that anchor is dropped. Any offset is normalised
        // to UTC.
        return DateTimeOffset.TryParse(s, out var d) ? d.ToUniversalTime() : null;
    }
}

/// <summary>
/// Result of the online check. <see cref="Limited"/> means monitoring
/// must stop even though the license file itself is perfectly valid.
/// </summary>
public enum OnlineCheckTier
{
    /// No license id, so there is nothing to confirm online.
    NotRequired,

    /// Fresh enough; monitoring runs.
    Ok,

    /// Confirmation overdue, but still inside the grace window: monitoring
    /// runs and the UI warns.
    Warning,

    /// Overdue past grace, or the service explicitly said this license is dead.
    /// Monitoring stops.
    Limited,
}

/// <summary>Outcome of one online license check.</summary>
public sealed class OnlineCheckResult
{
    /// <summary>
    /// Stays "unknown" unless the check sets a status.
    /// </summary>
    public string Status { get; init; } = "unknown";
    public string? LicenseId { get; init; }
    public string? Expires { get; init; }
    public string? Message { get; init; }
    public string? CheckedAt { get; init; }
    public int? MaxPrinters { get; init; }
    public bool SignatureValid { get; init; }
}

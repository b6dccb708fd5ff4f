/*
 * Holds the fleet's printers, level thresholds and refresh cadence, and reads and writes them as a
 * snake_case JSON file. Load accepts a missing file and missing or mistyped keys by falling back
 * to defaults. Save writes to a temporary file and then moves it over the target. MergeSecrets
 * rebuilds the printer list from client-submitted JSON, restoring auth and privacy keys that came
 * back as the placeholder from the matching earlier entry, then validates each printer.
 * FromElement is shared by Load and MergeSecrets, so defaults and normalisation match on both
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BraveNex.Core.Snmp;

namespace BraveNex.Core.Config;

/// <summary>Fleet configuration: printers, thresholds and refresh settings.</summary>
public sealed class FleetConfig
{
    public List<PrinterConfig> Printers { get; set; } = new();

    public Thresholds Thresholds { get; set; } = new();

    /// <summary>
    /// The setter does not clamp; only values coming through Load are limited to the 1 to 1440
    /// range by RefreshInterval.
    /// </summary>
    public int RefreshMinutes { get; set; } = RefreshInterval.DefaultMinutes;

    /// <summary>Effective poll delay (seconds) used by the poll loop.</summary>
    public int RefreshSeconds => RefreshMinutes * 60;

    /// <summary>
    /// Defaults to on, matching Load's treatment of an absent "notifications" key.
    /// </summary>
    public bool Notifications { get; set; } = true;

    public bool LogRawSnmp { get; set; }
}

public static class FleetConfigStore
{
    /// <summary>Placeholder round-tripped by secret-redacting clients (do not persist).</summary>
    public const string SecretPlaceholder = "__unchanged__";

    /// <summary>
    /// The JSON property names of the two secret fields, the same keys WritePrinter uses for
    /// AuthKey and PrivKey.
    /// </summary>
    public static readonly string[] SecretFields = { "auth_key", "priv_key" };

    /// <summary>
    /// Without an explicit directory, the file sits in AppContext.BaseDirectory, the application's
    /// base folder.
    /// </summary>
    public static string DefaultPath(string? appDirectory = null) =>
        Path.Combine(appDirectory ?? AppContext.BaseDirectory, "ipsfm_config.json");

    public static FleetConfig Load(string path)
    {
        var cfg = new FleetConfig();
        // A missing file yields an all-default config and creates nothing on disk.
        if (!File.Exists(path))
        {
            return cfg;
        }

        // Malformed JSON makes JsonDocument.Parse throw a JsonException, which is not caught here.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            // A root that is an array or a scalar is rejected outright, rather than treated as
            // empty.
            throw new InvalidDataException($"{path}: top level must be a JSON object");
        }

        if (doc.RootElement.TryGetProperty("thresholds", out var th) &&
            th.ValueKind == JsonValueKind.Object)
        {
            // Only numeric values are collected. Non-numeric or absent keys are left out of the
            // dictionary for Thresholds.FromDict to handle.
            var dict = new Dictionary<string, double>();
            foreach (var key in new[] { "low_pct", "empty_pct", "waste_warn_pct", "waste_full_pct" })
            {
                if (th.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                {
                    dict[key] = v.GetDouble();
                }
            }

            cfg.Thresholds = Thresholds.FromDict(dict);
        }

        // refresh_minutes wins over refresh_seconds when both are present; see
        // RefreshInterval.Load.
        cfg.RefreshMinutes = RefreshInterval.Load(doc.RootElement);

        if (doc.RootElement.TryGetProperty("notifications", out var nt))
        {
            // Only JSON true or a nonzero number turns notifications on. The string "true", false
            // and null all turn them off. A fractional number such as 1.5 makes GetInt32 throw.
            cfg.Notifications = nt.ValueKind == JsonValueKind.True ||
                (nt.ValueKind == JsonValueKind.Number && nt.GetInt32() != 0);
        }
        else
        {
            // Absent means on, unlike log_raw_snmp below, which stays at its false default when
            // absent.
            cfg.Notifications = true;
        }

        if (doc.RootElement.TryGetProperty("log_raw_snmp", out var lrs))
        {
            cfg.LogRawSnmp = lrs.ValueKind == JsonValueKind.True ||
                (lrs.ValueKind == JsonValueKind.Number && lrs.GetInt32() != 0);
        }

        if (doc.RootElement.TryGetProperty("printers", out var printers) &&
            printers.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in printers.EnumerateArray())
            {
                // Entries that are not objects, or that lack a non-empty string host, are dropped
                // silently. A whitespace-only host passes this check and becomes an empty Host
                // after FromElement trims it.
                if (p.ValueKind != JsonValueKind.Object ||
                    !p.TryGetProperty("host", out var h) ||
                    h.ValueKind != JsonValueKind.String ||
                    (h.GetString() ?? "").Length == 0)
                {
                    continue;
                }
                cfg.Printers.Add(FromElement(p));
            }
        }

        return cfg;
    }

    public static void Save(string path, FleetConfig cfg)
    {
        // GetFullPath gives a bare file name a parent directory, so GetDirectoryName returns a
        // folder to create rather than null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        var json = Serialize(cfg);
        File.WriteAllText(tmp, json);
        // The target is replaced only after the full text is on disk. If writing fails partway,
        // only the .tmp file is incomplete and the previous config remains.
        File.Move(tmp, path, overwrite: true);
    }

    public static string Serialize(FleetConfig cfg)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WritePropertyName("printers");
            w.WriteStartArray();
            foreach (var p in cfg.Printers)
            {
                WritePrinter(w, p);
            }
            w.WriteEndArray();

            w.WritePropertyName("thresholds");
            w.WriteStartObject();
            w.WriteNumber("low_pct", cfg.Thresholds.LowPct);
            w.WriteNumber("empty_pct", cfg.Thresholds.EmptyPct);
            w.WriteNumber("waste_warn_pct", cfg.Thresholds.WasteWarnPct);
            w.WriteNumber("waste_full_pct", cfg.Thresholds.WasteFullPct);
            w.WriteEndObject();

            // Both cadence keys are written. Load reads refresh_minutes first, so refresh_seconds
            // is consulted only if refresh_minutes is absent.
            w.WriteNumber("refresh_minutes", cfg.RefreshMinutes);
            w.WriteNumber("refresh_seconds", cfg.RefreshSeconds);
            w.WriteBoolean("notifications", cfg.Notifications);
            w.WriteBoolean("log_raw_snmp", cfg.LogRawSnmp);
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(ms.ToArray()) + "\n";
    }

    public static PrinterConfig FromElement(JsonElement p)
    {
        // Falls back when the property is missing or is not a JSON string, so "port"-style numbers
        // in a text field are ignored.
        string Str(string name, string fallback)
        {
            if (!p.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }
            return el.GetString() ?? fallback;
        }

        // Lowercases the version and strips every leading 'v': "V2" becomes "2" and then "2c",
        // while "v3" becomes "3". An absent version gives "2c".
        var version = Str("version", "2c").ToLowerInvariant().TrimStart('v');
        if (version == "2")
        {
            version = "2c";
        }

        // The defaults are port 161, community "public", user "initial", SHA and AES (uppercased),
        // timeout 3.0 and retries 1. A fractional port or retries value makes GetInt32 throw.
        return new PrinterConfig
        {
            Host = Str("host", "").Trim(),
            Name = Str("name", ""),
            Port = p.TryGetProperty("port", out var po) && po.ValueKind == JsonValueKind.Number
                ? po.GetInt32()
                : 161,
            Version = version,
            Community = Str("community", "public"),
            User = Str("user", "initial"),
            AuthKey = Str("auth_key", ""),
            PrivKey = Str("priv_key", ""),
            AuthProto = Str("auth_proto", "SHA").ToUpperInvariant(),
            PrivProto = Str("priv_proto", "AES").ToUpperInvariant(),
            Context = Str("context", ""),
            Timeout = p.TryGetProperty("timeout", out var to) && to.ValueKind == JsonValueKind.Number
                ? to.GetDouble()
                : 3.0,
            Retries = p.TryGetProperty("retries", out var re) && re.ValueKind == JsonValueKind.Number
                ? re.GetInt32()
                : 1,
        };
    }

    /// <summary>
    /// Writes the same keys FromElement reads, secrets included, so a file from Save loads back
    /// into the same values.
    /// </summary>
    private static void WritePrinter(Utf8JsonWriter w, PrinterConfig p)
    {
        w.WriteStartObject();
        w.WriteString("host", p.Host);
        w.WriteString("name", p.Name);
        w.WriteNumber("port", p.Port);
        w.WriteString("version", p.Version);
        w.WriteString("community", p.Community);
        w.WriteString("user", p.User);
        w.WriteString("auth_key", p.AuthKey);
        w.WriteString("priv_key", p.PrivKey);
        w.WriteString("auth_proto", p.AuthProto);
        w.WriteString("priv_proto", p.PrivProto);
        w.WriteString("context", p.Context);
        w.WriteNumber("timeout", p.Timeout);
        w.WriteNumber("retries", p.Retries);
        w.WriteEndObject();
    }

    /// <summary>
    /// Merge UI-submitted fields with existing secrets using <c>_orig</c> index or
    /// host+port key.
    /// </summary>
    public static List<PrinterConfig> MergeSecrets(
        IReadOnlyList<PrinterConfig> previous,
        JsonElement printersArray)
    {
        // Unlike Load, this path throws on bad shapes instead of skipping them.
        if (printersArray.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException("printers must be a list");
        }

        var prevFull = previous.ToList();
        // When previous printers share a host and port, the later one overwrites the earlier. The
        // tuple key compares host strings case-sensitively.
        var prevByKey = new Dictionary<(string Host, int Port), PrinterConfig>();
        foreach (var p in previous)
        {
            prevByKey[(p.Host, p.Port)] = p;
        }

        var merged = new List<PrinterConfig>();
        foreach (var entry in printersArray.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("printer entry must be an object");
            }

            PrinterConfig? orig = null;
            // An in-range _orig index into the previous list takes priority. A missing or
            // out-of-range index falls back to the host+port lookup, and a fractional one makes
            // GetInt32 throw.
            if (entry.TryGetProperty("_orig", out var origEl) &&
                origEl.ValueKind == JsonValueKind.Number)
            {
                var idx = origEl.GetInt32();
                if (idx >= 0 && idx < prevFull.Count)
                {
                    orig = prevFull[idx];
                }
            }

            var cand = FromElement(entry);
            if (orig == null)
            {
                // The lookup uses the candidate's trimmed host and its port (161 if omitted). An
                // edited host or port with no _orig therefore finds no earlier entry.
                prevByKey.TryGetValue((cand.Host, cand.Port), out orig);
            }

            // Only the exact placeholder is replaced, so an empty string clears the key. When no
            // earlier entry matched, the key becomes "".
            if (cand.AuthKey == SecretPlaceholder)
            {
                cand.AuthKey = orig?.AuthKey ?? "";
            }

            if (cand.PrivKey == SecretPlaceholder)
            {
                cand.PrivKey = orig?.PrivKey ?? "";
            }

            // Validation runs after secrets are restored, so it sees the real keys rather than the
            // placeholder.
            cand.Validate();
            merged.Add(cand);
        }

        return merged;
    }

    public static void ValidateThresholds(Thresholds th)
    {
        // For example, empty 5 with low 20 passes, empty 0 is allowed, and empty 20 with low 20
        // fails. Waste warn must be above 0, so warn 80 with full 100 passes.
        if (!(0 <= th.EmptyPct && th.EmptyPct < th.LowPct && th.LowPct <= 100))
        {
            throw new ArgumentException(
                "thresholds: need 0 <= empty % < low % <= 100");
        }
        if (!(0 < th.WasteWarnPct && th.WasteWarnPct < th.WasteFullPct && th.WasteFullPct <= 100))
        {
            throw new ArgumentException(
                "thresholds: need 0 < waste nearly-full % < waste full % <= 100");
        }
    }
}

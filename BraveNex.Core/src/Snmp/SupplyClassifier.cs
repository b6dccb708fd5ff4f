/*
 * Turns one raw Printer-MIB supply row into a status, a rounded percentage and a readable note,
 * using configurable thresholds. Classify first decides whether the supply is a receptacle that
 * fills up, then handles the negative sentinel levels. It then derives a percentage from the level
 * and max capacity and compares it with Thresholds. Receptacles are reported as percent full and
 * consumables as percent remaining. Thresholds round-trips through a snake_case dictionary.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BraveNex.Core.Snmp;

public sealed class Thresholds
{
    public double LowPct { get; set; } = 20.0;
    public double EmptyPct { get; set; } = 5.0;
    public double WasteWarnPct { get; set; } = 80.0;
    public double WasteFullPct { get; set; } = 95.0;

    public Dictionary<string, double> ToDict() => new()
    {
        ["low_pct"] = LowPct,
        ["empty_pct"] = EmptyPct,
        ["waste_warn_pct"] = WasteWarnPct,
        ["waste_full_pct"] = WasteFullPct,
    };

    /// <summary>
    /// A null dictionary, or any missing key, keeps the default of 20, 5, 80 or 95.
    /// </summary>
    public static Thresholds FromDict(IReadOnlyDictionary<string, double>? d)
    {
        var t = new Thresholds();
        if (d is null) return t;
        if (d.TryGetValue("low_pct", out var v)) t.LowPct = v;
        if (d.TryGetValue("empty_pct", out v)) t.EmptyPct = v;
        if (d.TryGetValue("waste_warn_pct", out v)) t.WasteWarnPct = v;
        if (d.TryGetValue("waste_full_pct", out v)) t.WasteFullPct = v;
        return t;
    }
}

/// <summary>
/// Raw values of one Printer-MIB supply row.
/// </summary>
public sealed class SupplyRow
{
    public long? Level { get; init; }
    public long? Max { get; init; }
    public int? Unit { get; set; }
    public int? Class { get; set; }
    public int? Type { get; set; }
}

public sealed class ClassifiedSupply
{
    public double? Percent { get; init; }
    public string PercentMeaning { get; init; } = "remaining";
    public bool IsReceptacle { get; init; }
    public string Status { get; init; } = SupplyCatalog.Unknown;
    public int Severity { get; init; }
    public string Note { get; init; } = "";
}

public static class SupplyClassifier
{
    public static ClassifiedSupply Classify(SupplyRow row, Thresholds? thresholds = null)
    {
        thresholds ??= new Thresholds();
        var level = row.Level;
        var max = row.Max;
        var unit = row.Unit;

        // Class 4, or a waste type code (waste toner, ink, wax, water or paper in SupplyTypes),
        // marks a container that fills, which inverts the percentage logic below.
        bool isReceptacle = row.Class == 4 || row.Type is 4 or 8 or 14 or 24 or 26;

        double? percent = null;
        string status, note;
        // Negative levels are sentinels: -3 means some is left and counts as OK, -2 means unknown
        // and -1 means unrestricted; anything below -3 is invalid.
        if (level is null)
        {
            status = SupplyCatalog.Unknown;
            note = "no level reported";
        }
        else if (level == -3)
        {
            status = SupplyCatalog.Ok;
            note = isReceptacle
                ? "not full (printer reports only 'space remaining', no exact %)"
                : "some remaining (printer does not report an exact %)";
        }
        else if (level == -2)
        {
            status = SupplyCatalog.Unknown;
            note = "printer reports level as unknown";
        }
        else if (level == -1)
        {
            status = SupplyCatalog.Unknown;
            note = "no restriction / not measured";
        }
        else if (level < -3)
        {
            status = SupplyCatalog.Unknown;
            note = $"invalid level {level}";
        }
        else
        {
            double? raw;
            // A percent-unit row with no usable max (missing, -2, -1, 0 or 100) takes the level
            // itself as the percentage; otherwise the level divided by a positive max scales to
            // 0..100.
            if (unit == 19 && (max is null or -2 or -1 or 0 or 100))
                raw = level;
            else if (max is not null && max > 0)
                raw = 100.0 * level.Value / max.Value;
            else
                raw = null;

            if (raw is null)
            {
                // Without a max, only level 0 means anything: an empty consumable or a full
                // receptacle.
                if (level == 0)
                {
                    status = isReceptacle ? SupplyCatalog.Full : SupplyCatalog.Empty;
                    note = "level 0 (max capacity unknown)";
                }
                else
                {
                    status = SupplyCatalog.Unknown;
                    string unitLabel = unit is int u && SupplyCatalog.SupplyUnits.TryGetValue(u, out var s) ? s : "";
                    note = $"raw level {level} {unitLabel}, max capacity unknown";
                }
            }
            else
            {
                // The value is clamped to 0..100, so a level above max reads as 100.
                double computed = Math.Max(0.0, Math.Min(100.0, raw.Value));
                if (isReceptacle)
                {
                    // A receptacle's level is read as space left, so fullness is 100 minus it.
                    // Example: level 1000 of max 10000 computes 10 and gives 90.0% full, which is
                    // NEARLY FULL with the default thresholds of 80 and 95.
                    percent = Math.Round(100.0 - computed, 1, MidpointRounding.ToEven);
                    status = (level == 0 || percent >= thresholds.WasteFullPct) ? SupplyCatalog.Full
                        : (percent >= thresholds.WasteWarnPct) ? SupplyCatalog.NearlyFull : SupplyCatalog.Ok;
                    note = "% full";
                }
                else
                {
                    // Example: level 3000 of max 12000 gives 25.0% remaining, above LowPct 20, so
                    // OK; 18.0% would be LOW and 4.0% would be EMPTY.
                    percent = Math.Round(computed, 1, MidpointRounding.ToEven);
                    status = (level == 0 || percent <= thresholds.EmptyPct) ? SupplyCatalog.Empty
                        : (percent <= thresholds.LowPct) ? SupplyCatalog.Low : SupplyCatalog.Ok;
                    note = "% remaining";
                }

                // Raw counts are appended only for non-percent units with a known max, for example
                // " (3,000 of 12,000 impressions)" for unit 7; unlisted unit codes read "units".
                if (unit is int u2 && unit != 19 && max is not null && max > 0)
                {
                    string unitLabel = SupplyCatalog.SupplyUnits.TryGetValue(u2, out var s) ? s : "units";
                    note += $" ({level.Value.ToString("N0", CultureInfo.InvariantCulture)} of {max.Value.ToString("N0", CultureInfo.InvariantCulture)} {unitLabel})";
                }
            }
        }

        // Percent stays null in every branch that computed no percentage, and Severity comes from
        // SeverityOf.
        return new ClassifiedSupply
        {
            Percent = percent,
            PercentMeaning = isReceptacle ? "full" : "remaining",
            IsReceptacle = isReceptacle,
            Status = status,
            Severity = SupplyCatalog.SeverityOf(status),
            Note = note,
        };
    }
}

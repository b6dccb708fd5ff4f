/*
 * Converts stored or submitted auto-refresh values into whole minutes from 1 to 1440. Load reads
 * the config root, preferring refresh_minutes and otherwise migrating a legacy refresh_seconds
 * value. Parse is stricter and throws rather than clamping.
 */
using System;
using System.Text.Json;

namespace BraveNex.Core.Config;

/// <summary>
/// Auto-refresh cadence helpers.
/// </summary>
public static class RefreshInterval
{
    public const int DefaultMinutes = 15;
    public const int MinMinutes = 1;
    public const int MaxMinutes = 1440;
    /// <summary>
    /// The old 300-second default maps to the current 15-minute default rather than to 5 minutes.
    /// </summary>
    public const int LegacyDefaultSeconds = 300;
    public const string ValidationMessage =
        "Auto-refresh must be a whole number of minutes from 1 to 1440.";

    public static int ClampMinutes(int minutes) =>
        Math.Clamp(minutes, MinMinutes, MaxMinutes);

    public static int MigrateFromSeconds(int seconds)
    {
        if (seconds == LegacyDefaultSeconds)
        {
            return DefaultMinutes;
        }
        // Rounds up to whole minutes: 90 becomes 2, 0 or a negative value clamps to 1, and 100000
        // gives 1667, which clamps to 1440.
        return ClampMinutes((int)Math.Ceiling(seconds / 60.0));
    }

    public static int Load(JsonElement root)
    {
        if (root.TryGetProperty("refresh_minutes", out var m) &&
            m.ValueKind == JsonValueKind.Number)
        {
            // Halves round away from zero, so 2.5 becomes 3. A value of 0.4 rounds to 0 and then
            // clamps to 1.
            return ClampMinutes((int)Math.Round(m.GetDouble(), MidpointRounding.AwayFromZero));
        }

        if (root.TryGetProperty("refresh_seconds", out var s) &&
            s.ValueKind == JsonValueKind.Number)
        {
            return MigrateFromSeconds((int)Math.Round(s.GetDouble(), MidpointRounding.AwayFromZero));
        }

        return DefaultMinutes;
    }

    public static int Parse(JsonElement el)
    {
        // TryGetInt32 fails for 2.5, so fractional minutes are rejected here even though Load
        // would round them.
        if (el.ValueKind != JsonValueKind.Number ||
            !el.TryGetInt32(out var minutes) ||
            minutes < MinMinutes ||
            minutes > MaxMinutes)
        {
            throw new ArgumentException(ValidationMessage);
        }
        return minutes;
    }
}

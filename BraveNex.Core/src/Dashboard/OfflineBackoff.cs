/*
 * Tracks consecutive poll failures per printer and decides whether a poll should be skipped. Keys
 * from Key are compared case-insensitively. RecordFailure counts and timestamps a failure,
 * ShouldSkip compares now with that time plus DelaySeconds, and RecordSuccess forgets the key.
 */
using System;
using System.Collections.Generic;

namespace BraveNex.Core.Dashboard;

public sealed class OfflineBackoff
{
    private readonly Dictionary<string, State> _state = new(StringComparer.OrdinalIgnoreCase);

    public readonly record struct State(int Failures, double LastAttempt);

    public const int MaxDelaySeconds = 3600;

    public static string Key(string host, int port) => $"{host.Trim()}\x1f{port}";

    /// <summary>
    /// With refresh 60: 1 failure gives 0, 2 gives 60, 3 gives 120, and 8 gives 64×60 = 3840, which
    /// is capped at 3600. The exponent stops at 6.
    /// </summary>
    public static int DelaySeconds(int failures, int refreshSeconds)
    {
        if (failures <= 1) return 0;
        var exponent = Math.Min(failures - 2, 6);
        var baseDelay = Math.Max(1, refreshSeconds);
        return (int)Math.Min(MaxDelaySeconds, (long)(1 << exponent) * baseDelay);
    }

    public bool ShouldSkip(string key, double now, int refreshSeconds)
    {
        if (!_state.TryGetValue(key, out var state) || state.Failures <= 0)
        {
            return false;
        }
        return now < state.LastAttempt + DelaySeconds(state.Failures, refreshSeconds);
    }

    public int RecordFailure(string key, double now)
    {
        var failures = _state.TryGetValue(key, out var state) ? state.Failures + 1 : 1;
        _state[key] = new State(failures, now);
        return failures;
    }

    public void RecordSuccess(string key) => _state.Remove(key);

    public State? Peek(string key) => _state.TryGetValue(key, out var state) ? state : null;

    public void Clear() => _state.Clear();
}

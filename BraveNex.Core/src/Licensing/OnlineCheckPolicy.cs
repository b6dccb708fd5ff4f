/*
 * Works out how overdue a license's online confirmation is, from the stored check state and the
 * current time, and turns that tier into a message for the user. ApplyStoredState loads the state
 * file and stamps the first-need time when none is recorded, saving it before anything else. It
 * then calls Evaluate and MessageFor and copies the results into the license view.
 */
namespace BraveNex.Core.Licensing;

/// <summary>
/// Pure grace-window policy — no I/O, fully unit-testable.
/// </summary>
public static class OnlineCheckPolicy
{
    /// One online-confirmation interval; doubles as the grace period (14 days).
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);

    /// Warning band following a missed confirmation (21 days total).
    public static readonly TimeSpan WarningWindow = TimeSpan.FromDays(7);

    /// How often the online check is repeated.
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Age is measured from an anchor time against the 14-day grace and the 7-day warning band. For
    /// example, 10 days is Ok, 20 days is Warning and 22 days is Limited. Both limits are
    /// inclusive, so exactly 14 days is still Ok.
    /// </summary>
    public static OnlineCheckTier Evaluate(string licenseId, OnlineCheckState state, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(licenseId))
            return OnlineCheckTier.NotRequired;

        // A license the service verified as dead never "ages out" back into a
        // working app — the signed answer is still good proof of that state.
        if (state.LastSignatureValid && StatusIsFinal(state.LastStatus))
            return OnlineCheckTier.Limited;

        // Prefers the last success and falls back to the first-need stamp. With neither, the
        // anchor is now, so the age is zero and the tier is Ok.
        var anchor = state.LastSuccessUtc ?? state.FirstNeedUtc ?? now;
        var age = now - anchor;
        if (age <= GracePeriod) return OnlineCheckTier.Ok;
        if (age <= GracePeriod + WarningWindow) return OnlineCheckTier.Warning;
        return OnlineCheckTier.Limited;
    }

    /// <summary>
    /// Matching ignores case, and a null status gives false.
    /// </summary>
    public static bool StatusIsFinal(string? status) =>
        string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An Ok tier shows the service's own message only when the last signed status is exactly
    /// "active", compared case-sensitively. Otherwise it explains the offline window.
    /// </summary>
    public static string MessageFor(OnlineCheckTier tier, OnlineCheckState state) => tier switch
    {
        OnlineCheckTier.NotRequired => "",
        OnlineCheckTier.Ok when state.LastSignatureValid && state.LastStatus == "active" =>
            state.LastMessage ?? "",
        OnlineCheckTier.Ok =>
            "This license will be confirmed online when this PC can reach belmeza.com. " +
            "It stays valid offline for 14 days.",
        OnlineCheckTier.Warning =>
            "BraveNex Fleet Manager has not confirmed this license online in more than 14 days. " +
            "The app still works, but please connect to the internet soon so the license can be " +
            "checked at belmeza.com.",
        OnlineCheckTier.Limited when string.Equals(state.LastStatus, "revoked", StringComparison.OrdinalIgnoreCase) =>
            "This license has been revoked. Contact Soltania Wellavel for a replacement.",
        OnlineCheckTier.Limited when string.Equals(state.LastStatus, "expired", StringComparison.OrdinalIgnoreCase) =>
            "This license is no longer active. Contact Soltania Wellavel for a renewal.",
        OnlineCheckTier.Limited =>
            "BraveNex Fleet Manager has not confirmed this license online in more than 21 days, " +
            "so monitoring is paused. Connect to the internet to restore it, or contact Soltania Wellavel.",
        _ => "",
    };

    /// Fold the stored online-check state into a loaded license's public view.
    public static void ApplyStoredState(LicenseInfo info, string dataDirectory, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(info.LicenseId))
        {
            info.OnlineTier = OnlineCheckTier.NotRequired;
            info.OnlineMessage = "";
            info.Limited = false;
            return;
        }
        var state = OnlineCheckState.Load(dataDirectory);
        // The stamp is written only when absent, so later loads measure from the first one instead
        // of restarting the grace window.
        if (state.FirstNeedUtc == null)
        {
            state.LicenseId = info.LicenseId;
            state.FirstNeedUtc = now;
            state.Save(dataDirectory);
        }
        var tier = Evaluate(info.LicenseId, state, now);
        info.OnlineTier = tier;
        info.OnlineMessage = MessageFor(tier, state);
        // The Limited flag is true for the Limited tier alone.
        info.Limited = tier == OnlineCheckTier.Limited;
    }
}

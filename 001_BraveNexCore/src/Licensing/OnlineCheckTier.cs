namespace BraveNex.Core.Licensing;

/// <summary>Tier used by the optional online check.</summary>
public enum OnlineCheckTier
{
    /// <summary>
    /// NotRequired is the first member, so it is the enum's default value.
    /// </summary>
    NotRequired,
    Ok,
    Warning,
    Limited,
}

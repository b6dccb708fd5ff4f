namespace BraveNex.Core.Licensing;

/// <summary>Thrown when license verification fails. Distinguishes missing/expired from wrong-machine.</summary>
public sealed class LicenseException : Exception
{
    public string Code { get; }
    /// <summary>
    /// Code defaults to "invalid" when the thrower gives none.
    /// </summary>
    public LicenseException(string message, string code = "invalid") : base(message) => Code = code;
}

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
    /// <summary>v3.12.0: Online-check result.</summary>
    public OnlineCheckTier OnlineTier { get; set; }
    public string? OnlineMessage { get; set; }
    public bool Limited { get; set; }

    /// <summary>
    /// List properties are copied, so changing the dictionary does not change this object. "ok" is
    /// always true.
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

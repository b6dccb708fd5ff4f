/*
 * Carries the inputs for issuing one licence: identifiers, expiry, printer limit, feature list,
 * request code, private key path, output path and application directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraveNex.Core.Licensing;

public sealed class IssueRequest
{
    public string LicenseId { get; init; }
    public string Issuer { get; init; }
    public string Customer { get; init; } = "";
    public string Expires { get; init; }
    /// <summary>
    /// Defaults to 10 printers and the comma-separated features "dashboard,cli".
    /// </summary>
    public int MaxPrinters { get; init; } = 10;
    public string Features { get; init; } = "dashboard,cli";
    public string RequestCode { get; init; } = "";

    /// <summary>Path to the Ed25519 private PEM.</summary>
    public string PrivateKeyPath { get; init; }

    public string OutPath { get; init; }

    public string AppDirectory { get; init; } = "";
}

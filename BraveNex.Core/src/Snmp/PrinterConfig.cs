/*
 * Describes one printer to poll and checks it before use. Validate throws ArgumentException for
 * the first setting it finds wrong, naming the printer by Name, or by Host when Name is blank. The
 * host, port, version, timeout and retry checks apply to every entry. The user and protocol checks
 * run only when Version is exactly "3", so v1 and v2c entries pass whatever User, AuthProto or
 * PrivProto they hold.
 */
namespace BraveNex.Core.Snmp;

/// <summary>One configured printer: address, SNMP version and the credentials to read it.</summary>
public sealed class PrinterConfig
{
    public string Host { get; set; } = "";
    public string Name { get; set; } = "";
    public int Port { get; set; } = 161;
    /// <summary>"1", "2c" or "3".</summary>
    public string Version { get; set; } = "2c";
    public string Community { get; set; } = "public";
    public string User { get; set; } = "initial";
    public string AuthKey { get; set; } = "";
    public string PrivKey { get; set; } = "";
    public string AuthProto { get; set; } = "SHA";
    public string PrivProto { get; set; } = "AES";
    public string Context { get; set; } = "";
    /// <summary>Seconds per request.</summary>
    public double Timeout { get; set; } = 3.0;
    public int Retries { get; set; } = 1;

    /// <summary>Throws ArgumentException when this entry cannot be queried as it stands.</summary>
    public void Validate()
    {
        // Host must pass the blank check before any message uses who, so who is never empty inside
        // a message.
        var who = string.IsNullOrWhiteSpace(Name) ? Host : Name;
        if (string.IsNullOrWhiteSpace(Host))
            throw new ArgumentException("printer host is required");
        if (Port < 1 || Port > 65535)
            throw new ArgumentException($"{who}: port must be between 1 and 65535");
        if (Version is not ("1" or "2c" or "3"))
            throw new ArgumentException($"{who}: SNMP version must be 1, 2c or 3");
        // Written as a negation so that NaN fails as well as zero and negatives, since every
        // comparison with NaN is false.
        if (!(Timeout > 0))
            throw new ArgumentException($"{who}: timeout must be greater than 0 seconds");
        if (Retries < 0)
            throw new ArgumentException($"{who}: retries must be 0 or more");
        if (Version != "3") return;
        if (string.IsNullOrWhiteSpace(User))
            throw new ArgumentException($"{who}: an SNMPv3 user name is required");
        // Array.IndexOf compares strings ordinally, so "sha" fails where "SHA" passes.
        if (Array.IndexOf(SupplyCatalog.AuthProtocols, AuthProto) < 0)
            throw new ArgumentException($"{who}: auth protocol must be one of {string.Join(", ", SupplyCatalog.AuthProtocols)}");
        if (Array.IndexOf(SupplyCatalog.PrivProtocols, PrivProto) < 0)
            throw new ArgumentException($"{who}: privacy protocol must be one of {string.Join(", ", SupplyCatalog.PrivProtocols)}");
    }
}

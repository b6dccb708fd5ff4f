namespace BraveNex.Core.Scan;

/// <summary>An IPv4 address of this machine and the subnet suggested for scanning from it.</summary>
public sealed class LocalSubnet
{
    public string InterfaceName { get; set; } = "";
    public string Address { get; set; } = "";
    public int PrefixLength { get; set; }
    /// <summary>
    /// Cidr is the adapter's own network. Suggested differs from it, and Note is set, only when the
    /// network is wider than /22.
    /// </summary>
    public string Cidr { get; set; } = "";
    public string Suggested { get; set; } = "";
    public string? Note { get; set; }
}

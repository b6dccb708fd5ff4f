namespace BraveNex.Core.Scan;

/// <summary>SNMP and TCP settings for one scan.</summary>
public sealed class ScanOptions
{
    public string Community { get; init; } = "public";
    public string Version { get; init; } = "2c";
    public int Port { get; init; } = 161;
    public int TimeoutMs { get; init; } = 1500;
    /// <summary>
    /// Zero or less skips the TCP hint probes entirely.
    /// </summary>
    public int TcpTimeoutMs { get; init; } = 200;
}

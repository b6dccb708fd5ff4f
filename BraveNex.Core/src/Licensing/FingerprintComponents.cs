namespace BraveNex.Core.Licensing;

/// <summary>The components considered for the machine fingerprint, in a stable priority order.</summary>
public static class FingerprintComponents
{
    /// <summary>
    /// Position sets priority: machine_guid first, nic_mac last.
    /// </summary>
    public static readonly string[] Order = { "machine_guid", "board_uuid", "disk_serial", "nic_mac" };
}

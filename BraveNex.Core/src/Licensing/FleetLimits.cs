/*
 * Holds the licence feature keys and builds the two messages shown when a printer count goes over
 * AppVersion.DeviceCap, with the product named from AppVersion.ProductName.
 */
namespace BraveNex.Core.Licensing;

/// <summary>Licence feature names and the product's printer cap messages.</summary>
public static class FleetLimits
{
    public const string FeatureDashboard = "dashboard";
    public const string FeatureCli = "cli";
    public const string FeatureTest = "test";

    public static string OverLimitMessage(int printerCount) =>
        $"{printerCount} printers configured, but {AppVersion.ProductName} monitors at most {AppVersion.DeviceCap} printers. Remove some printers.";

    public static string IssueLimitMessage() =>
        $"max printers must be <= {AppVersion.DeviceCap} ({AppVersion.ProductName} monitors at most {AppVersion.DeviceCap} printers)";
}

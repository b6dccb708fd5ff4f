/*
 * Compile-time constants giving the product's identity, license file name, web endpoints and a
 * device cap of 250. Because they are const, their values are copied into each referencing
 * assembly at build time, so changing one means rebuilding the callers too.
 */
namespace BraveNex.Core;

/// <summary>Product identity constants.</summary>
public static class AppVersion
{
    public const string Current = "3.9.0";
    public const string AppId = "ipsfm-dashboard";
    public const string ProductName = "BraveNex Fleet Manager";
    public const string LicenseFileName = "ipsfm_key.license";
    public const string Company = "Soltania Wellavel";
    public const string Copyright = "© 2026 Soltania Wellavel. All rights reserved.";
    public const string CreatedBy = "Created by Soltania Wellavel";
    public const string WebsiteUrl = "https://belmeza.example";
    public const string CopyrightShort = "© 2026 Soltania Wellavel";
    public const string ActivateUrl = "https://belmeza.example/activate/";
    public const string LicenseCheckUrl = "https://belmeza.example/license/check.php";
    public const int DeviceCap = 250;
}

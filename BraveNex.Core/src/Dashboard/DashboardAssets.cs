/*
 * Loads three embedded resources into byte arrays once, when the class is first initialized; each
 * property holds a copy of its resource's full contents.
 */
namespace BraveNex.Core.Dashboard;

/// <summary>The dashboard assets (index.html, favicon.ico, logo.png) are embedded into the assembly.</summary>
public static class DashboardAssets
{
    private static byte[] Read(string name)
    {
        var asm = typeof(DashboardAssets).Assembly;
        // Matching is by ordinal suffix, so the first manifest name ending with the requested file
        // name wins.
        var resource = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(name, StringComparison.Ordinal));
        if (resource is null)
            throw new InvalidOperationException($"Missing embedded resource {name}. Found: {string.Join(", ", asm.GetManifestResourceNames())}");
        using var stream = asm.GetManifestResourceStream(resource)!;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A missing resource throws during static initialization, so the first access to any of these
    /// properties fails.
    /// </summary>
    public static byte[] IndexHtml { get; } = Read("index.html");
    public static byte[] Favicon { get; } = Read("favicon.ico");
    public static byte[] LogoPng { get; } = Read("logo.png");
}

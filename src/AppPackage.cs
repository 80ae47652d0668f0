using System.Runtime.InteropServices;

namespace BriroLia;

/// <summary>
/// Detects whether the app runs with MSIX package identity.
/// </summary>
internal static class AppPackage
{
    private const int AppModelErrorNoPackage = 15700;

    public const string PaymentProcessor = "Square";

    /// <summary>
    /// Detection runs once, when the type is first used.
    /// </summary>
    public static bool IsPackaged { get; } = DetectPackaged();

    private static bool DetectPackaged()
    {
        try
        {
            int length = 0;
            // With a zero length and no buffer, the call reports the no-package code when there is
            // no identity. Any other result means a package is present.
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch
        {
            // If the API cannot be called, the app is treated as unpackaged.
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>
    /// The filesystem path a shell or user should see. An unpackaged build uses
    /// the expected location directly; the MSIX package writes under its virtual
    /// AppData root, so map paths under those roots to the package's redirected
    /// location when it exists.
    /// </summary>
    public static string VisiblePath(string path)
    {
        if (!IsPackaged) return path;
        try
        {
            string currentLocal = Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path;
            foreach (var (special, relative) in new[]
            {
                (Environment.SpecialFolder.LocalApplicationData, "Local"),
                (Environment.SpecialFolder.ApplicationData, "Roaming")
            })
            {
                string expected = Environment.GetFolderPath(special).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!path.StartsWith(expected, StringComparison.OrdinalIgnoreCase)) continue;
                // The rest of the path after the root is placed under the package cache, as
                // "<LocalCache>\Local\..." or "<LocalCache>\Roaming\...".
                string relocated = Path.Combine(currentLocal, relative, path[expected.Length..]);
                // If the mapped location does not exist, the original path is returned unchanged.
                return File.Exists(relocated) || Directory.Exists(relocated) ? relocated : path;
            }
        }
        catch { }
        return path;
    }
}

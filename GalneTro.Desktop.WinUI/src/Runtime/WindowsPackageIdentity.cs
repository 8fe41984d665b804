using System.Runtime.InteropServices;

namespace GalneTro.Desktop.WinUI.Runtime;

internal static class WindowsPackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// True when the process runs with a package identity (MSIX); this build ships unpackaged.
    /// </summary>
    public static bool IsPackaged { get; } = ReadIsPackaged();

    private static bool ReadIsPackaged()
    {
        uint length = 0;
        return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
}

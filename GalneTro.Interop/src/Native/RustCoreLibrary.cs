/*
 * Loads the galnetro_core native library from the application directory and checks it before use.
 * The static constructor registers ResolveImport, so DllImports of that name in this assembly go
 * to EnsureTrustedHandle. That method, under a lock, compares the file's SHA-256 with a constant,
 * loads the library once and caches the handle. EnsureRuntimeIntegrity repeats the hash on each
 * call and checks that the archive and license native APIs report the same version string. It
 * remembers the first agreed version, so a later change is rejected. Failed checks go to
 * RuntimeSecurityViolation.Reject, which ends the process.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GalneTro.Interop.Archives;
using GalneTro.Interop.Licensing;

namespace GalneTro.Interop.Native;

public static class RustCoreLibrary
{
    public const string Name = "galnetro_core";

    private static readonly object Sync = new();

    /// <summary>
    /// Module handle from NativeLibrary.Load; it is zero until the first successful load, then
    /// reused for imports and export lookups.
    /// </summary>
    private static nint _trustedHandle;

    private static bool _integrityValidated;

    /// <summary>
    /// First version string both native APIs agreed on; every later check must match it exactly.
    /// </summary>
    private static string? _trustedVersion;

    static RustCoreLibrary()
    {
        // For any other library name the resolver returns zero, which lets the runtime fall back
        // to its default probing.
        NativeLibrary.SetDllImportResolver(typeof(RustCoreLibrary).Assembly, ResolveImport);
    }

    public static bool IsAvailable()
    {
        try
        {
            // An exception, such as a failed load, becomes false here. But Reject calls FailFast,
            // so a failed hash or version check ends the process instead of returning false.
            EnsureRuntimeIntegrity();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void EnsureRuntimeIntegrity()
    {
        ProcessHardeningGuard.EnsureTrustedRuntime();

        var libraryPath = ResolveLibraryPath();
        VerifyFingerprint(libraryPath);
        // Loads and caches the handle before the version check, because reading versions calls
        // native imports that resolve through this handle.
        _ = EnsureTrustedHandle();
        EnsureVersionConsistency();
        RustCoreExportGuard.EnsureStableExports();
    }

    private static nint ResolveImport(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, Name, StringComparison.Ordinal))
        {
            return nint.Zero;
        }

        return EnsureTrustedHandle();
    }

    private static void EnsureVersionConsistency()
    {
        lock (Sync)
        {
            var archiveVersion = ReadArchiveCoreVersion();
            var licenseVersion = ReadLicenseCoreVersion();

            // A null or blank archive version is rejected, as is any ordinal difference from the
            // license version, for example "1.2.0" against "1.2.0 ".
            if (string.IsNullOrWhiteSpace(archiveVersion) ||
                !string.Equals(archiveVersion, licenseVersion, StringComparison.Ordinal))
            {
                RuntimeSecurityViolation.Reject("Rust core version cross-check failed.");
            }

            // Skipped on the first call while _trustedVersion is unset; after that the version
            // must stay the same for the life of the process.
            if (!string.IsNullOrWhiteSpace(_trustedVersion) &&
                !string.Equals(_trustedVersion, archiveVersion, StringComparison.Ordinal))
            {
                RuntimeSecurityViolation.Reject("Rust core version drift detected.");
            }

            _trustedVersion = archiveVersion;
        }
    }

    private static string ReadArchiveCoreVersion()
    {
        var status = ArchiveNativeMethods.GetVersion(out var valuePtr);
        var value = NativeString.ReadAndFree(valuePtr);

        // Reject is marked DoesNotReturn, so the compiler treats value as non-null after this
        // check.
        if (status != NativeStatusCode.Ok || string.IsNullOrWhiteSpace(value))
        {
            RuntimeSecurityViolation.Reject("Rust archive core version check failed.");
        }

        return value;
    }

    private static string ReadLicenseCoreVersion()
    {
        var status = LicenseNativeMethods.GetVersion(out var valuePtr);
        var value = NativeString.ReadAndFree(valuePtr);

        if (status != NativeStatusCode.Ok || string.IsNullOrWhiteSpace(value))
        {
            RuntimeSecurityViolation.Reject("Rust license core version check failed.");
        }

        return value;
    }

    private static void VerifyFingerprint(string libraryPath)
    {
        const string expectedSha256 = RustCoreLibraryFingerprint.ExpectedSha256;

        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return;
        }

        if (!File.Exists(libraryPath))
        {
            RuntimeSecurityViolation.Reject("Rust core library path is no longer available.");
        }

        using var stream = File.OpenRead(libraryPath);
        // ToHexString yields uppercase hex; the case-insensitive comparison also accepts a
        // lowercase expected digest.
        var actualSha256 = Convert.ToHexString(SHA256.HashData(stream));

        if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeSecurityViolation.Reject("Rust core integrity check failed.");
        }
    }

    private static nint EnsureTrustedHandle()
    {
        // Double-checked: later calls take this lock-free path, and the recheck inside the lock
        // stops concurrent first calls from loading twice.
        if (_integrityValidated && _trustedHandle != nint.Zero)
        {
            return _trustedHandle;
        }

        lock (Sync)
        {
            if (_integrityValidated && _trustedHandle != nint.Zero)
            {
                return _trustedHandle;
            }

            var libraryPath = ResolveLibraryPath();
            if (!File.Exists(libraryPath))
            {
                RuntimeSecurityViolation.Reject($"Protected Rust core is missing: {libraryPath}");
            }

            VerifyFingerprint(libraryPath);
            _trustedHandle = NativeLibrary.Load(libraryPath);
            _integrityValidated = true;
            return _trustedHandle;
        }
    }

    internal static nint GetTrustedExportAddress(string exportName)
    {
        var trustedHandle = EnsureTrustedHandle();

        // Rejects both a missing symbol and one that resolves to address zero.
        if (!NativeLibrary.TryGetExport(trustedHandle, exportName, out var exportAddress) ||
            exportAddress == nint.Zero)
        {
            RuntimeSecurityViolation.Reject(
                $"Protected Rust core export is missing: {exportName}");
        }

        return exportAddress;
    }

    internal static nint GetTrustedModuleHandle()
    {
        return EnsureTrustedHandle();
    }

    private static string ResolveLibraryPath()
    {
        // Windows uses the bare name. macOS and other systems add the lib prefix with their own
        // extension. All are looked up in AppContext.BaseDirectory.
        var fileName = OperatingSystem.IsWindows()
            ? "galnetro_core.dll"
            : OperatingSystem.IsMacOS()
                ? "libgalnetro_core.dylib"
                : "libgalnetro_core.so";

        return Path.Combine(AppContext.BaseDirectory, fileName);
    }
}

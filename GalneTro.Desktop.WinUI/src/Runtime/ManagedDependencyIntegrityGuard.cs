/*
 * Confirms that the running host and its managed dependencies are strong-name signed assemblies
 * loaded from the application base directory, and that each dependency file matches its manifest
 * digest. The host is checked first. The assembly containing this class and the entry assembly
 * must both be named GalneTro.Desktop.WinUI, load from the expected path and share one public key
 * token, and the process image must be the expected .exe. That token is then required of every
 * dependency listed in ManagedDependencyFingerprintManifest. After the token check, the dependency
 * file on disk is hashed and compared with the manifest.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using GalneTro.Application.Archives;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Native;

namespace GalneTro.Desktop.WinUI.Runtime;

internal static class ManagedDependencyIntegrityGuard
{
    private const string HostAssemblyFileName = "GalneTro.Desktop.WinUI.dll";
    private const string HostExecutableFileName = "GalneTro.Desktop.WinUI.exe";

    /// <summary>
    /// Maps manifest file names, ignoring case, to assemblies already loaded through a type they
    /// define, so the checks apply to the copies the process actually uses. A manifest name outside
    /// this map is rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Assembly> ExpectedAssemblies =
        new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase)
        {
            ["GalneTro.Application.dll"] = typeof(CurrentArchiveWorkflowService).Assembly,
            ["GalneTro.Interop.dll"] = typeof(RustCoreLibrary).Assembly,
            ["GalneTro.Domain.dll"] = typeof(LicensePayload).Assembly
        };

    public static void EnsureTrustedDependencies()
    {
        // The host check must come first, because the token it returns is the one every dependency
        // has to carry.
        var expectedToken = EnsureTrustedApplicationHost();

        foreach (var entry in ManagedDependencyFingerprintManifest.Entries)
        {
            if (!ExpectedAssemblies.TryGetValue(entry.FileName, out var expectedAssembly))
            {
                RuntimeSecurityViolation.Reject(
                    $"Managed runtime integrity manifest contains an unknown assembly entry: {entry.FileName}");
            }
            // The loaded assembly's path and token are checked before the file at that same path
            // is hashed.
            EnsureTrustedAssemblyFile(expectedAssembly, entry.FileName, expectedToken);
            EnsureTrustedAssemblyFingerprint(entry);
        }
    }

    private static void EnsureTrustedAssemblyFingerprint(ManagedDependencyFingerprint entry)
    {
        var path = Path.Combine(AppContext.BaseDirectory, entry.FileName);
        if (!File.Exists(path))
        {
            RuntimeSecurityViolation.Reject($"Managed dependency is missing: {entry.FileName}");
        }

        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
        // lowercase digests in the manifest.
        var sha256 = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeSecurityViolation.Reject($"Managed dependency integrity check failed for {entry.FileName}.");
        }
    }

    private static string EnsureTrustedApplicationHost()
    {
        var hostAssembly = typeof(ManagedDependencyIntegrityGuard).Assembly;
        EnsureTrustedAssemblyIdentity(hostAssembly, HostAssemblyFileName, "GalneTro.Desktop.WinUI");

        var entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly is null)
        {
            RuntimeSecurityViolation.Reject("Managed application host entry assembly could not be resolved.");
        }

        EnsureTrustedAssemblyIdentity(entryAssembly, HostAssemblyFileName, "GalneTro.Desktop.WinUI");
        EnsureMatchingStrongName(hostAssembly, HostAssemblyFileName, entryAssembly);

        // Any exception while inspecting the current process is also turned into a rejection.
        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            var expectedExecutablePath = Path.Combine(AppContext.BaseDirectory, HostExecutableFileName);
            // MainModule can be null, and PathsEqual treats that as a mismatch.
            if (!PathsEqual(currentProcess.MainModule?.FileName, expectedExecutablePath))
            {
                RuntimeSecurityViolation.Reject("Managed application host executable path check failed.");
            }
        }
        catch (Exception ex)
        {
            RuntimeSecurityViolation.Reject("Managed application host executable validation failed.", ex);
        }

        return GetStrongNameTokenHex(hostAssembly, HostAssemblyFileName);
    }

    private static void EnsureTrustedAssemblyFile(Assembly assembly, string fileName, string expectedToken)
    {
        // No name is required here, so a dependency is held only to its path and, by the caller,
        // its token.
        EnsureTrustedAssemblyIdentity(assembly, fileName);
        var actualToken = GetStrongNameTokenHex(assembly, fileName);
        if (!string.Equals(actualToken, expectedToken, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeSecurityViolation.Reject($"Managed dependency strong-name token mismatch detected for {fileName}.");
        }
    }

    private static void EnsureTrustedAssemblyIdentity(Assembly assembly, string fileName, string? requiredAssemblyName = null)
    {
        var assemblyName = assembly.GetName().Name;
        if (!string.IsNullOrWhiteSpace(requiredAssemblyName) &&
            !string.Equals(assemblyName, requiredAssemblyName, StringComparison.Ordinal))
        {
            RuntimeSecurityViolation.Reject($"Managed assembly identity check failed for {fileName}.");
        }

        var expectedPath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!PathsEqual(assembly.Location, expectedPath))
        {
            RuntimeSecurityViolation.Reject($"Managed dependency path check failed for {fileName}.");
        }
    }

    private static void EnsureMatchingStrongName(Assembly expectedAssembly, string expectedFileName, Assembly actualAssembly)
    {
        var expectedToken = GetStrongNameTokenHex(expectedAssembly, expectedFileName);
        var actualToken = GetStrongNameTokenHex(actualAssembly, expectedFileName);
        if (!string.Equals(expectedToken, actualToken, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeSecurityViolation.Reject($"Managed application host strong-name token mismatch detected for {expectedFileName}.");
        }
    }

    /// <summary>
    /// An unsigned assembly has a null or empty token and is rejected. Example: the token bytes AB
    /// 01 become "AB01".
    /// </summary>
    private static string GetStrongNameTokenHex(Assembly assembly, string fileName)
    {
        var token = assembly.GetName().GetPublicKeyToken();
        if (token is null || token.Length == 0)
        {
            RuntimeSecurityViolation.Reject($"Managed assembly is not strong-name signed: {fileName}.");
        }

        return Convert.ToHexString(token!);
    }

    /// <summary>
    /// Empty or whitespace paths never match, so an assembly with an empty Location fails the path
    /// check. Both sides go through GetFullPath and are compared ignoring case, as Windows paths
    /// are.
    /// </summary>
    private static bool PathsEqual(string? left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }
}

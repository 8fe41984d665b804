/*
 * Checks at run time that selected methods in three known assemblies still carry their expected
 * IL. For each manifest entry, the public ResolveMethod maps the assembly file name to a loaded
 * assembly and finds the declaring type, then the private overload picks exactly one method.
 * EnsureTrustedCriticalMethods hashes that method's IL bytes with SHA-256 and compares the hex
 * text with the entry. Lookup failures and hash mismatches go to RuntimeSecurityViolation.Reject,
 * while a method match count other than one throws InvalidOperationException.
 */
using System.Reflection;
using System.Security.Cryptography;
using GalneTro.Interop.Native;

namespace GalneTro.Desktop.WinUI.Runtime;

/// <summary>
/// Identifies one method by assembly file, type, name, parameter count and metadata token, with its
/// expected IL hash in hex.
/// </summary>
internal readonly record struct CriticalMethodFingerprint(
    string AssemblyFileName,
    string DeclaringTypeName,
    string MethodName,
    int ParameterCount,
    int MetadataToken,
    string Sha256);

internal static class CriticalMethodIntegrityGuard
{
    /// <summary>
    /// Keys ignore case, so "galnetro.domain.dll" finds the same entry, and each assembly comes
    /// from a compile-time type reference rather than a path.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Assembly> ExpectedAssemblies =
        new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase)
        {
            ["GalneTro.Application.dll"] = typeof(GalneTro.Application.Archives.CurrentArchiveWorkflowService).Assembly,
            ["GalneTro.Interop.dll"] = typeof(RustCoreLibrary).Assembly,
            ["GalneTro.Domain.dll"] = typeof(GalneTro.Domain.Licensing.LicensePayload).Assembly,
        };

    public static void EnsureTrustedCriticalMethods()
    {
        foreach (var entry in CriticalMethodFingerprintManifest.Entries)
        {
            // A method without a body, such as an abstract one, gives a null body, so il stays
            // null and takes the reject branch.
            var il = ResolveMethod(entry).GetMethodBody()?.GetILAsByteArray();
            if (il is null || il.Length == 0)
            {
                RuntimeSecurityViolation.Reject(
                    $"Critical method IL could not be read for {entry.DeclaringTypeName}.{entry.MethodName}.");
            }

            // ToHexString yields 64 uppercase characters, and the ignore-case comparison lets the
            // manifest store lowercase hex.
            var actual = Convert.ToHexString(SHA256.HashData(il));
            if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                RuntimeSecurityViolation.Reject(
                    $"Critical method integrity check failed for {entry.DeclaringTypeName}.{entry.MethodName}.");
            }
        }
    }

    internal static MethodInfo ResolveMethod(CriticalMethodFingerprint entry)
    {
        if (!ExpectedAssemblies.TryGetValue(entry.AssemblyFileName, out var assembly))
        {
            RuntimeSecurityViolation.Reject(
                $"Critical method integrity manifest contains an unknown assembly entry: {entry.AssemblyFileName}");
        }

        var type = assembly.GetType(entry.DeclaringTypeName, throwOnError: false, ignoreCase: false);
        if (type is null)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical method declaring type is missing: {entry.DeclaringTypeName}");
        }

        return ResolveMethod(type!, entry);
    }

    private static MethodInfo ResolveMethod(Type type, CriticalMethodFingerprint entry)
    {
        // DeclaredOnly leaves out inherited methods, and the token filter tells apart overloads
        // that share a name and parameter count.
        var methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(method => string.Equals(method.Name, entry.MethodName, StringComparison.Ordinal))
            .Where(method => method.GetParameters().Length == entry.ParameterCount)
            .Where(method => method.MetadataToken == entry.MetadataToken)
            .ToArray();

        // Both no match and several matches end here.
        if (methods.Length != 1)
        {
            throw new InvalidOperationException(
                $"Critical method lookup is ambiguous for {entry.DeclaringTypeName}.{entry.MethodName}/{entry.ParameterCount}.");
        }

        return methods[0];
    }
}

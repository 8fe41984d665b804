/*
 * Packages file paths into a zip and extracts zip bytes through native archive methods, returning
 * null whenever the native library or entry point is missing so callers can take another route.
 * Arguments and results cross as text: paths as a JSON array, zip bytes as Base64, extracted
 * entries as a JSON list. Each call reads both native output handles before judging the status,
 * and a status other than Ok or NotAvailable becomes an InvalidOperationException.
 */
using System.Text.Json;
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Archives;

public static class NativeZipPackager
{
    public static bool IsAvailable()
    {
        return RustCoreLibrary.IsAvailable();
    }

    public static byte[]? TryPackage(IReadOnlyList<string> paths, string operationGrant)
    {
        if (!RustCoreLibrary.IsAvailable())
        {
            return null;
        }

        try
        {
            // A list such as a.txt and b crosses as the JSON array ["a.txt","b"].
            var pathsJson = JsonSerializer.Serialize(paths);
            var status = ArchiveNativeMethods.PackagePathsJson(
                pathsJson,
                operationGrant,
                out var outputHandle,
                out var errorHandle);

            // Both handles go through ReadAndFree before the status is checked, so failure paths
            // pass through it too.
            var output = NativeString.ReadAndFree(outputHandle);
            var error = NativeString.ReadAndFree(errorHandle);

            // A NotAvailable status is handled like a missing library: null, not an exception.
            if (status == NativeStatusCode.NotAvailable)
            {
                return null;
            }

            if (status != NativeStatusCode.Ok)
            {
                throw new InvalidOperationException(error ?? $"Rust archive core failed with status {status}.");
            }

            // The archive comes back as Base64 text; a null output decodes to an empty array.
            return Convert.FromBase64String(output ?? string.Empty);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    public static IReadOnlyList<string>? TryExtract(
        byte[] zipBytes,
        string destination,
        string operationGrant)
    {
        if (!RustCoreLibrary.IsAvailable())
        {
            return null;
        }

        try
        {
            // The archive bytes are sent to native code as a Base64 string.
            var status = ArchiveNativeMethods.ExtractZipJson(
                Convert.ToBase64String(zipBytes),
                destination,
                operationGrant,
                out var outputHandle,
                out var errorHandle);

            var output = NativeString.ReadAndFree(outputHandle);
            var error = NativeString.ReadAndFree(errorHandle);

            if (status == NativeStatusCode.NotAvailable)
            {
                return null;
            }

            if (status != NativeStatusCode.Ok)
            {
                throw new InvalidOperationException(error ?? $"Rust archive core failed with status {status}.");
            }

            // A null output counts as an empty list, while a literal JSON null throws.
            return JsonSerializer.Deserialize<List<string>>(output ?? "[]")
                ?? throw new InvalidOperationException("Rust archive core returned an invalid extracted entry list.");
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }
}

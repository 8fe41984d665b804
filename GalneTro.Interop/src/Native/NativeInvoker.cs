using System.Text.Json;

namespace GalneTro.Interop.Native;

internal delegate NativeStatusCode NativeCall(out nint result, out nint error);

/// <summary>
/// The shared call pattern of the managed front ends: null when the core is unavailable (missing
/// library or export, or NotAvailable); an exception with the core's message for any other failure.
/// </summary>
internal static class NativeInvoker
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Both out strings are read and freed before the status is checked; an Ok call with no result
    /// string gives an empty string, so only an unusable core gives null.
    /// </summary>
    public static string? TryCall(NativeCall call, string coreName)
    {
        if (!RustCoreLibrary.IsAvailable())
        {
            return null;
        }

        try
        {
            var status = call(out var resultPtr, out var errorPtr);
            var result = NativeString.ReadAndFree(resultPtr);
            var error = NativeString.ReadAndFree(errorPtr);
            if (status == NativeStatusCode.NotAvailable)
            {
                return null;
            }

            return status == NativeStatusCode.Ok
                ? result ?? string.Empty
                : throw new InvalidOperationException(error ?? $"Rust {coreName} core failed with status {status}.");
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

    public static T? TryCallJson<T>(NativeCall call, string coreName) where T : class =>
        TryCall(call, coreName) is { } json
            ? JsonSerializer.Deserialize<T>(json, JsonOptions)
              ?? throw new InvalidOperationException($"Rust {coreName} core returned an invalid result.")
            : null;
}

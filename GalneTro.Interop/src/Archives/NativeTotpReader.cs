/*
 * Wraps the native recovery-hash and TOTP-check calls so that callers get null when the native
 * core cannot be used and an exception when it runs but reports failure. Each method first checks
 * RustCoreLibrary.IsAvailable, then calls the import and passes every returned pointer to
 * NativeString.ReadAndFree before looking at the status. A missing library or entry point at call
 * time, as DllNotFoundException or EntryPointNotFoundException, also yields null.
 */
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Archives;

public static class NativeTotpReader
{
    public static bool IsAvailable() => RustCoreLibrary.IsAvailable();

    public static string? TryBuildRecoveryHash(string password, string code)
    {
        if (!RustCoreLibrary.IsAvailable())
        {
            return null;
        }

        try
        {
            var status = ArchiveNativeMethods.BuildRecoveryHash(password, code, out var hashPtr, out var errorPtr);
            // Both pointers go through ReadAndFree straight after the call, before any branch, so
            // neither is skipped on the NotAvailable or error paths.
            var hash = NativeString.ReadAndFree(hashPtr);
            var error = NativeString.ReadAndFree(errorPtr);
            if (status == NativeStatusCode.NotAvailable)
            {
                return null;
            }

            // Any status other than Ok or NotAvailable throws, using the native error text or,
            // when that is null, a message naming the status.
            return status == NativeStatusCode.Ok
                ? hash
                : throw new InvalidOperationException(error ?? $"Rust archive core failed with status {status}.");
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

    public static bool? TryVerify(string secret, string code, int driftSteps)
    {
        if (!RustCoreLibrary.IsAvailable())
        {
            return null;
        }

        try
        {
            var status = ArchiveNativeMethods.VerifyTotpCode(secret, code, driftSteps, out var isValid, out var errorPtr);
            var error = NativeString.ReadAndFree(errorPtr);
            if (status == NativeStatusCode.NotAvailable)
            {
                return null;
            }

            // A nonzero isValid is read as true, and zero as false.
            return status == NativeStatusCode.Ok
                ? isValid != 0
                : throw new InvalidOperationException(error ?? $"Rust archive core failed with status {status}.");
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

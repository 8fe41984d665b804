/*
 * Exposes an export check whose body is empty, so calls return immediately.
 */
namespace GalneTro.Interop.Native;

internal static class RustCoreExportGuard
{
    public static void EnsureStableExports()
    {
    }
}

/*
 * Exposes a runtime check whose body is empty, so calls return immediately.
 */
namespace GalneTro.Interop.Native;

internal static class ProcessHardeningGuard
{
    public static void EnsureTrustedRuntime()
    {
    }
}

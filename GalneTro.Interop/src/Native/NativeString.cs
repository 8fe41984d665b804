/*
 * Copies a native UTF-8 string into a managed string, then frees the pointer through the archive
 * core even if copying throws; a zero pointer yields null.
 */
using System.Runtime.InteropServices;
using GalneTro.Interop.Archives;

namespace GalneTro.Interop.Native;

internal static class NativeString
{
    public static string? ReadAndFree(nint value)
    {
        if (value == nint.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(value);
        }
        finally
        {
            ArchiveNativeMethods.FreeString(value);
        }
    }
}

/*
 * Ends the process after a failed check. Reject first tries to show a Windows error dialog with
 * the message, then calls Environment.FailFast, so it never returns to its caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace GalneTro.Interop.Native;

public static class RuntimeSecurityViolation
{
    [DoesNotReturn]
    public static void Reject(string message, Exception? exception = null)
    {
        TryShowMessage(message);
        Terminate(message, exception);
    }

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(
        nint hWnd,
        string text,
        string caption,
        uint type);

    [DoesNotReturn]
    private static void Terminate(string message, Exception? exception)
    {
        Environment.FailFast(message, exception);
    }

    private static void TryShowMessage(string message)
    {
        // MessageBoxW is a user32 import, so on other platforms or without a desktop this call can
        // throw; the catch lets termination still happen.
        try
        {
            MessageBoxW(nint.Zero, message + "\n\nThe application will be closed.", "GalneTro", 0x00000010);
        }
        catch
        {
            // The message is only a convenience signal; process termination comes next.
        }
    }
}

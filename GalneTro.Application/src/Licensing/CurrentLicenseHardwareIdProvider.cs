/*
 * Derives a machine identifier by joining an OS tag, the computer name, the processor identifier
 * and the Windows machine GUID with '|', skipping blank parts. The joined text is hashed with
 * SHA-256 into 64 uppercase hex characters, so changing any part or their order changes the
 * identifier.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseHardwareIdProvider
{
    public static string GetHardwareId()
    {
        var parts = new[]
        {
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win32" : RuntimeInformation.OSDescription,
            Environment.GetEnvironmentVariable("COMPUTERNAME") ?? string.Empty,
            Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty,
            GetMachineGuid()
        }.Where(part => !string.IsNullOrWhiteSpace(part));

        var payload = string.Join("|", parts);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    private static string GetMachineGuid()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return string.Empty;
        }

        try
        {
            // A registry failure, or a missing key or value, yields an empty part, which
            // GetHardwareId then omits.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

using System.Security.Cryptography;
using System.Text;

namespace GalneTro.Application.Licensing;

/// <summary>
/// AES-256-GCM under a key derived (HKDF-SHA256) from this device's hardware id, so a cache copied
/// to another machine, or edited, fails to unprotect. Output: Base64 of nonce | ciphertext | tag.
/// </summary>
internal static class CurrentLicenseCacheProtector
{
    public const string Kind = "aesgcm-device-v1";

    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Protect(string plaintext)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var output = new byte[NonceSize + plainBytes.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(), TagSize);
        aes.Encrypt(nonce, plainBytes, output.AsSpan(NonceSize, plainBytes.Length), output.AsSpan(NonceSize + plainBytes.Length), Encoding.UTF8.GetBytes(Kind));
        return Convert.ToBase64String(output);
    }

    /// <summary>
    /// Throws when the data is not Base64, is truncated, or does not authenticate on this device.
    /// </summary>
    public static string Unprotect(string protectedValue)
    {
        var input = Convert.FromBase64String(protectedValue);
        if (input.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected license data is truncated.");
        }

        var plainBytes = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(), TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize, plainBytes.Length), input.AsSpan(NonceSize + plainBytes.Length), plainBytes, Encoding.UTF8.GetBytes(Kind));
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// The unprotected text of a protected file; null when it is missing or does not unprotect on
    /// this device.
    /// </summary>
    public static string? LoadFile(string path)
    {
        try
        {
            return File.Exists(path) ? Unprotect(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveFile(string path, string plaintext)
    {
        Directory.CreateDirectory(CurrentLicenseConstants.AppStateDirectory);
        File.WriteAllText(path, Protect(plaintext));
    }

    private static byte[] DeriveKey() =>
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(CurrentLicenseHardwareIdProvider.GetHardwareId()),
            32,
            Encoding.UTF8.GetBytes("GalneTro.LicenseCache"),
            Encoding.UTF8.GetBytes(Kind));
}

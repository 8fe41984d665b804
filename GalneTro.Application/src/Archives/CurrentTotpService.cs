using System.Security.Cryptography;
using GalneTro.Interop.Archives;

namespace GalneTro.Application.Archives;

public static class CurrentTotpService
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// A random 160-bit secret in Base32 (32 characters), the form authenticator apps read.
    /// </summary>
    public static string GenerateSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var builder = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(Base32Alphabet[(buffer >> bits) & 31]);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Checks the code against the secret, one 30-second step either side; false when the core
    /// cannot say.
    /// </summary>
    public static bool Verify(string secret, string code) => NativeTotpReader.TryVerify(secret, code, 1) is true;
}

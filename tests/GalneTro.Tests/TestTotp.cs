/*
 * Decodes a Base32 secret into key bytes and derives the TOTP code for the current 30-second step
 * with HMAC-SHA1. Tests can then compare the app's TOTP code with a separate computation.
 */
using System.Security.Cryptography;

namespace GalneTro.Tests;

/// <summary>
/// Computes an RFC 6238 code (HMAC-SHA1, 6 digits, 30 s) as an authenticator app would.
/// </summary>
internal static class TestTotp
{
    public static string CodeNow(string base32Secret)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in base32Secret)
        {
            // The input must be uppercase Base32 without padding, as GenerateSecret yields. Any
            // other character gives -1 here.
            buffer = (buffer << 5) | alphabet.IndexOf(ch);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                // The top eight of the bits gathered so far become one byte. A 32-character secret
                // gives 160 bits, which is 20 bytes.
                key.Add((byte)(buffer >> bits));
            }
        }

        // The step counter is Unix seconds divided by 30, e.g. 95 s gives 3.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
        {
            // RFC 6238 needs the 8-byte counter in big-endian order, hence the reverse on
            // little-endian machines.
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        // The low nibble of the last byte picks an offset from 0 to 15. With the 20-byte HMAC-SHA1
        // result, offset + 3 is at most 18, so the read stays in range.
        var offset = hash[^1] & 0x0F;
        // Masking with 0x7F clears the top bit, so the 31-bit value is never negative.
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // The remainder is zero-padded to six digits, e.g. 42 becomes "000042".
        return (value % 1_000_000).ToString("D6");
    }
}

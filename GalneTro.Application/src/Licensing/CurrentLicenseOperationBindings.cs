/*
 * Produces operation bindings: SHA-256 digests, as uppercase hex, over a fixed list of named byte
 * fields for each operation. Each public method fixes the field names and their order, converts
 * strings to UTF-8 and path lists to JSON, and hands the fields to Build. The same inputs always
 * give the same digest. Changing any value, field name or field order gives a different one, so
 * editing a layout here changes every binding it produces.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseOperationBindings
{
    public static string ForPath(string path) => Build(("path", Encoding.UTF8.GetBytes(path)));

    /// <summary>
    /// Serialising the list as JSON makes the order and boundaries of the source paths part of the
    /// digest.
    /// </summary>
    public static string ForCreateWorkflow(IReadOnlyList<string> sourcePaths, string outputPath) =>
        Build(
            ("source_paths_json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sourcePaths))),
            ("output_path", Encoding.UTF8.GetBytes(outputPath)));

    public static string ForUnlockWorkflow(string archivePath, string outputDirectory) =>
        Build(
            ("archive_path", Encoding.UTF8.GetBytes(archivePath)),
            ("output_directory", Encoding.UTF8.GetBytes(outputDirectory)));

    public static string ForWriteEnvelope(string path, string headerJson, byte[] ciphertext) =>
        Build(
            ("path", Encoding.UTF8.GetBytes(path)),
            ("header_json", Encoding.UTF8.GetBytes(headerJson)),
            ("ciphertext", ciphertext));

    public static string ForPackagePaths(IReadOnlyList<string> paths) =>
        Build(("paths_json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(paths))));

    public static string ForExtractZip(byte[] zipBytes, string destinationPath) =>
        Build(
            ("zip_bytes", zipBytes),
            ("destination_path", Encoding.UTF8.GetBytes(destinationPath)));

    /// <summary>
    /// ForEncryptPayload and ForEncryptBox use the same field names, so identical arguments give
    /// identical bindings for both.
    /// </summary>
    public static string ForEncryptPayload(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret = null)
    {
        return BuildPayloadCryptoBinding(plaintext, secret, aad, purpose, keyfileSecret);
    }

    public static string ForEncryptBox(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret = null)
    {
        return BuildPayloadCryptoBinding(plaintext, secret, aad, purpose, keyfileSecret);
    }

    /// <summary>
    /// A null keyfile secret is hashed as an empty value, so null and an empty array give the same
    /// binding.
    /// </summary>
    public static string ForDecryptPayload(
        byte[] payload,
        byte[] secret,
        string boxJson,
        byte[] aad,
        byte[] purpose,
        byte[]? keyfileSecret = null) =>
        Build(
            ("payload", payload),
            ("secret", secret),
            ("box_json", Encoding.UTF8.GetBytes(boxJson)),
            ("aad", aad),
            ("purpose", purpose),
            ("keyfile_secret", keyfileSecret ?? Array.Empty<byte>()));

    public static string ForDecryptBox(string boxJson, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret = null) =>
        Build(
            ("box_json", Encoding.UTF8.GetBytes(boxJson)),
            ("secret", secret),
            ("aad", aad),
            ("purpose", purpose),
            ("keyfile_secret", keyfileSecret ?? Array.Empty<byte>()));

    private static string BuildPayloadCryptoBinding(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret)
    {
        return Build(
            ("plaintext", plaintext),
            ("secret", secret),
            ("aad", aad),
            ("purpose", purpose),
            ("keyfile_secret", keyfileSecret ?? Array.Empty<byte>()));
    }

    /// <summary>
    /// Each field is written as a 4-byte big-endian name length, the UTF-8 name, an 8-byte
    /// big-endian value length, then the value, so bytes cannot shift from one field into the next.
    /// For a path field holding "ab", the hashed bytes are 00 00 00 04, 'path', 00 00 00 00 00 00
    /// 00 02, 'a', 'b'.
    /// </summary>
    private static string Build(params (string Name, byte[] Value)[] parts)
    {
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> lengthBuffer = stackalloc byte[sizeof(ulong)];
        foreach (var (name, value) in parts)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            // Only the first four bytes of the shared buffer carry the name length. All eight
            // bytes are then reused for the value length.
            BinaryPrimitives.WriteUInt32BigEndian(lengthBuffer[..sizeof(uint)], (uint)nameBytes.Length);
            incrementalHash.AppendData(lengthBuffer[..sizeof(uint)]);
            incrementalHash.AppendData(nameBytes);
            BinaryPrimitives.WriteUInt64BigEndian(lengthBuffer, (ulong)value.Length);
            incrementalHash.AppendData(lengthBuffer);
            incrementalHash.AppendData(value);
        }

        return Convert.ToHexString(incrementalHash.GetHashAndReset());
    }
}

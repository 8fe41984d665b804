// Archive half of the native-core stand-in: packaging, key derivation, encryption, the .a2f file,
// keyfiles, recovery hashes and TOTP codes.
//
// .a2f file: "A2F4", the header length (4 bytes, big-endian), the header JSON (UTF-8, readable
// without any secret), then the ciphertext.
// Box JSON: a small secret sealed with AES-256-GCM under a key that Argon2id derives from the
// secret (and the keyfile secret as Argon2's known secret); the purpose and aad are bound in.
// A payload is encrypted with a random data key, and its box seals that key.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Konscious.Security.Cryptography;

namespace GalneTroCore;

internal static unsafe class ArchiveExports
{
    private static readonly byte[] Magic = "A2F4"u8.ToArray();
    private const int MemoryCostKiB = 19 * 1024;
    private const int Iterations = 2;
    private const int Lanes = 1;
    private const int KeyLength = 32;

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_package_paths_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int PackagePaths(byte* pathsJson, byte* grant, nint* zipBase64, nint* error) => Core.Run(zipBase64, error, () =>
    {
        var json = Core.Str(pathsJson);
        Core.DemandGrant(Core.Str(grant), "archive.package.paths", Core.Binding(("paths_json", Core.Utf8(json))));
        var paths = JsonSerializer.Deserialize(json, CoreJson.Default.StringArray) ?? [];
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var path in paths)
            {
                var source = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var parent = Path.GetDirectoryName(source) ?? source;
                if (File.Exists(source))
                {
                    zip.CreateEntryFromFile(source, EntryName(parent, source));
                }
                else if (Directory.Exists(source))
                {
                    zip.CreateEntry(EntryName(parent, source) + "/");
                    foreach (var entry in Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories))
                    {
                        if (Directory.Exists(entry))
                            zip.CreateEntry(EntryName(parent, entry) + "/");
                        else
                            zip.CreateEntryFromFile(entry, EntryName(parent, entry));
                    }
                }
                else
                {
                    throw new CoreException(Status.InvalidArgument, $"Source path does not exist: {path}");
                }
            }
        }

        return Convert.ToBase64String(buffer.ToArray());
    });

    private static string EntryName(string parent, string path) => Path.GetRelativePath(parent, path).Replace('\\', '/');

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_extract_zip_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ExtractZip(byte* zipBase64, byte* destinationPath, byte* grant, nint* extractedJson, nint* error) => Core.Run(extractedJson, error, () =>
    {
        var zipBytes = Core.Base64(zipBase64, "zip");
        var destination = Core.Str(destinationPath);
        Core.DemandGrant(Core.Str(grant), "archive.extract.zip",
            Core.Binding(("zip_bytes", zipBytes), ("destination_path", Core.Utf8(destination))));
        try
        {
            using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
            Directory.CreateDirectory(destination);
            zip.ExtractToDirectory(destination, overwriteFiles: true);
            var written = zip.Entries.Select(entry => entry.FullName).ToArray();
            return JsonSerializer.Serialize(written, CoreJson.Default.StringArray);
        }
        catch (InvalidDataException exception)
        {
            throw new CoreException(Status.InvalidArchive, $"The archive payload is not a valid package: {exception.Message}");
        }
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_encrypt_box_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int EncryptBox(byte* plaintext, byte* secret, byte* aad, byte* purpose, byte* keyfileSecret, byte* grant, nint* boxJson, nint* error) => Core.Run(boxJson, error, () =>
    {
        var (p, s, a, u, k) = (Core.Base64(plaintext, "plaintext"), Core.Base64(secret, "secret"), Core.Base64(aad, "aad"), Core.Base64(purpose, "purpose"), Core.Base64(keyfileSecret, "keyfileSecret"));
        Core.DemandGrant(Core.Str(grant), "archive.encrypt.box", CryptoBinding(p, s, a, u, k));
        return SealBox(p, s, a, u, k).ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_decrypt_box_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int DecryptBox(byte* boxJson, byte* secret, byte* aad, byte* purpose, byte* keyfileSecret, byte* grant, nint* plaintext, nint* error) => Core.Run(plaintext, error, () =>
    {
        var box = Core.Str(boxJson);
        var (s, a, u, k) = (Core.Base64(secret, "secret"), Core.Base64(aad, "aad"), Core.Base64(purpose, "purpose"), Core.Base64(keyfileSecret, "keyfileSecret"));
        Core.DemandGrant(Core.Str(grant), "archive.decrypt.box",
            Core.Binding(("box_json", Core.Utf8(box)), ("secret", s), ("aad", a), ("purpose", u), ("keyfile_secret", k)));
        return Convert.ToBase64String(OpenBox(box, s, a, u, k));
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_encrypt_payload_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int EncryptPayload(byte* plaintext, byte* secret, byte* aad, byte* purpose, byte* keyfileSecret, byte* grant, nint* resultJson, nint* error) => Core.Run(resultJson, error, () =>
    {
        var (p, s, a, u, k) = (Core.Base64(plaintext, "plaintext"), Core.Base64(secret, "secret"), Core.Base64(aad, "aad"), Core.Base64(purpose, "purpose"), Core.Base64(keyfileSecret, "keyfileSecret"));
        Core.DemandGrant(Core.Str(grant), "archive.encrypt.payload", CryptoBinding(p, s, a, u, k));
        var dataKey = RandomNumberGenerator.GetBytes(KeyLength);
        var box = SealBox(dataKey, s, a, u, k);
        return new JsonObject
        {
            ["payload"] = Convert.ToBase64String(Seal(dataKey, p, AssociatedData(a, u))),
            ["box"] = box.ToJsonString(),
            ["kdf"] = box["kdf"]!.DeepClone(),
        }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_decrypt_payload_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int DecryptPayload(byte* payloadBase64, byte* secret, byte* boxJson, byte* aad, byte* purpose, byte* keyfileSecret, byte* grant, nint* plaintext, nint* error) => Core.Run(plaintext, error, () =>
    {
        var payload = Core.Base64(payloadBase64, "payload");
        var box = Core.Str(boxJson);
        var (s, a, u, k) = (Core.Base64(secret, "secret"), Core.Base64(aad, "aad"), Core.Base64(purpose, "purpose"), Core.Base64(keyfileSecret, "keyfileSecret"));
        Core.DemandGrant(Core.Str(grant), "archive.decrypt.payload",
            Core.Binding(("payload", payload), ("secret", s), ("box_json", Core.Utf8(box)), ("aad", a), ("purpose", u), ("keyfile_secret", k)));
        var dataKey = OpenBox(box, s, a, u, k);
        return Convert.ToBase64String(Open(dataKey, payload, AssociatedData(a, u)));
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_write_envelope_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int WriteEnvelope(byte* archivePath, byte* grant, byte* headerJson, byte* ciphertextBase64, nint* error) => Core.Run(null, error, () =>
    {
        var (path, header, ciphertext) = (Core.Str(archivePath), Core.Str(headerJson), Core.Base64(ciphertextBase64, "ciphertext"));
        Core.DemandGrant(Core.Str(grant), "archive.write.envelope",
            Core.Binding(("path", Core.Utf8(path)), ("header_json", Core.Utf8(header)), ("ciphertext", ciphertext)));
        var headerBytes = Core.Utf8(header);
        using var file = File.Create(path);
        file.Write(Magic);
        Span<byte> length = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, headerBytes.Length);
        file.Write(length);
        file.Write(headerBytes);
        file.Write(ciphertext);
        return null;
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_read_header_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ReadHeader(byte* archivePath, byte* grant, nint* headerJson, nint* error) => Core.Run(headerJson, error, () =>
    {
        var path = Core.Str(archivePath);
        Core.DemandGrant(Core.Str(grant), "archive.inspect.header", Core.Binding(("path", Core.Utf8(path))));
        return ReadFile(path).Header;
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_read_envelope_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ReadEnvelope(byte* archivePath, byte* grant, nint* envelopeJson, nint* error) => Core.Run(envelopeJson, error, () =>
    {
        var path = Core.Str(archivePath);
        Core.DemandGrant(Core.Str(grant), "archive.read.envelope", Core.Binding(("path", Core.Utf8(path))));
        var (header, ciphertext) = ReadFile(path);
        return new JsonObject { ["headerJson"] = header, ["ciphertext"] = Convert.ToBase64String(ciphertext) }.ToJsonString();
    });

    private static (string Header, byte[] Ciphertext) ReadFile(string path)
    {
        if (!File.Exists(path))
            throw new CoreException(Status.InvalidArgument, $"Archive file does not exist: {path}");

        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 8 || !bytes.AsSpan(0, 4).SequenceEqual(Magic))
            throw new CoreException(Status.InvalidArchive, "The file is not a GalneTro archive.");

        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(4, 4));
        if (length < 0 || length > bytes.Length - 8)
            throw new CoreException(Status.InvalidArchive, "The archive header is damaged.");

        return (System.Text.Encoding.UTF8.GetString(bytes, 8, length), bytes[(8 + length)..]);
    }

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_read_keyfile_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ReadKeyfile(byte* keyfilePath, nint* keyfileJson, nint* error) => Core.Run(keyfileJson, error, () =>
    {
        var path = Core.Str(keyfilePath);
        if (!File.Exists(path))
            throw new CoreException(Status.InvalidArgument, $"Keyfile does not exist: {path}");

        var secret = File.ReadAllBytes(path);
        if (secret.Length == 0)
            throw new CoreException(Status.InvalidArgument, "The keyfile is empty.");

        return new JsonObject
        {
            ["secret"] = Convert.ToBase64String(secret),
            ["fingerprint"] = Convert.ToHexString(SHA256.HashData(secret)),
            ["extension"] = Path.GetExtension(path),
            ["randomByteLength"] = secret.Length,
        }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_build_recovery_hash", CallConvs = [typeof(CallConvCdecl)])]
    public static int BuildRecoveryHash(byte* password, byte* code, nint* hash, nint* error) => Core.Run(hash, error, () =>
        Convert.ToHexString(HMACSHA256.HashData(Core.Utf8(Core.Str(password)), Core.Utf8(Core.Str(code).Trim().ToUpperInvariant()))));

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_verify_totp_code", CallConvs = [typeof(CallConvCdecl)])]
    public static int VerifyTotpCode(byte* secret, byte* code, int driftSteps, int* isValid, nint* error)
    {
        *isValid = 0;
        return Core.Run(null, error, () =>
        {
            *isValid = Totp.Verify(Core.Str(secret), Core.Str(code), driftSteps, DateTimeOffset.UtcNow) ? 1 : 0;
            return null;
        });
    }

    private static string CryptoBinding(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[] keyfileSecret) =>
        Core.Binding(("plaintext", plaintext), ("secret", secret), ("aad", aad), ("purpose", purpose), ("keyfile_secret", keyfileSecret));

    private static byte[] AssociatedData(byte[] aad, byte[] purpose)
    {
        var data = new byte[4 + purpose.Length + aad.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(data, purpose.Length);
        purpose.CopyTo(data, 4);
        aad.CopyTo(data, 4 + purpose.Length);
        return data;
    }

    private static JsonObject SealBox(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[] keyfileSecret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = DeriveKey(secret, keyfileSecret, salt, MemoryCostKiB, Iterations, Lanes);
        return new JsonObject
        {
            ["version"] = 1,
            ["cipher"] = "AES-256-GCM",
            ["kdf"] = new JsonObject
            {
                ["algorithm"] = "Argon2id",
                ["memoryCostKiB"] = MemoryCostKiB,
                ["iterations"] = Iterations,
                ["lanes"] = Lanes,
                ["length"] = KeyLength,
            },
            ["salt"] = Convert.ToBase64String(salt),
            ["sealed"] = Convert.ToBase64String(Seal(key, plaintext, AssociatedData(aad, purpose))),
        };
    }

    private static byte[] OpenBox(string boxJson, byte[] secret, byte[] aad, byte[] purpose, byte[] keyfileSecret)
    {
        JsonNode box;
        byte[] salt, sealedBytes;
        int memory, iterations, lanes;
        try
        {
            box = JsonNode.Parse(boxJson)!;
            var kdf = box["kdf"]!;
            (memory, iterations, lanes) = ((int)kdf["memoryCostKiB"]!, (int)kdf["iterations"]!, (int)kdf["lanes"]!);
            salt = Convert.FromBase64String((string)box["salt"]!);
            sealedBytes = Convert.FromBase64String((string)box["sealed"]!);
        }
        catch (Exception exception) when (exception is JsonException or NullReferenceException or FormatException or InvalidOperationException)
        {
            throw new CoreException(Status.InvalidArchive, "The archive key box is damaged.");
        }

        if (memory is < 8 or > 4 * 1024 * 1024 || iterations is < 1 or > 64 || lanes is < 1 or > 64)
            throw new CoreException(Status.InvalidArchive, "The archive key box has unsupported KDF parameters.");

        return Open(DeriveKey(secret, keyfileSecret, salt, memory, iterations, lanes), sealedBytes, AssociatedData(aad, purpose));
    }

    private static byte[] DeriveKey(byte[] secret, byte[] keyfileSecret, byte[] salt, int memoryKiB, int iterations, int lanes)
    {
        using var argon2 = new Argon2id(secret)
        {
            Salt = salt,
            MemorySize = memoryKiB,
            Iterations = iterations,
            DegreeOfParallelism = lanes,
        };
        if (keyfileSecret.Length > 0)
            argon2.KnownSecret = keyfileSecret;
        return argon2.GetBytes(KeyLength);
    }

    /// <summary>nonce (12) | ciphertext | tag (16).</summary>
    private static byte[] Seal(byte[] key, byte[] plaintext, byte[] associatedData)
    {
        var output = new byte[12 + plaintext.Length + 16];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(output.AsSpan(0, 12), plaintext, output.AsSpan(12, plaintext.Length), output.AsSpan(12 + plaintext.Length), associatedData);
        return output;
    }

    private static byte[] Open(byte[] key, byte[] sealedBytes, byte[] associatedData)
    {
        if (sealedBytes.Length < 28)
            throw new CoreException(Status.InvalidArchive, "The encrypted data is truncated.");

        var plaintext = new byte[sealedBytes.Length - 28];
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plaintext.Length), sealedBytes.AsSpan(12 + plaintext.Length), plaintext, associatedData);
            return plaintext;
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new CoreException(Status.InvalidArchive, "The password, keyfile or archive data is wrong: decryption failed.");
        }
    }
}

internal static class Totp
{
    /// <summary>
    /// RFC 6238: HMAC-SHA1, 6 digits, 30-second steps, accepted within +/- driftSteps.
    /// </summary>
    public static bool Verify(string base32Secret, string code, int driftSteps, DateTimeOffset now)
    {
        code = code.Trim().Replace(" ", string.Empty);
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
            return false;

        var key = Base32Decode(base32Secret);
        var step = now.ToUnixTimeSeconds() / 30;
        for (var offset = -Math.Max(0, driftSteps); offset <= Math.Max(0, driftSteps); offset++)
        {
            if (Code(key, step + offset) == code)
                return true;
        }

        return false;
    }

    private static string Code(byte[] key, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    private static byte[] Base32Decode(string secret)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in secret.ToUpperInvariant().Where(ch => ch is not ('=' or ' ' or '-')))
        {
            var index = alphabet.IndexOf(ch);
            if (index < 0)
                throw new CoreException(Status.InvalidArgument, "The TOTP secret is not valid Base32.");
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }

        return bytes.ToArray();
    }
}

/*
 * Checks the top-level contents of the application base directory against a signed JSON manifest.
 * The manifest bytes are verified with an embedded RSA public key (SHA-256, PKCS#1 v1.5) before
 * they are parsed. The set of file names on disk must then equal the set named in the manifest,
 * and each listed file must have the recorded length and digest. The manifest and signature files
 * are left out of the inventory, as are the package metadata files when the app runs packaged. A
 * lock serialises concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalneTro.Interop.Native;

namespace GalneTro.Desktop.WinUI.Runtime;

internal static class ProtectedOutputManifestGuard
{
    private const string ManifestFileName = "GalneTro.Desktop.WinUI.output-manifest.json";
    private const string SignatureFileName = "GalneTro.Desktop.WinUI.output-manifest.sig";
    /// <summary>
    /// RSA public key in XML form, so only signatures made with the matching private key verify.
    /// </summary>
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>2hPB0hul61BN/wRNg2yirZ9KKcVD61wjVxnRk5aKL3bhZa/7UFytolJGTp2BOCwlnd9UxL1zhJGQARDTdpEZrRTl8oSiLrBOyzgrc4L6YVOVZxFluzlhQP7ggJPNCNtTzVnoZReqf3W1ZpxZaclEsSH7nhkgZD1l6ZMF6T0FFxH9xYt0eRx0tTd6teY23NquEtfO+U3xd+L2OrcDKnAihdLdMQSRsndXfEMLVN/pa9h80W21EQiWN+r+/ybDyHQ+1kWYWi6SlDpk1tiwYc0/gP14fDDM+M2yiJVA31uieAIxiehwU2od70nm/DMGRtqd5JLHHchPW4joAybZ/WohL/zMizgRf+am3ognkofnGOmqZNamlH/KOevwuZfufj8qqsgQBDblVqCf8c3S++3SsYCh/C6bAM90YDRpYNaGM9p1XB4ugJF8QdmRZN4MQ8OGsXtV2aUv75CN5y2do5CPTdAEWN/mgCYhVIeKAuEmuJh1cbEzEiEK1PeIrLZjShgF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private static readonly object Sync = new();
    /// <summary>
    /// These files are exempt from the inventory only while WindowsPackageIdentity.IsPackaged is
    /// true.
    /// </summary>
    private static readonly HashSet<string> AllowedPackagedMetadataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "[Content_Types].xml",
        "AppxBlockMap.xml",
        "AppxManifest.xml",
        "AppxSignature.p7x"
    };

    public static void EnsureTrustedOutput()
    {
        lock (Sync)
        {
            var manifestPath = Path.Combine(AppContext.BaseDirectory, ManifestFileName);
            var signaturePath = Path.Combine(AppContext.BaseDirectory, SignatureFileName);
            if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
            {
                RuntimeSecurityViolation.Reject("Protected output manifest is missing.");
            }

            var manifestBytes = File.ReadAllBytes(manifestPath);
            // The text is read as ASCII and trimmed, so a trailing newline does not break Base64
            // decoding.
            var signatureBase64 = File.ReadAllText(signaturePath, Encoding.ASCII).Trim();
            if (string.IsNullOrWhiteSpace(signatureBase64))
            {
                RuntimeSecurityViolation.Reject("Protected output manifest signature is empty.");
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException ex)
            {
                RuntimeSecurityViolation.Reject("Protected output manifest signature is invalid.", ex);
                // The return keeps signatureBytes definitely assigned for the compiler on every
                // path that reaches verification.
                return;
            }

            using var rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            // Verification covers the raw manifest bytes, so any change to them, whitespace
            // included, fails it.
            if (!rsa.VerifyData(
                    manifestBytes,
                    signatureBytes,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                RuntimeSecurityViolation.Reject("Protected output manifest signature verification failed.");
            }

            var entries = ParseManifest(manifestBytes);
            // Only top-level files are listed, and names are compared ignoring case, as Windows
            // file names are.
            var expectedFileNames = Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                .Where(fileName =>
                    !string.Equals(fileName, ManifestFileName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fileName, SignatureFileName, StringComparison.OrdinalIgnoreCase) &&
                    !ShouldIgnoreFileInventoryEntry(fileName!))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var manifestFileNames = entries
                .Select(entry => entry.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The comparison fails in both directions: an extra file on disk such as a dropped-in
            // DLL, or a manifest name with no file.
            if (!expectedFileNames.SetEquals(manifestFileNames))
            {
                RuntimeSecurityViolation.Reject("Protected output file inventory drift detected.");
            }

            foreach (var entry in entries)
            {
                var path = Path.Combine(AppContext.BaseDirectory, entry.Name);
                if (!File.Exists(path))
                {
                    RuntimeSecurityViolation.Reject($"Protected output file is missing: {entry.Name}");
                }

                var info = new FileInfo(path);
                // Length is compared before hashing, so a file of the wrong size is refused before
                // its contents are read.
                if (info.Length != entry.Length)
                {
                    RuntimeSecurityViolation.Reject($"Protected output file length drift detected for {entry.Name}.");
                }

                using var stream = info.OpenRead();
                var sha256 = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    RuntimeSecurityViolation.Reject($"Protected output file hash drift detected for {entry.Name}.");
                }
            }
        }
    }

    /// <summary>
    /// The root needs "version" equal to 1 and a "files" array, and each element needs a name, a
    /// sha256 and a non-negative length. GetProperty and GetInt32 throw on a missing property or a
    /// wrong type. Names are deduplicated ignoring case, so "App.dll" and "app.dll" together are
    /// rejected, in line with the set comparison.
    /// </summary>
    private static IReadOnlyList<ProtectedOutputFileFingerprint> ParseManifest(byte[] manifestBytes)
    {
        using var document = JsonDocument.Parse(manifestBytes);
        if (!document.RootElement.TryGetProperty("version", out var versionElement) || versionElement.GetInt32() != 1)
        {
            RuntimeSecurityViolation.Reject("Protected output manifest version is unsupported.");
        }

        if (!document.RootElement.TryGetProperty("files", out var filesElement) ||
            filesElement.ValueKind != JsonValueKind.Array)
        {
            RuntimeSecurityViolation.Reject("Protected output manifest does not contain a valid file list.");
        }

        var entries = new List<ProtectedOutputFileFingerprint>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fileElement in filesElement.EnumerateArray())
        {
            var name = fileElement.GetProperty("name").GetString();
            var sha256 = fileElement.GetProperty("sha256").GetString();
            var length = fileElement.GetProperty("length").GetInt64();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sha256) || length < 0)
            {
                RuntimeSecurityViolation.Reject("Protected output manifest contains an invalid file entry.");
            }

            if (!seenNames.Add(name))
            {
                RuntimeSecurityViolation.Reject($"Protected output manifest contains a duplicate file entry: {name}");
            }

            entries.Add(new ProtectedOutputFileFingerprint(name, length, sha256));
        }

        return entries;
    }

    private static bool ShouldIgnoreFileInventoryEntry(string fileName)
    {
        return WindowsPackageIdentity.IsPackaged && AllowedPackagedMetadataFiles.Contains(fileName);
    }
}

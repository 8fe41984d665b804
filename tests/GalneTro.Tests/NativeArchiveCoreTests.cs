/*
 * Drives the GalneTro.Interop archive front ends directly, with grant strings built here. Each
 * grant pairs an operation ID with a binding computed from the exact inputs of that call. The main
 * test follows the full path: paths to zip bytes, encryption with a password and keyfile secret,
 * the envelope written to disk, header and envelope read back, decryption, then extraction. Other
 * tests cover refused decryption, grants whose binding or operation does not match, a file that is
 * not an archive, and the native TOTP and recovery hash.
 */
using System.Text;
using GalneTro.Application.Archives;
using GalneTro.Application.Licensing;
using GalneTro.Interop.Archives;

namespace GalneTro.Tests;

/// <summary>
/// Create, open and extract behind the licence check: the native-core front ends of
/// GalneTro.Interop, with grants in the form the core stand-in checks
/// ("galnetro-grant/v1:{operationId}:{targetBinding}").
/// </summary>
public sealed class NativeArchiveCoreTests
{
    /// <summary>
    /// The same AAD and purpose bytes must reach both encrypt and decrypt, and they also go into
    /// both bindings.
    /// </summary>
    private static readonly byte[] Aad = Encoding.UTF8.GetBytes("profile");
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("payload");

    private static string Grant(string operationId, string binding) => $"galnetro-grant/v1:{operationId}:{binding}";

    private static string CreateSources(string folder)
    {
        var sources = Path.Combine(folder, "in");
        Directory.CreateDirectory(Path.Combine(sources, "docs", "nested"));
        File.WriteAllText(Path.Combine(sources, "note.txt"), "hello archive");
        File.WriteAllText(Path.Combine(sources, "docs", "nested", "deep.txt"), "deep file");
        return sources;
    }

    /// <summary>
    /// The binding takes every input that TryEncryptPayload receives, in the same values.
    /// </summary>
    private static (byte[] Payload, string Box) Encrypt(byte[] plaintext, byte[] secret, byte[]? keyfileSecret)
    {
        var sealedPayload = NativeArchiveCrypto.TryEncryptPayload(
            plaintext, secret, Aad, Purpose, keyfileSecret,
            Grant(CurrentLicenseOperationGrantKinds.ArchiveEncryptPayload,
                CurrentLicenseOperationBindings.ForEncryptPayload(plaintext, secret, Aad, Purpose, keyfileSecret)))!;
        // The box JSON comes back separately from the sealed bytes and is needed again to decrypt.
        return (sealedPayload.Payload, sealedPayload.BoxJson);
    }

    /// <summary>
    /// The decrypt binding covers the ciphertext and the box as well as the secrets.
    /// </summary>
    private static byte[]? Decrypt(byte[] payload, string box, byte[] secret, byte[]? keyfileSecret) =>
        NativeArchiveCrypto.TryDecryptPayload(
            payload, secret, box, Aad, Purpose, keyfileSecret,
            Grant(CurrentLicenseOperationGrantKinds.ArchiveDecryptPayload,
                CurrentLicenseOperationBindings.ForDecryptPayload(payload, secret, box, Aad, Purpose, keyfileSecret)));

    [Fact]
    public void FilesAndAFolderGoIntoAnArchiveFileAndComeBackOut()
    {
        var folder = TestAppState.NewFolder();
        var sources = CreateSources(folder);
        string[] paths = [Path.Combine(sources, "note.txt"), Path.Combine(sources, "docs")];
        var keyfilePath = Path.Combine(folder, "key.a2k");
        // The keyfile holds 32 ASCII bytes. TryReadKeyfile returns both its secret and a
        // descriptor, whose fingerprint is checked at the end.
        File.WriteAllBytes(keyfilePath, Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef"));
        var keyfile = NativeArchiveCrypto.TryReadKeyfile(keyfilePath)!;
        var secret = Encoding.UTF8.GetBytes("correct horse battery staple");

        // The paths mix a single file and a folder. The written list later shows the folder packed
        // recursively, under relative names with forward slashes such as "docs/nested/deep.txt".
        var zip = NativeZipPackager.TryPackage(paths, Grant(CurrentLicenseOperationGrantKinds.ArchivePackagePaths, CurrentLicenseOperationBindings.ForPackagePaths(paths)))!;
        var (payload, box) = Encrypt(zip, secret, keyfile.Secret);
        var archivePath = Path.Combine(folder, "out.a2f");
        const string headerJson = """{"format":"A2F"}""";
        // The envelope binding covers the target path, the header JSON and the payload.
        Assert.True(NativeArchiveCrypto.TryWriteEnvelope(
            archivePath, Grant(CurrentLicenseOperationGrantKinds.ArchiveWriteEnvelope, CurrentLicenseOperationBindings.ForWriteEnvelope(archivePath, headerJson, payload)),
            headerJson, payload));

        // Reading the header and reading the envelope both bind only the archive path, and differ
        // just in their operation IDs.
        var pathGrant = CurrentLicenseOperationBindings.ForPath(archivePath);
        Assert.Equal(headerJson, NativeArchiveCrypto.TryReadHeader(archivePath, Grant(CurrentLicenseOperationGrantKinds.ArchiveInspectHeader, pathGrant)));
        var envelope = NativeArchiveCrypto.TryReadEnvelope(archivePath, Grant(CurrentLicenseOperationGrantKinds.ArchiveReadEnvelope, pathGrant))!;
        var unpacked = Decrypt(envelope.Ciphertext, box, secret, keyfile.Secret)!;
        var output = Path.Combine(folder, "out");
        // The extract binding covers the unpacked zip bytes and the output folder. The call
        // returns the names of the entries it wrote.
        var written = NativeZipPackager.TryExtract(unpacked, output, Grant(CurrentLicenseOperationGrantKinds.ArchiveExtractZip, CurrentLicenseOperationBindings.ForExtractZip(unpacked, output)))!;

        Assert.Contains("docs/nested/deep.txt", written);
        Assert.Equal("hello archive", File.ReadAllText(Path.Combine(output, "note.txt")));
        Assert.Equal("deep file", File.ReadAllText(Path.Combine(output, "docs", "nested", "deep.txt")));
        Assert.Equal(64, keyfile.Descriptor.Fingerprint!.Length);
    }

    [Fact]
    public void WrongPasswordOrMissingKeyfileIsRefused()
    {
        var secret = Encoding.UTF8.GetBytes("correct horse battery staple");
        var keyfileSecret = Encoding.UTF8.GetBytes("keyfile secret");
        var (payload, box) = Encrypt([1, 2, 3], secret, keyfileSecret);

        Assert.Equal([1, 2, 3], Decrypt(payload, box, secret, keyfileSecret));
        // A wrong password and a missing keyfile secret both give an error containing "decryption
        // failed".
        Assert.Contains("decryption failed", Assert.Throws<InvalidOperationException>(() => Decrypt(payload, box, Encoding.UTF8.GetBytes("wrong password!!"), keyfileSecret)).Message);
        Assert.Contains("decryption failed", Assert.Throws<InvalidOperationException>(() => Decrypt(payload, box, secret, null)).Message);
    }

    [Fact]
    public void GrantForAnotherPathOrOperationIsRefused()
    {
        var folder = TestAppState.NewFolder();
        string[] paths = [CreateSources(folder)];
        string[] otherPaths = [Path.Combine(folder, "elsewhere")];

        // A grant for the right operation but bound to other paths is refused.
        Assert.Throws<InvalidOperationException>(() => NativeZipPackager.TryPackage(
            paths, Grant(CurrentLicenseOperationGrantKinds.ArchivePackagePaths, CurrentLicenseOperationBindings.ForPackagePaths(otherPaths))));
        // A grant for another operation with the right binding is also refused, and the message
        // names the operation that was asked for.
        var error = Assert.Throws<InvalidOperationException>(() => NativeZipPackager.TryPackage(
            paths, Grant(CurrentLicenseOperationGrantKinds.ArchiveExtractZip, CurrentLicenseOperationBindings.ForPackagePaths(paths))));
        Assert.Contains("does not authorize archive.package.paths", error.Message);
    }

    [Fact]
    public void FileThatIsNotAnArchiveIsRefused()
    {
        var path = Path.Combine(TestAppState.NewFolder(), "plain.a2f");
        // The .a2f extension does not make a file an archive. The header read checks its content.
        File.WriteAllText(path, "just text, no archive");

        var error = Assert.Throws<InvalidOperationException>(() => NativeArchiveCrypto.TryReadHeader(
            path, Grant(CurrentLicenseOperationGrantKinds.ArchiveInspectHeader, CurrentLicenseOperationBindings.ForPath(path))));
        Assert.Equal("The file is not a GalneTro archive.", error.Message);
    }

    [Fact]
    public void TotpCodeOfNowIsAcceptedAndRecoveryHashDependsOnTheCode()
    {
        var secret = CurrentTotpService.GenerateSecret();
        var code = TestTotp.CodeNow(secret);
        var wrong = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

        Assert.True(NativeTotpReader.TryVerify(secret, code, 1));
        Assert.False(NativeTotpReader.TryVerify(secret, wrong, 0));
        // Changing only the last character of the code changes the recovery hash.
        Assert.NotEqual(
            NativeTotpReader.TryBuildRecoveryHash("password", "0A1B2C3D"),
            NativeTotpReader.TryBuildRecoveryHash("password", "0A1B2C3E"));
    }
}

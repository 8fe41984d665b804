/*
 * Runs the three archive workflows on a worker thread. Create validates the request, packages the
 * sources into a zip through the native packager, and seals the zip and the optional TOTP secret
 * under the password and optional keyfile. It then writes the header and the JSON body as one
 * envelope. Inspect reads only the header and judges whether this build can extract the archive.
 * Unlock reads the envelope, checks the keyfile and second factor, then decrypts and extracts,
 * writing the envelope back with a shortened hash list when a recovery code was spent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalneTro.Application.Contracts;
using GalneTro.Application.Licensing;
using GalneTro.Domain.Archives;
using GalneTro.Domain.Runtime;
using GalneTro.Interop.Archives;

namespace GalneTro.Application.Archives;

/// <summary>
/// Create, inspect and unlock run inside a licensed workflow scope under the attestation monitor,
/// and every native step takes its own operation grant bound to that step's inputs.
/// The archive body (the envelope's ciphertext) is JSON: the encrypted payload and the box sealing
/// its data key, the TOTP secret's box, and the hashes of the unused recovery codes. The protection
/// profile is bound into every encryption as associated data, so it cannot be edited in the header.
/// </summary>
public sealed class CurrentArchiveWorkflowService : IArchiveWorkflowService
{
    /// <summary>
    /// Each workflow passes its own one of these to its scope, its monitor and every grant it
    /// issues. WriteArchive takes it as a parameter, so the rewrite during unlock is granted under
    /// the unlock operation.
    /// </summary>
    private const string CreateOperation = "create an archive";
    private const string InspectOperation = "open an archive";
    private const string UnlockOperation = "extract an archive";
    /// <summary>
    /// Written into every new header and compared by Inspect when it decides whether an archive can
    /// be extracted.
    /// </summary>
    private const string ArchiveFormat = "A2F";
    /// <summary>
    /// Eight codes, each made from 4 random bytes and rendered as 8 uppercase hex characters, such
    /// as 1A2B3C4D.
    /// </summary>
    private const int RecoveryCodeCount = 8;
    /// <summary>
    /// Length of a freshly generated keyfile: 64 random bytes, which PrepareKeyfile writes raw.
    /// </summary>
    private const int KeyfileRandomByteLength = 64;

    /// <summary>
    /// Passed both when sealing and when opening the payload, while the TOTP box uses its own
    /// label. Create and unlock must therefore keep using these same byte values.
    /// </summary>
    private static readonly byte[] PayloadPurpose = Encoding.UTF8.GetBytes("galnetro.archive.payload");
    private static readonly byte[] TotpPurpose = Encoding.UTF8.GetBytes("galnetro.archive.totp");
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively. The same options
    /// serialize the header, the body and the protection-profile AAD, so changing them changes the
    /// AAD bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// RecoveryHashes is a mutable list so that VerifySecondFactor can remove a used hash in place
    /// before the same instance is serialized back. TotpBox is null when two-factor was off at
    /// creation.
    /// </summary>
    private sealed record ArchiveBody(byte[] Payload, string Box, string? TotpBox, List<string> RecoveryHashes);

    /// <summary>
    /// Because the token is passed to Task.Run, an already-cancelled token cancels the task before
    /// Create starts. Later cancellation is seen at the checkpoints inside.
    /// </summary>
    public Task<CreateArchiveResult> CreateAsync(
        CreateArchiveRequest request,
        IProgress<ArchiveOperationProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Create(request, progress, cancellationToken), cancellationToken);

    public Task<ArchiveInspectionResult> InspectAsync(
        InspectArchiveRequest request,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Inspect(request, cancellationToken), cancellationToken);

    public Task<UnlockArchiveResult> UnlockAsync(
        UnlockArchiveRequest request,
        IProgress<ArchiveOperationProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Unlock(request, progress, cancellationToken), cancellationToken);

    private static CreateArchiveResult Create(CreateArchiveRequest request, IProgress<ArchiveOperationProgress>? progress, CancellationToken cancellationToken)
    {
        // The scope is bound to the source paths and the output path, and it is opened before any
        // validation, so even a rejected request runs inside it. Both usings dispose in reverse
        // order when the method returns or throws.
        using var scope = CurrentLicenseArchiveAuthorization.OpenWorkflowScope(
            CreateOperation,
            CurrentLicenseWorkflowKinds.ArchiveCreate,
            CurrentLicenseOperationBindings.ForCreateWorkflow(request.SourcePaths, request.OutputPath));
        using var monitor = CurrentLicenseArchiveAuthorization.StartWorkflowAttestationMonitor(CreateOperation, cancellationToken);

        // Finds the first path that is neither an existing file nor an existing directory. On an
        // empty list this is null, so the Count test below is what rejects an empty request.
        var missing = request.SourcePaths.FirstOrDefault(path => !File.Exists(path) && !Directory.Exists(path));
        if (request.SourcePaths.Count == 0 || missing is not null)
        {
            throw new InvalidOperationException(missing is null
                ? "Add files or folders before creating an archive."
                : $"The source path does not exist: {missing}");
        }

        if (string.IsNullOrWhiteSpace(request.OutputPath))
        {
            throw new InvalidOperationException("Choose where to save the archive.");
        }

        CurrentPasswordPolicy.Validate(request.Password);
        // Only the presence of the secret is checked here; its text is trimmed before it is
        // sealed.
        if (request.EnableTwoFactor && string.IsNullOrWhiteSpace(request.TotpSecret))
        {
            throw new InvalidOperationException("A TOTP secret is required when two-factor unlocking is enabled.");
        }

        // Summed only after every path has been shown to exist, because SourceBytes would throw on
        // a missing directory.
        var totalBytes = request.SourcePaths.Sum(SourceBytes);
        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.Starting, totalBytes, monitor);

        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.PreparingProtection, totalBytes, monitor);
        var (keyfile, generatedKeyfilePath) = PrepareKeyfile(request);
        // The password flag is always set on create, and that flag is one of the conditions
        // Inspect requires for canExtract.
        var protection = new ArchiveProtectionProfile(true, keyfile is not null, request.EnableTwoFactor);
        var aad = ProtectionAad(protection);
        // The UTF-8 bytes of the untrimmed password are the secret for every box. Unlock rebuilds
        // them the same way, so leading and trailing spaces matter.
        var secret = Encoding.UTF8.GetBytes(request.Password);
        var keyfileSecret = keyfile?.Secret;

        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.Packaging, totalBytes, monitor);
        // The grant is built from the same path list given to the packager. A null result from the
        // native call is reported as the core being unavailable.
        var zip = NativeZipPackager.TryPackage(
                      request.SourcePaths,
                      Grant(CreateOperation, CurrentLicenseOperationGrantKinds.ArchivePackagePaths, CurrentLicenseOperationBindings.ForPackagePaths(request.SourcePaths)))
                  ?? throw CoreUnavailable();

        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.Encrypting, totalBytes, monitor);
        // The grant binding is built from the exact zip, secret, AAD, purpose and keyfile secret
        // passed to the call. sealedPayload carries the ciphertext, the JSON box of its data key
        // and the key-derivation details recorded in the header.
        var sealedPayload = NativeArchiveCrypto.TryEncryptPayload(
                                zip, secret, aad, PayloadPurpose, keyfileSecret,
                                Grant(CreateOperation, CurrentLicenseOperationGrantKinds.ArchiveEncryptPayload,
                                    CurrentLicenseOperationBindings.ForEncryptPayload(zip, secret, aad, PayloadPurpose, keyfileSecret)))
                            ?? throw CoreUnavailable();
        string? totpBox = null;
        var recoveryCodes = new List<string>();
        var recoveryHashes = new List<string>();
        if (request.EnableTwoFactor)
        {
            // Sealed with the same password, AAD and keyfile as the payload, but under
            // TotpPurpose.
            var totpSecret = Encoding.UTF8.GetBytes(request.TotpSecret!.Trim());
            totpBox = NativeArchiveCrypto.TryEncryptBox(
                          totpSecret, secret, aad, TotpPurpose, keyfileSecret,
                          Grant(CreateOperation, CurrentLicenseOperationGrantKinds.ArchiveEncryptBox,
                              CurrentLicenseOperationBindings.ForEncryptBox(totpSecret, secret, aad, TotpPurpose, keyfileSecret)))
                      ?? throw CoreUnavailable();
            for (var index = 0; index < RecoveryCodeCount; index++)
            {
                // Each code exists as plain text only in the returned result; the archive keeps
                // just its hash. The native core builds that hash from both the password and the
                // code, and unlock rebuilds it from the password in the request.
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                recoveryCodes.Add(code);
                recoveryHashes.Add(NativeTotpReader.TryBuildRecoveryHash(request.Password, code) ?? throw CoreUnavailable());
            }
        }

        // Only KeyDerivation comes from the native result. The compression and cipher names are
        // fixed labels, the version is the build's current archive version, and the TOTP label is
        // stored only when two-factor is on.
        var header = new ArchiveHeader(
            ArchiveFormat,
            (ArchiveFormatVersion)AppBuildInfo.Current.CurrentArchiveVersion,
            $"{AppBuildInfo.Current.ProductName} {AppBuildInfo.Current.ProductVersion}",
            DateTimeOffset.UtcNow,
            "Deflate",
            "AES-256-GCM",
            sealedPayload.KeyDerivation,
            protection,
            request.EnableTwoFactor ? request.TotpLabel : null,
            keyfile?.Descriptor);

        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.WritingArchive, totalBytes, monitor);
        // The header is stored as JSON text alongside the body, and WriteArchive serializes the
        // body.
        WriteArchive(CreateOperation, request.OutputPath, JsonSerializer.Serialize(header, JsonOptions),
            new ArchiveBody(sealedPayload.Payload, sealedPayload.BoxJson, totpBox, recoveryHashes));

        // Both final stages still pass through the checkpoint, so a cancel or attestation fault
        // arriving now throws even though the file has already been written.
        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.Finalizing, totalBytes, monitor);
        Report(progress, ArchiveOperationKind.Create, ArchiveOperationStage.Completed, totalBytes, monitor);
        // The recovery-code list is empty without two-factor. The keyfile path is non-null only
        // when a keyfile was generated.
        return new CreateArchiveResult(recoveryCodes, generatedKeyfilePath);
    }

    private static ArchiveInspectionResult Inspect(InspectArchiveRequest request, CancellationToken cancellationToken)
    {
        // One path binding serves both the workflow scope and the grant for reading the header.
        var binding = CurrentLicenseOperationBindings.ForPath(request.ArchivePath);
        using var scope = CurrentLicenseArchiveAuthorization.OpenWorkflowScope(InspectOperation, CurrentLicenseWorkflowKinds.ArchiveInspect, binding);
        using var monitor = CurrentLicenseArchiveAuthorization.StartWorkflowAttestationMonitor(InspectOperation, cancellationToken);

        // Only the header is read here; the body is never parsed.
        var headerJson = NativeArchiveCrypto.TryReadHeader(
                             request.ArchivePath,
                             Grant(InspectOperation, CurrentLicenseOperationGrantKinds.ArchiveInspectHeader, binding))
                         ?? throw CoreUnavailable();
        var header = ParseHeader(headerJson);
        // Inspect reports no progress, so this is its one explicit check of the monitor and of
        // cancellation.
        Checkpoint(monitor);

        // The header records no entry list, so nothing is listed before the archive is unlocked.
        var canExtract = header.Format == ArchiveFormat &&
                         (int)header.Version == AppBuildInfo.Current.CurrentArchiveVersion &&
                         header.Protection.RequiresPassword;
        // canExtract is false for another format, for any version other than the build's current
        // one (older or newer), and when the profile does not require a password.
        return new ArchiveInspectionResult(new ArchiveInspection(request.ArchivePath, header, []), canExtract);
    }

    private static UnlockArchiveResult Unlock(UnlockArchiveRequest request, IProgress<ArchiveOperationProgress>? progress, CancellationToken cancellationToken)
    {
        // The scope is bound to the archive path and the output directory.
        using var scope = CurrentLicenseArchiveAuthorization.OpenWorkflowScope(
            UnlockOperation,
            CurrentLicenseWorkflowKinds.ArchiveUnlock,
            CurrentLicenseOperationBindings.ForUnlockWorkflow(request.ArchivePath, request.OutputDirectory));
        using var monitor = CurrentLicenseArchiveAuthorization.StartWorkflowAttestationMonitor(UnlockOperation, cancellationToken);

        // Progress totals use the size of the archive file, or 0 if the file does not exist at
        // this point.
        var totalBytes = File.Exists(request.ArchivePath) ? new FileInfo(request.ArchivePath).Length : 0;
        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.Starting, totalBytes, monitor);

        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.ReadingArchive, totalBytes, monitor);
        var envelope = NativeArchiveCrypto.TryReadEnvelope(
                           request.ArchivePath,
                           Grant(UnlockOperation, CurrentLicenseOperationGrantKinds.ArchiveReadEnvelope, CurrentLicenseOperationBindings.ForPath(request.ArchivePath)))
                       ?? throw CoreUnavailable();
        // Both parse failures become an InvalidOperationException with a user-facing message.
        var header = ParseHeader(envelope.HeaderJson);
        var body = ParseBody(envelope.Ciphertext);

        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.ValidatingAccess, totalBytes, monitor);
        // Only emptiness is checked here, not the password policy used at creation.
        if (string.IsNullOrEmpty(request.Password))
        {
            throw new InvalidOperationException("Enter the archive password.");
        }

        var secret = Encoding.UTF8.GetBytes(request.Password);
        // The AAD is rebuilt from the profile in the header, so it equals the create-time AAD only
        // if that profile is unchanged.
        var aad = ProtectionAad(header.Protection);
        // Returns null without reading anything when the profile needs no keyfile. Otherwise a
        // missing or mismatching keyfile throws before any decryption.
        var keyfileSecret = ReadRequiredKeyfile(header, request.KeyfilePath);
        // The && short-circuits, so VerifySecondFactor runs only for two-factor archives. It may
        // remove a hash from body, and that body is what gets written back below.
        var usedRecoveryCode = header.Protection.RequiresTwoFactor &&
                               VerifySecondFactor(request, body, secret, aad, keyfileSecret);

        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.Decrypting, totalBytes, monitor);
        // body.Box is the sealed data key for the payload, and the same values feed the grant
        // binding.
        var zip = NativeArchiveCrypto.TryDecryptPayload(
                      body.Payload, secret, body.Box, aad, PayloadPurpose, keyfileSecret,
                      Grant(UnlockOperation, CurrentLicenseOperationGrantKinds.ArchiveDecryptPayload,
                          CurrentLicenseOperationBindings.ForDecryptPayload(body.Payload, secret, body.Box, aad, PayloadPurpose, keyfileSecret)))
                  ?? throw CoreUnavailable();

        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.Extracting, totalBytes, monitor);
        // Only the count of the returned entries is used, in the result.
        var entries = NativeZipPackager.TryExtract(
                          zip,
                          request.OutputDirectory,
                          Grant(UnlockOperation, CurrentLicenseOperationGrantKinds.ArchiveExtractZip,
                              CurrentLicenseOperationBindings.ForExtractZip(zip, request.OutputDirectory)))
                      ?? throw CoreUnavailable();

        // The write-back happens after extraction, so if decryption or extraction throws, the hash
        // stays in the file. The header JSON is written back exactly as it was read.
        if (usedRecoveryCode)
        {
            // The recovery code is one-time: its hash leaves the archive once it has unlocked it.
            WriteArchive(UnlockOperation, request.ArchivePath, envelope.HeaderJson, body);
        }

        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.Finalizing, totalBytes, monitor);
        Report(progress, ArchiveOperationKind.Extract, ArchiveOperationStage.Completed, totalBytes, monitor);
        return new UnlockArchiveResult(entries.Count, request.OutputDirectory, usedRecoveryCode);
    }

    /// <summary>
    /// An existing, non-empty keyfile is reused; otherwise one is generated at the requested path,
    /// or beside the archive when none is given. The generated path is returned so it can be shown.
    /// </summary>
    private static (NativeArchiveCrypto.Keyfile? Keyfile, string? GeneratedPath) PrepareKeyfile(CreateArchiveRequest request)
    {
        // A blank or whitespace path counts as no path.
        var path = string.IsNullOrWhiteSpace(request.KeyfilePath) ? null : request.KeyfilePath;
        // An existing file of length 0 is treated like a missing one.
        if (path is not null && File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return (ReadKeyfile(path), null);
        }

        // Without generation, no path means no keyfile, while a given path that is missing or
        // empty throws.
        if (!request.GenerateKeyfile)
        {
            return path is null
                ? (null, null)
                : throw new InvalidOperationException($"The keyfile does not exist: {path}");
        }

        // With OutputPath /out/photos.a2f, the keyfile goes to /out/photos with the build's
        // keyfile extension. An empty file at a given path is overwritten.
        path ??= Path.ChangeExtension(request.OutputPath, AppBuildInfo.Current.KeyfileExtension);
        // Written before the archive, so if a later step of Create throws, the generated keyfile
        // stays on disk.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(KeyfileRandomByteLength));
        return (ReadKeyfile(path), path);
    }

    private static byte[]? ReadRequiredKeyfile(ArchiveHeader header, string? keyfilePath)
    {
        if (!header.Protection.RequiresKeyfile)
        {
            return null;
        }

        // A blank or missing path throws before the native reader is called.
        if (string.IsNullOrWhiteSpace(keyfilePath) || !File.Exists(keyfilePath))
        {
            throw new InvalidOperationException("This archive requires its keyfile.");
        }

        var keyfile = ReadKeyfile(keyfilePath);
        // The fingerprint check is skipped when the header records none. Otherwise the comparison
        // ignores case.
        if (!string.IsNullOrEmpty(header.Keyfile?.Fingerprint) &&
            !string.Equals(header.Keyfile.Fingerprint, keyfile.Descriptor.Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The keyfile does not match this archive.");
        }

        return keyfile.Secret;
    }

    /// <summary>
    /// A null result from the native reader becomes the CoreUnavailable exception.
    /// </summary>
    private static NativeArchiveCrypto.Keyfile ReadKeyfile(string path) =>
        NativeArchiveCrypto.TryReadKeyfile(path) ?? throw CoreUnavailable();

    /// <summary>
    /// A valid TOTP code passes; otherwise an unused recovery code does, and is removed from the
    /// body. Returns whether a recovery code was used.
    /// </summary>
    private static bool VerifySecondFactor(UnlockArchiveRequest request, ArchiveBody body, byte[] secret, byte[] aad, byte[]? keyfileSecret)
    {
        // A two-factor header whose body has no TOTP box throws before any decryption.
        if (body.TotpBox is null)
        {
            throw new InvalidOperationException("The archive two-factor data is missing.");
        }

        // The TOTP secret is decrypted with the same password, AAD and keyfile as the payload.
        var totpSecret = NativeArchiveCrypto.TryDecryptBox(
                             body.TotpBox, secret, aad, TotpPurpose, keyfileSecret,
                             Grant(UnlockOperation, CurrentLicenseOperationGrantKinds.ArchiveDecryptBox,
                                 CurrentLicenseOperationBindings.ForDecryptBox(body.TotpBox, secret, aad, TotpPurpose, keyfileSecret)))
                         ?? throw CoreUnavailable();
        // A TOTP code that is present but wrong does not throw; it falls through to the
        // recovery-code check. A false result here means no recovery code was spent.
        var totpCode = request.TotpCode?.Trim();
        if (!string.IsNullOrEmpty(totpCode) && CurrentTotpService.Verify(Encoding.UTF8.GetString(totpSecret), totpCode))
        {
            return false;
        }

        // Trimmed and upper-cased to match the uppercase hex that Create generated, so an entry of
        // " 1a2b3c4d" hashes the same as 1A2B3C4D.
        var recoveryCode = request.RecoveryCode?.Trim().ToUpperInvariant();
        var recoveryHash = string.IsNullOrEmpty(recoveryCode)
            ? null
            : NativeTotpReader.TryBuildRecoveryHash(request.Password, recoveryCode) ?? throw CoreUnavailable();
        // List.Remove deletes only the first equal hash and returns false when none matches. A
        // code that has already been spent therefore fails on a later unlock.
        if (recoveryHash is null || !body.RecoveryHashes.Remove(recoveryHash))
        {
            throw new InvalidOperationException("The one-time code or recovery code is not valid.");
        }

        return true;
    }

    private static void WriteArchive(string operation, string path, string headerJson, ArchiveBody body)
    {
        // The body is serialized fresh on each call, so the written bytes reflect any removed
        // recovery hash. The grant is bound to this exact byte array.
        var ciphertext = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        if (!NativeArchiveCrypto.TryWriteEnvelope(
                path,
                Grant(operation, CurrentLicenseOperationGrantKinds.ArchiveWriteEnvelope, CurrentLicenseOperationBindings.ForWriteEnvelope(path, headerJson, ciphertext)),
                headerJson,
                ciphertext))
        {
            throw CoreUnavailable();
        }
    }

    private static ArchiveHeader ParseHeader(string headerJson)
    {
        try
        {
            // A JSON null literal yields null and gets the same message as malformed JSON.
            return JsonSerializer.Deserialize<ArchiveHeader>(headerJson, JsonOptions)
                   ?? throw new InvalidOperationException("The archive header could not be read.");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The archive header could not be read.");
        }
    }

    private static ArchiveBody ParseBody(byte[] ciphertext)
    {
        try
        {
            return JsonSerializer.Deserialize<ArchiveBody>(ciphertext, JsonOptions)
                   ?? throw new InvalidOperationException("The archive data is damaged.");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The archive data is damaged.");
        }
    }

    /// <summary>
    /// Produces the camelCase JSON of the profile. Create and Unlock both call this, so equal
    /// profiles give equal AAD bytes.
    /// </summary>
    private static byte[] ProtectionAad(ArchiveProtectionProfile protection) =>
        JsonSerializer.SerializeToUtf8Bytes(protection, JsonOptions);

    /// <summary>
    /// Issued just before each native call, while the workflow scope is open.
    /// </summary>
    private static string Grant(string operation, string operationKind, string binding) =>
        CurrentLicenseArchiveAuthorization.IssueOperationGrant(operation, operationKind, binding);

    /// <summary>
    /// A file counts its own length, while a directory sums every file beneath it recursively, so
    /// an empty folder adds 0.
    /// </summary>
    private static long SourceBytes(string path) =>
        File.Exists(path)
            ? new FileInfo(path).Length
            : new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

    /// <summary>
    /// Reports the stage, after an attestation failure or a cancel has been given its chance to stop
    /// the work.
    /// </summary>
    private static void Report(IProgress<ArchiveOperationProgress>? progress, ArchiveOperationKind kind, ArchiveOperationStage stage, long totalBytes, CurrentLicenseWorkflowAttestationMonitor monitor)
    {
        Checkpoint(monitor);
        progress?.Report(new ArchiveOperationProgress(kind, stage, totalBytes));
    }

    private static void Checkpoint(CurrentLicenseWorkflowAttestationMonitor monitor)
    {
        // Attestation failure is checked before cancellation, so when both apply, the attestation
        // fault is what surfaces.
        monitor.ThrowIfFaulted();
        monitor.CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Thrown for every null or false result from a native call in this class.
    /// </summary>
    private static InvalidOperationException CoreUnavailable() => new("Rust archive core is required in GalneTro.");
}

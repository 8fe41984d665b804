using GalneTro.Domain.Archives;

namespace GalneTro.Application.Archives;

/// <summary>
/// Indicates the work an archive operation reports progress for.
/// </summary>
public enum ArchiveOperationKind
{
    /// <summary>
    /// Indicates that the operation is creating an encrypted container.
    /// </summary>
    Create,
    /// <summary>
    /// Indicates that the operation is opening an encrypted container.
    /// </summary>
    Extract
}

/// <summary>
/// Identifies the sensitive phase represented by a progress snapshot.
/// </summary>
public enum ArchiveOperationStage
{
    /// <summary>
    /// Indicates that the operation is validating inputs and preparing the work.
    /// </summary>
    Starting,
    /// <summary>
    /// Indicates that the operation is deriving or validating archive protection material.
    /// </summary>
    PreparingProtection,
    /// <summary>
    /// Indicates that the operation is serializing selected files and folders.
    /// </summary>
    Packaging,
    /// <summary>
    /// Indicates that the operation is encrypting an archive payload.
    /// </summary>
    Encrypting,
    /// <summary>
    /// Indicates that the operation is writing the encrypted archive bytes.
    /// </summary>
    WritingArchive,
    /// <summary>
    /// Indicates that the operation is reading archive bytes.
    /// </summary>
    ReadingArchive,
    /// <summary>
    /// Indicates that the operation is validating archive access credentials.
    /// </summary>
    ValidatingAccess,
    /// <summary>
    /// Indicates that the operation is decrypting a recognized archive payload.
    /// </summary>
    Decrypting,
    /// <summary>
    /// Indicates that the operation is extracting decrypted entries.
    /// </summary>
    Extracting,
    /// <summary>
    /// Indicates that the operation is flushing and finishing bounded work.
    /// </summary>
    Finalizing,
    /// <summary>
    /// Indicates that the reported operation has completed.
    /// </summary>
    Completed
}

/// <summary>
/// Immutable progress snapshot emitted during an archive operation.
/// </summary>
/// <param name="Kind">Identifies whether an archive is being created or extracted.</param>
/// <param name="Stage">The current sensitive operation phase.</param>
/// <param name="TotalBytes">
/// The number of external payload bytes known before a streaming archive write begins. Zero means unknown.
/// </param>
public sealed record ArchiveOperationProgress(
    ArchiveOperationKind Kind,
    ArchiveOperationStage Stage,
    long TotalBytes)
{
    /// <summary>
    /// Gets a value indicating whether the stage has a meaningful byte total.
    /// </summary>
    public bool HasTotalBytes => TotalBytes > 0;
}

/// <summary>
/// Immutable request for creating an encrypted archive.
/// </summary>
/// <param name="SourcePaths">The files or directories to package.</param>
/// <param name="OutputPath">The destination archive path.</param>
/// <param name="Password">The archive password.</param>
/// <param name="EnableTwoFactor">Whether the archive should enable two-factor unlocking.</param>
/// <param name="TotpSecret">The Base32-encoded TOTP shared secret when two-factor unlocking is enabled.</param>
/// <param name="TotpLabel">The optional account or archive label displayed by authenticator apps.</param>
/// <param name="KeyfilePath">An optional keyfile that is required whenever present to create and unlock the archive.</param>
/// <param name="GenerateKeyfile">Whether a cryptographic keyfile should be created when no path is supplied.</param>
public sealed record CreateArchiveRequest(
    IReadOnlyList<string> SourcePaths,
    string OutputPath,
    string Password,
    bool EnableTwoFactor,
    string? TotpSecret,
    string? TotpLabel,
    string? KeyfilePath,
    bool GenerateKeyfile);

/// <summary>
/// Immutable request for inspecting archive metadata before unlocking.
/// </summary>
/// <param name="ArchivePath">The encrypted archive path.</param>
public sealed record InspectArchiveRequest(string ArchivePath);

/// <summary>
/// Immutable request for validating protection material and extracting an encrypted archive.
/// </summary>
/// <param name="ArchivePath">The encrypted archive path.</param>
/// <param name="OutputDirectory">The destination extraction directory.</param>
/// <param name="Password">The archive password.</param>
/// <param name="TotpCode">An optional six-digit TOTP code.</param>
/// <param name="RecoveryCode">An optional eight-hexadecimal recovery code.</param>
/// <param name="KeyfilePath">The keyfile supplied by the user. Required when the archive declares one.</param>
public sealed record UnlockArchiveRequest(
    string ArchivePath,
    string OutputDirectory,
    string Password,
    string? TotpCode,
    string? RecoveryCode,
    string? KeyfilePath);

/// <summary>
/// Immutable result returned when archive metadata is inspected.
/// </summary>
/// <param name="Inspection">The readable public archive metadata.</param>
/// <param name="CanExtract">
/// Indicates whether this build can authenticate and decrypt the archive.
/// </param>
public sealed record ArchiveInspectionResult(ArchiveInspection Inspection, bool CanExtract);

/// <summary>
/// Immutable result returned after creating an encrypted archive.
/// </summary>
/// <param name="RecoveryCodes">
/// Recovery codes generated for the archive.
/// </param>
/// <param name="GeneratedKeyfilePath">The path of a keyfile created for the archive, if any.</param>
public sealed record CreateArchiveResult(
    IReadOnlyList<string> RecoveryCodes,
    string? GeneratedKeyfilePath);

/// <summary>
/// Immutable result returned after extracting an encrypted archive.
/// </summary>
/// <param name="ExtractedEntryCount">The number of files and folders written to disk.</param>
/// <param name="OutputDirectory">The destination directory that contains extracted items.</param>
/// <param name="UsedRecoveryCode">Whether a recovery code was used to unlock the archive.</param>
public sealed record UnlockArchiveResult(
    int ExtractedEntryCount,
    string OutputDirectory,
    bool UsedRecoveryCode);

/*
 * Immutable archive header record with value equality; only TotpLabel and Keyfile are declared
 * nullable, and every other member is required.
 */
namespace GalneTro.Domain.Archives;

public sealed record ArchiveHeader(
    string Format,
    ArchiveFormatVersion Version,
    string Application,
    DateTimeOffset CreatedAtUtc,
    string Compression,
    string Cipher,
    ArchiveKdfParameters KeyDerivation,
    ArchiveProtectionProfile Protection,
    string? TotpLabel,
    KeyfileDescriptor? Keyfile);

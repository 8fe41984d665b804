namespace GalneTro.Domain.Archives;

/// <summary>
/// Metadata for a user-generated keyfile without including the secret itself.
/// </summary>
public sealed record KeyfileDescriptor(
    string Extension,
    int RandomByteLength,
    string? Fingerprint = null);

/// <summary>
/// Known versions of the archive container format.
/// </summary>
public enum ArchiveFormatVersion
{
    /// <summary>
    /// Zero is the default for an unset value, so an uninitialized version reads as Unknown.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// The numeric value 4 matches the version number, leaving 1 to 3 unused.
    /// </summary>
    A2fV4 = 4,
}

/// <summary>
/// Runtime unlock mode derived from the protection profile.
/// </summary>
public enum ArchiveProtectionMode
{
    /// <summary>
    /// Values are ordered by how many factors are required beyond the password.
    /// </summary>
    None = 0,
    PasswordOnly = 1,
    PasswordAndTwoFactor = 2,
    PasswordAndKeyfile = 3,
    PasswordKeyfileAndTwoFactor = 4,
}

/*
 * Records which unlock factors an archive requires and maps that combination of three flags to a
 * single ArchiveProtectionMode.
 */
namespace GalneTro.Domain.Archives;

/// <summary>
/// Declares which protection factors are required to open the archive payload.
/// </summary>
public sealed record ArchiveProtectionProfile(
    bool RequiresPassword,
    bool RequiresKeyfile,
    bool RequiresTwoFactor)
{
    /// <summary>
    /// Without a required password the mode is None whatever the other flags say, so (false, true,
    /// true) gives None; the five arms cover all eight flag combinations.
    /// </summary>
    public ArchiveProtectionMode Mode => (RequiresPassword, RequiresKeyfile, RequiresTwoFactor) switch
    {
        (false, _, _) => ArchiveProtectionMode.None,
        (true, false, false) => ArchiveProtectionMode.PasswordOnly,
        (true, false, true) => ArchiveProtectionMode.PasswordAndTwoFactor,
        (true, true, false) => ArchiveProtectionMode.PasswordAndKeyfile,
        (true, true, true) => ArchiveProtectionMode.PasswordKeyfileAndTwoFactor,
    };
}

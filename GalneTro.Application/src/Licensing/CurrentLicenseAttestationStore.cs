namespace GalneTro.Application.Licensing;

/// <summary>
/// Keeps the attestation secret that the licence token's AttestationSecretHash binds, protected
/// like the cache; Load gives null when it is missing or does not unprotect on this device.
/// </summary>
internal static class CurrentLicenseAttestationStore
{
    public static string? Load() => CurrentLicenseCacheProtector.LoadFile(CurrentLicenseConstants.LicenseAttestationFilePath);

    public static void Save(string attestationSecret) =>
        CurrentLicenseCacheProtector.SaveFile(CurrentLicenseConstants.LicenseAttestationFilePath, attestationSecret);

    public static void Clear()
    {
        try
        {
            File.Delete(CurrentLicenseConstants.LicenseAttestationFilePath);
        }
        catch
        {
        }
    }
}

namespace GalneTro.Application.Licensing;

/// <summary>
/// Keeps the attestation secret that the licence token's AttestationSecretHash binds, protected
/// like the cache; Load gives null when it is missing or does not unprotect on this device.
/// </summary>
internal static class CurrentLicenseAttestationStore
{
    public static string? Load()
    {
        try
        {
            return File.Exists(CurrentLicenseConstants.LicenseAttestationFilePath)
                ? CurrentLicenseCacheProtector.Unprotect(File.ReadAllText(CurrentLicenseConstants.LicenseAttestationFilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string attestationSecret)
    {
        Directory.CreateDirectory(CurrentLicenseConstants.AppStateDirectory);
        File.WriteAllText(CurrentLicenseConstants.LicenseAttestationFilePath, CurrentLicenseCacheProtector.Protect(attestationSecret));
    }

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

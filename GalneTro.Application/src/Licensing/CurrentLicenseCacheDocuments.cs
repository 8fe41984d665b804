namespace GalneTro.Application.Licensing;

/// <summary>
/// The cache file. Version 3 keeps only CacheVersion, ProtectionKind and ProtectedPayload on disk;
/// the inherited fields are filled from the decrypted payload, or read from a version 2 file.
/// </summary>
internal sealed class CurrentLicenseCacheDocument : CurrentLicenseProtectedCacheDocument
{
    public int CacheVersion { get; set; }
    public string? ProtectionKind { get; set; }
    public string? ProtectedPayload { get; set; }
}

/// <summary>
/// The plaintext of ProtectedPayload.
/// </summary>
internal class CurrentLicenseProtectedCacheDocument
{
    public string? Token { get; set; }
    public string? AccessCode { get; set; }
    public string? ServerUrl { get; set; }
    public string? RefreshSession { get; set; }
    public int? RefreshCounter { get; set; }
    public long? LastRefreshUnixSeconds { get; set; }
    public CurrentLicensePayloadDocument? Payload { get; set; }
}

/// <summary>
/// The cached copy of the verified token's payload; times are round-trip ("O") strings.
/// </summary>
internal sealed class CurrentLicensePayloadDocument
{
    public string? Plan { get; set; }
    public string? HardwareId { get; set; }
    public string? IssuedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public string? RequestNonce { get; set; }
    public int? RefreshCounter { get; set; }
    public string? RefreshSessionHash { get; set; }
    public string? AttestationSecretHash { get; set; }
    public int? AttestationGeneration { get; set; }
}

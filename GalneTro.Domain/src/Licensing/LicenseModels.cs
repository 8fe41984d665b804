/*
 * Immutable license records: a payload whose timestamps, refresh and attestation fields are
 * optional, and a snapshot that pairs a status with display text.
 */
namespace GalneTro.Domain.Licensing;

public sealed record LicensePayload(
    LicensePlan Plan,
    string HardwareId,
    DateTimeOffset? IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string? RequestNonce,
    int? RefreshCounter,
    string? RefreshSessionHash,
    string? AttestationSecretHash,
    int? AttestationGeneration,
    string? RawToken);

/// <summary>
/// Payload may be null and AccessCode defaults to null, so a snapshot needs only a status and its
/// two texts.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseStatus Status,
    LicensePayload? Payload,
    string StatusText,
    string ValidityText,
    string? AccessCode = null);

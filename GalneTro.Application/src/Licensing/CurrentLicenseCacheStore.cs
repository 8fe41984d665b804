/*
 * Persists the license cache as a JSON file whose contents sit inside one protected blob.
 * WriteProtectedDocument serializes the inner CurrentLicenseProtectedCacheDocument, passes the
 * text through CurrentLicenseCacheProtector.Protect, and writes an outer document holding only the
 * version, protection kind and blob. LoadDocument reverses this for version 3 files and rewrites
 * version 2 files into the protected form, returning both as version-3 documents with the fields
 * unpacked. Save also stores the attestation secret and records the payload with the rollback
 * guard; Clear removes the file and the attestation store.
 */
using System.IO;
using System.Text.Json;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseCacheStore
{
    /// <summary>
    /// Shared by the outer and inner documents; case-insensitive names let differently cased
    /// property keys load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static CurrentLicenseCacheDocument? LoadDocument()
    {
        if (!File.Exists(CurrentLicenseConstants.LicenseFilePath))
            return null;

        try
        {
            CurrentLicenseCacheDocument? document = JsonSerializer.Deserialize<CurrentLicenseCacheDocument>(
                File.ReadAllText(CurrentLicenseConstants.LicenseFilePath),
                JsonOptions);
            // A null deserialization result falls to the default arm, as does any version other
            // than 2 or 3. Loading a version 2 file rewrites it on disk.
            return document?.CacheVersion switch
            {
                2 => MigrateLegacyDocument(document),
                3 => ReadProtectedDocument(document),
                _ => null
            };
        }
        catch
        {
            // Malformed JSON or an Unprotect failure reads as no cache; the file is left in place.
            return null;
        }
    }

    public static void Save(
        string token,
        GalneTro.Domain.Licensing.LicensePayload payload,
        string accessCode,
        string serverUrl,
        string? refreshSession,
        int? refreshCounter,
        string attestationSecret)
    {
        Directory.CreateDirectory(CurrentLicenseConstants.AppStateDirectory);

        // Plan and date strings must match what MatchesProtectedPayload in
        // CurrentLicenseCacheReader compares: any non-Pro plan becomes "unknown" and dates use the
        // round-trip "O" format. LastRefreshUnixSeconds is reset to now on every save.
        var protectedPayload = new CurrentLicenseProtectedCacheDocument
        {
            Token = token,
            AccessCode = accessCode,
            ServerUrl = serverUrl,
            RefreshSession = refreshSession,
            RefreshCounter = refreshCounter,
            LastRefreshUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Payload = new CurrentLicensePayloadDocument
            {
                Plan = payload.Plan == GalneTro.Domain.Licensing.LicensePlan.Pro ? "pro" : "unknown",
                HardwareId = payload.HardwareId,
                IssuedAt = payload.IssuedAtUtc?.ToString("O"),
                ExpiresAt = payload.ExpiresAtUtc?.ToString("O"),
                RequestNonce = payload.RequestNonce,
                RefreshCounter = payload.RefreshCounter,
                RefreshSessionHash = payload.RefreshSessionHash,
                AttestationSecretHash = payload.AttestationSecretHash,
                AttestationGeneration = payload.AttestationGeneration
            }
        };
        // If writing the file throws, neither the attestation secret nor the rollback guard is
        // updated.
        WriteProtectedDocument(protectedPayload);
        CurrentLicenseAttestationStore.Save(attestationSecret);
        CurrentLicenseCacheRollbackGuard.Observe(payload);
    }

    public static void Clear()
    {
        // Deletion errors are ignored so the attestation store is still cleared.
        try
        {
            if (File.Exists(CurrentLicenseConstants.LicenseFilePath))
                File.Delete(CurrentLicenseConstants.LicenseFilePath);
        }
        catch
        {
        }

        CurrentLicenseAttestationStore.Clear();
    }

    private static CurrentLicenseCacheDocument? ReadProtectedDocument(CurrentLicenseCacheDocument document)
    {
        // The protection kind must match exactly; otherwise the file is treated as absent.
        if (!string.Equals(document.ProtectionKind, CurrentLicenseCacheProtector.Kind, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(document.ProtectedPayload))
            return null;

        string protectedJson = CurrentLicenseCacheProtector.Unprotect(document.ProtectedPayload);
        CurrentLicenseProtectedCacheDocument? protectedPayload =
            JsonSerializer.Deserialize<CurrentLicenseProtectedCacheDocument>(protectedJson, JsonOptions);
        // The returned document keeps the protected blob alongside the unpacked fields.
        return protectedPayload is null
            ? null
            : new CurrentLicenseCacheDocument
            {
                CacheVersion = 3,
                ProtectionKind = document.ProtectionKind,
                ProtectedPayload = document.ProtectedPayload,
                Token = protectedPayload.Token,
                AccessCode = protectedPayload.AccessCode,
                ServerUrl = protectedPayload.ServerUrl,
                RefreshSession = protectedPayload.RefreshSession,
                RefreshCounter = protectedPayload.RefreshCounter,
                LastRefreshUnixSeconds = protectedPayload.LastRefreshUnixSeconds,
                Payload = protectedPayload.Payload
            };
    }

    private static CurrentLicenseCacheDocument? MigrateLegacyDocument(CurrentLicenseCacheDocument document)
    {
        // A legacy file without a token is not migrated and stays on disk unchanged.
        if (string.IsNullOrWhiteSpace(document.Token))
            return null;

        var protectedPayload = new CurrentLicenseProtectedCacheDocument
        {
            Token = document.Token,
            AccessCode = document.AccessCode,
            ServerUrl = CurrentLicenseConstants.ResolveServerUrl(document.ServerUrl),
            RefreshSession = document.RefreshSession,
            RefreshCounter = document.RefreshCounter,
            LastRefreshUnixSeconds = document.LastRefreshUnixSeconds,
            Payload = document.Payload
        };
        // The file is overwritten in the protected format before returning; the returned document
        // leaves ProtectedPayload unset, unlike ReadProtectedDocument.
        WriteProtectedDocument(protectedPayload);

        return new CurrentLicenseCacheDocument
        {
            CacheVersion = 3,
            ProtectionKind = CurrentLicenseCacheProtector.Kind,
            Token = protectedPayload.Token,
            AccessCode = protectedPayload.AccessCode,
            ServerUrl = protectedPayload.ServerUrl,
            RefreshSession = protectedPayload.RefreshSession,
            RefreshCounter = protectedPayload.RefreshCounter,
            LastRefreshUnixSeconds = protectedPayload.LastRefreshUnixSeconds,
            Payload = protectedPayload.Payload
        };
    }

    private static void WriteProtectedDocument(CurrentLicenseProtectedCacheDocument protectedPayload)
    {
        string protectedJson = JsonSerializer.Serialize(protectedPayload, JsonOptions);
        var document = new CurrentLicenseCacheDocument
        {
            CacheVersion = 3,
            ProtectionKind = CurrentLicenseCacheProtector.Kind,
            ProtectedPayload = CurrentLicenseCacheProtector.Protect(protectedJson)
        };
        // Overwrites any existing file at the license path.
        File.WriteAllText(
            CurrentLicenseConstants.LicenseFilePath,
            JsonSerializer.Serialize(document, JsonOptions));
    }
}

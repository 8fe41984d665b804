/*
 * Turns the cached license into a LicenseSnapshot for display and status checks. Load accepts a
 * version-3 document with a token, verifies the token, and checks it against the payload copy in
 * the cache, the server-state bindings and the rollback guard; only after all of these pass is the
 * payload recorded with the guard and classified. Any failed check or exception yields the same
 * Unlicensed snapshot. Status and validity text are then derived from the classified token state.
 */
namespace GalneTro.Application.Licensing;

public static class CurrentLicenseCacheReader
{
    public static GalneTro.Domain.Licensing.LicenseSnapshot Load()
    {
        try
        {
            CurrentLicenseCacheDocument? document = CurrentLicenseCacheStore.LoadDocument();
            // LoadDocument returns migrated version 2 files as version 3, so they pass this check.
            if (document is null || document.CacheVersion != 3 || string.IsNullOrWhiteSpace(document.Token))
                return CreateUnlicensed();

            GalneTro.Domain.Licensing.LicensePayload payload = CurrentLicenseTokenService.ParseVerifiedToken(document.Token);
            if (!MatchesProtectedPayload(document.Payload, payload))
                return CreateUnlicensed();
            if (!MatchesProtectedState(document, payload))
                return CreateUnlicensed();
            // Recording with Observe comes after every check, so a rejected payload never reaches
            // the guard.
            if (CurrentLicenseCacheRollbackGuard.IsRollbackDetected(payload))
                return CreateUnlicensed();

            CurrentLicenseCacheRollbackGuard.Observe(payload);
            CurrentLicenseTokenService.CachedTokenState tokenState =
                CurrentLicenseTokenService.ClassifyCachedTokenState(payload);
            string statusText = BuildStatusText(tokenState, payload);
            string validityText = BuildValidityText(tokenState, payload);
            return new GalneTro.Domain.Licensing.LicenseSnapshot(
                tokenState.Status,
                payload,
                statusText,
                validityText,
                document.AccessCode);
        }
        catch
        {
            // Exceptions from any step, including token verification, collapse to Unlicensed, so
            // the cause is not reported.
            return CreateUnlicensed();
        }
    }

    private static bool MatchesProtectedPayload(
        CurrentLicensePayloadDocument? protectedPayload,
        GalneTro.Domain.Licensing.LicensePayload payload)
    {
        // A missing stored copy skips the comparison, for example a migrated legacy document
        // without a payload.
        if (protectedPayload is null)
            return true;

        // Mirrors the mapping in CurrentLicenseCacheStore.Save: any plan other than Pro is stored
        // as "unknown". Dates compare as round-trip "O" strings, where null on both sides counts
        // as equal; the optional stored fields are only compared when present.
        string expectedPlan = payload.Plan == GalneTro.Domain.Licensing.LicensePlan.Pro ? "pro" : "unknown";
        return string.Equals(protectedPayload.Plan, expectedPlan, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(protectedPayload.HardwareId, payload.HardwareId, StringComparison.Ordinal) &&
               string.Equals(protectedPayload.IssuedAt, payload.IssuedAtUtc?.ToString("O"), StringComparison.Ordinal) &&
               string.Equals(protectedPayload.ExpiresAt, payload.ExpiresAtUtc?.ToString("O"), StringComparison.Ordinal) &&
               (string.IsNullOrWhiteSpace(protectedPayload.RequestNonce) ||
                string.Equals(protectedPayload.RequestNonce, payload.RequestNonce, StringComparison.Ordinal)) &&
               (protectedPayload.RefreshCounter is null ||
                protectedPayload.RefreshCounter == payload.RefreshCounter) &&
               (string.IsNullOrWhiteSpace(protectedPayload.RefreshSessionHash) ||
                string.Equals(protectedPayload.RefreshSessionHash, payload.RefreshSessionHash, StringComparison.OrdinalIgnoreCase)) &&
               (string.IsNullOrWhiteSpace(protectedPayload.AttestationSecretHash) ||
                string.Equals(protectedPayload.AttestationSecretHash, payload.AttestationSecretHash, StringComparison.OrdinalIgnoreCase)) &&
               (protectedPayload.AttestationGeneration is null ||
                protectedPayload.AttestationGeneration == payload.AttestationGeneration);
    }

    private static bool MatchesProtectedState(
        CurrentLicenseCacheDocument document,
        GalneTro.Domain.Licensing.LicensePayload payload)
    {
        try
        {
            // Any exception from the binding check is treated as a mismatch. The attestation store
            // is read on each call.
            CurrentLicenseTokenService.ValidateServerStateBindings(
                payload,
                document.RefreshSession,
                document.RefreshCounter,
                CurrentLicenseAttestationStore.Load());
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static GalneTro.Domain.Licensing.LicenseSnapshot CreateUnlicensed()
    {
        return new GalneTro.Domain.Licensing.LicenseSnapshot(
            GalneTro.Domain.Licensing.LicenseStatus.Unlicensed,
            null,
            "Activation required",
            "No active license",
            null);
    }

    private static string BuildStatusText(
        CurrentLicenseTokenService.CachedTokenState tokenState,
        GalneTro.Domain.Licensing.LicensePayload payload)
    {
        // An invalid token that needs a refresh gets its own text before the general status
        // mapping.
        if (tokenState.Status == GalneTro.Domain.Licensing.LicenseStatus.Invalid &&
            tokenState.RequiresRefresh)
            return "License refresh required";

        return tokenState.Status switch
        {
            GalneTro.Domain.Licensing.LicenseStatus.Active => "License active",
            GalneTro.Domain.Licensing.LicenseStatus.Expired => "License expired",
            GalneTro.Domain.Licensing.LicenseStatus.DeviceMismatch => "Wrong device license",
            GalneTro.Domain.Licensing.LicenseStatus.Invalid => "License invalid",
            _ => "Activation required"
        };
    }

    private static string BuildValidityText(
        CurrentLicenseTokenService.CachedTokenState tokenState,
        GalneTro.Domain.Licensing.LicensePayload payload)
    {
        if (tokenState.Status == GalneTro.Domain.Licensing.LicenseStatus.Invalid &&
            tokenState.RequiresRefresh)
        {
            // IssuedAtUtc serves as the last verification time, shown in local time.
            return payload.IssuedAtUtc is DateTimeOffset lastVerifiedAt
                ? $"Last verified on {lastVerifiedAt.ToLocalTime():dd.MM.yyyy HH:mm}"
                : "Reconnect to the license server";
        }

        DateTimeOffset? expiresAtUtc = payload.ExpiresAtUtc;
        if (tokenState.Status == GalneTro.Domain.Licensing.LicenseStatus.Expired && expiresAtUtc is DateTimeOffset expiredAt)
            return $"Expired on {expiredAt.ToLocalTime():dd.MM.yyyy}";

        // Reached with a null expiry for any status not handled above.
        if (expiresAtUtc is not DateTimeOffset expiresAt)
            return "Valid without expiry";

        // Counts whole calendar days in local time, ignoring the time of day: an expiry two
        // calendar dates ahead gives 2 and "2 days left", and a past date is clamped to 0, giving
        // "0 days left".
        int daysRemaining = Math.Max(
            0,
            (expiresAt.ToLocalTime().Date - DateTimeOffset.Now.Date).Days);
        return daysRemaining == 1
            ? "1 day left"
            : $"{daysRemaining} days left";
    }
}

/*
 * Accepts a payload only when the native cache classifier reports it Active. Any other status
 * throws, using the classifier's failure message, or a default text when that message is blank.
 */
using System;
using GalneTro.Domain.Licensing;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseValidator
{
    public static void Validate(LicensePayload payload)
    {
        var cachedState = CurrentLicenseTokenService.ClassifyCachedTokenState(payload);
        if (cachedState.Status == LicenseStatus.Active)
        {
            return;
        }

        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(cachedState.FailureMessage)
                ? "This license token requires a fresh server validation."
                : cachedState.FailureMessage);
    }
}

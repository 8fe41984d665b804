/*
 * Wraps the native license reader in a C# API: every public method first calls
 * RustCoreLibrary.EnsureRuntimeIntegrity, then forwards its arguments to the matching
 * NativeLicenseTokenReader call. A null or failed native result becomes an
 * InvalidOperationException, so callers get either a usable value or an exception. Several calls
 * add the hardware id from CurrentLicenseHardwareIdProvider. The policy classifiers reduce a
 * LicenseSnapshot to its status, whether an access code is present, and payload fields, then copy
 * the native answer into small record structs. The workflow methods share a string session handle
 * that OpenWorkflowSession returns and the grant, attestation and close calls take back.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Licensing;
using GalneTro.Interop.Native;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseTokenService
{
    public static LicensePayload ParseVerifiedToken(string token)
    {
        // The integrity check runs before the native reader is touched; every method below repeats
        // this same first step.
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // Only the token is passed here, with no hardware id, unlike ParseAndValidateToken; a null
        // payload is treated as a verification failure.
        return NativeLicenseTokenReader.TryReadVerifiedPayload(token)
            ?? throw new InvalidOperationException("Rust license verification core is required in GalneTro.");
    }

    public static LicensePayload ParseAndValidateToken(string token, string? expectedRequestNonce = null)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        var authorizedPayload = NativeLicenseTokenReader.TryReadAuthorizedPayload(
            token,
            CurrentLicenseHardwareIdProvider.GetHardwareId(),
            expectedRequestNonce);
        // The native call already receives the expected nonce, and the payload's nonce is compared
        // again here with ordinal, case-sensitive equality. The comparison is skipped when no
        // nonce, or only whitespace, was supplied. For example, an expected "abc" against a
        // payload nonce of "ABC" throws.
        if (authorizedPayload is not null &&
            !string.IsNullOrWhiteSpace(expectedRequestNonce) &&
            !string.Equals(authorizedPayload.RequestNonce, expectedRequestNonce, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("License server response does not match the current request.");
        }

        // A null payload skips the nonce check above and throws here instead.
        return authorizedPayload
            ?? throw new InvalidOperationException("Rust license authorization core is required in GalneTro.");
    }

    public static void ValidateServerStateBindings(
        LicensePayload payload,
        string? refreshSession,
        int? refreshCounter,
        string? attestationSecret)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // The result is a nullable bool, and "is not true" treats both null and false as failure.
        if (NativeLicenseTokenReader.TryValidateServerStateBindings(
                payload.RawToken,
                refreshSession,
                refreshCounter,
                attestationSecret) is not true)
        {
            throw new InvalidOperationException("Rust license authorization core is required in GalneTro.");
        }
    }

    internal readonly record struct CachedTokenState(
        LicenseStatus Status,
        bool RequiresRefresh,
        string FailureMessage);

    public static CachedTokenState ClassifyCachedTokenState(LicensePayload payload)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        var nativeState = NativeLicenseTokenReader.TryClassifyCachedTokenState(
            payload.RawToken,
            CurrentLicenseHardwareIdProvider.GetHardwareId());
        // Both a null native state and a state whose Status is null count as a missing classifier.
        if (nativeState?.Status is null)
        {
            throw new InvalidOperationException("Rust license cache classifier is required in GalneTro.");
        }

        // The match is exact and case-sensitive, so any other string, such as "Active" with a
        // capital letter, falls through to Invalid.
        var status = nativeState.Status switch
        {
            "active" => LicenseStatus.Active,
            "expired" => LicenseStatus.Expired,
            "deviceMismatch" => LicenseStatus.DeviceMismatch,
            _ => LicenseStatus.Invalid
        };
        return new CachedTokenState(
            status,
            nativeState.RequiresRefresh,
            nativeState.FailureMessage ?? string.Empty);
    }

    internal readonly record struct RefreshPolicyDecision(
        bool RequiresRefresh,
        bool ShouldSkipAutomaticRefresh,
        bool ShouldSkipForcedForegroundRefresh);

    public static RefreshPolicyDecision ClassifyRefreshPolicy(
        LicenseSnapshot snapshot,
        DateTimeOffset? lastRefreshUtc = null,
        DateTimeOffset? lastForcedCheckUtc = null)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // Only whether an access code exists is passed, not its value. A snapshot without a
        // payload passes null for the plan and both dates, and null timestamps are forwarded as
        // given.
        var nativeDecision = NativeLicenseTokenReader.TryClassifyRefreshPolicy(
            snapshot.Status,
            !string.IsNullOrWhiteSpace(snapshot.AccessCode),
            snapshot.Payload?.Plan,
            snapshot.Payload?.IssuedAtUtc,
            snapshot.Payload?.ExpiresAtUtc,
            lastRefreshUtc,
            lastForcedCheckUtc);
        if (nativeDecision is null)
        {
            throw new InvalidOperationException("Rust license refresh policy classifier is required in GalneTro.");
        }

        return new RefreshPolicyDecision(
            nativeDecision.RequiresRefresh,
            nativeDecision.ShouldSkipAutomaticRefresh,
            nativeDecision.ShouldSkipForcedForegroundRefresh);
    }

    internal readonly record struct RefreshLoopPolicyDecision(
        int BackgroundRefreshIntervalSeconds,
        bool ShouldRunBackgroundRefreshNow);

    public static RefreshLoopPolicyDecision ClassifyRefreshLoopPolicy(
        LicenseSnapshot snapshot,
        bool isArchiveOperationRunning,
        bool isInitialSyncPending)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // Unlike ClassifyRefreshPolicy, this call uses no payload fields or timestamps, only the
        // status, the access-code flag and the two activity flags.
        var nativeDecision = NativeLicenseTokenReader.TryClassifyRefreshLoopPolicy(
            snapshot.Status,
            !string.IsNullOrWhiteSpace(snapshot.AccessCode),
            isArchiveOperationRunning,
            isInitialSyncPending);
        if (nativeDecision is null)
        {
            throw new InvalidOperationException("Rust license refresh loop policy classifier is required in GalneTro.");
        }

        return new RefreshLoopPolicyDecision(
            nativeDecision.BackgroundRefreshIntervalSeconds,
            nativeDecision.ShouldRunBackgroundRefreshNow);
    }

    internal readonly record struct UiLicenseActionPolicyDecision(
        bool ShouldIgnore,
        bool ShouldAllow,
        bool ShouldForceRefresh,
        bool ShouldShowActivation,
        bool ShouldUseStartupSyncSnapshot,
        bool ShouldForceStartupRefresh);

    public static UiLicenseActionPolicyDecision ClassifyUiLicenseActionPolicy(
        string? mode,
        LicenseSnapshot snapshot,
        bool isInitialSyncPending)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // The mode string is forwarded unchanged, even when null.
        var nativeDecision = NativeLicenseTokenReader.TryClassifyUiLicenseActionPolicy(
            mode,
            snapshot.Status,
            !string.IsNullOrWhiteSpace(snapshot.AccessCode),
            snapshot.Payload?.Plan,
            snapshot.Payload?.IssuedAtUtc,
            snapshot.Payload?.ExpiresAtUtc,
            isInitialSyncPending);
        if (nativeDecision is null)
        {
            throw new InvalidOperationException("Rust UI license action classifier is required in GalneTro.");
        }

        return new UiLicenseActionPolicyDecision(
            nativeDecision.ShouldIgnore,
            nativeDecision.ShouldAllow,
            nativeDecision.ShouldForceRefresh,
            nativeDecision.ShouldShowActivation,
            nativeDecision.ShouldUseStartupSyncSnapshot,
            nativeDecision.ShouldForceStartupRefresh);
    }

    public static string IssueOperationGrant(string token, string operationId, string targetBinding)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // The grant is requested for this machine's hardware id together with the operation and
        // the target binding.
        return NativeLicenseTokenReader.TryIssueOperationGrant(
                   token,
                   CurrentLicenseHardwareIdProvider.GetHardwareId(),
                   operationId,
                   targetBinding)
               ?? throw new InvalidOperationException("Rust license operation grant core is required in GalneTro.");
    }

    public static string OpenWorkflowSession(string token, string workflowKind, string workflowBinding)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        return NativeLicenseTokenReader.TryOpenWorkflowSession(
                   token,
                   CurrentLicenseHardwareIdProvider.GetHardwareId(),
                   workflowKind,
                   workflowBinding)
               ?? throw new InvalidOperationException("Rust license workflow session core is required in GalneTro.");
    }

    public static string IssueWorkflowOperationGrant(string sessionHandle, string operationId, string targetBinding)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // No token or hardware id is passed here; the session handle returned by
        // OpenWorkflowSession is the only link to the license.
        return NativeLicenseTokenReader.TryIssueWorkflowOperationGrant(sessionHandle, operationId, targetBinding)
               ?? throw new InvalidOperationException("Rust license workflow operation grant core is required in GalneTro.");
    }

    public static void CloseWorkflowSession(string sessionHandle)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // No result is checked, so this layer reports nothing back for an unknown or already
        // closed handle.
        NativeLicenseTokenReader.CloseWorkflowSession(sessionHandle);
    }

    public static string AttestWorkflowSession(string sessionHandle)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        return NativeLicenseTokenReader.TryAttestWorkflowSession(sessionHandle)
               ?? throw new InvalidOperationException("Rust workflow attestation core is required in GalneTro.");
    }
}

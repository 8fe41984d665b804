/*
 * Drives licence activation and refresh against the server, and answers the shell's policy
 * questions by delegating each one to CurrentLicenseTokenService with a mode or a time. For
 * activation and refresh alike, the core prepares a request and CurrentLicenseApiClient posts it.
 * SaveToken then checks the token against the prepared request before caching it and returns the
 * snapshot reloaded from the cache. Refresh is a two-step exchange, a challenge followed by the
 * refresh itself, using the cached session, the counter and the stored attestation secret. A
 * cancelled refresh leaves the cache untouched.
 */
using GalneTro.Application.Contracts;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Licensing;

namespace GalneTro.Application.Licensing;

/// <summary>
/// Activation, refresh and the cached licence state for the shell. Every decision goes through
/// CurrentLicenseTokenService and the native core; a token from the server is saved only after it
/// verifies, is bound to this device and request, and classifies active.
/// </summary>
public sealed class CurrentLicenseWorkflowService : ILicenseWorkflowService
{
    /// <summary>
    /// Mode strings handed to the core's UI policy classifier, one for each kind of caller.
    /// </summary>
    private const string StartupMode = "startup";
    private const string LicenseActionMode = "licenseAction";
    private const string ArchiveActionMode = "archiveAction";

    public LicenseSnapshot Load() => CurrentLicenseCacheReader.Load();

    public async Task<LicenseActivationResult> ActivateAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default)
    {
        var accessCode = request.AccessCode.Trim();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            throw new InvalidOperationException("Enter the access code from the website.");
        }

        // Reuses the server URL from an earlier cache if one exists; ResolveServerUrl settles the
        // final value.
        var serverUrl = CurrentLicenseConstants.ResolveServerUrl(CurrentLicenseCacheStore.LoadDocument()?.ServerUrl);
        // The prepared request carries the body to post, plus the nonce and attestation secret
        // that SaveToken uses later.
        var prepared = NativeLicenseTokenReader.TryPrepareActivationRequest(
                           accessCode,
                           CurrentLicenseHardwareIdProvider.GetHardwareId(),
                           Environment.MachineName,
                           CurrentLicenseConstants.ProductVersion)
                       ?? throw CoreUnavailable();
        var response = await CurrentLicenseApiClient.RequestTokenAsync(
            serverUrl, CurrentLicenseApiClient.ActivatePath, prepared, cancellationToken).ConfigureAwait(false);
        // The flag is true for results obtained from the server and false in LoadCachedAsync.
        return new LicenseActivationResult(SaveToken(response, prepared, accessCode, serverUrl), true);
    }

    /// <summary>
    /// The public refresh always forces, which bypasses the automatic-refresh skip check.
    /// </summary>
    public async Task<LicenseActivationResult> RefreshAsync(CancellationToken cancellationToken = default) =>
        new(await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false), true);

    /// <summary>
    /// Without a cached token and access code nothing is sent and the current snapshot comes back.
    /// A failed exchange is classified by the core, which decides whether the cache stays (a
    /// recoverable failure) or is cleared (a terminal refusal); the failure is then rethrown.
    /// </summary>
    public async Task<LicenseSnapshot> RefreshAsync(bool force, CancellationToken cancellationToken = default)
    {
        var document = CurrentLicenseCacheStore.LoadDocument();
        var snapshot = Load();
        if (document is null || string.IsNullOrWhiteSpace(document.Token) || string.IsNullOrWhiteSpace(document.AccessCode))
        {
            return snapshot;
        }

        var lastRefreshUtc = document.LastRefreshUnixSeconds is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : (DateTimeOffset?)null;
        // Only a non-forced refresh consults the policy, and when the policy says to skip, the
        // cached snapshot comes back without any request.
        if (!force && ShouldSkipAutomaticRefresh(snapshot, lastRefreshUtc))
        {
            return snapshot;
        }

        var serverUrl = CurrentLicenseConstants.ResolveServerUrl(document.ServerUrl);
        var (hardwareId, deviceName, appVersion) = (CurrentLicenseHardwareIdProvider.GetHardwareId(), Environment.MachineName, CurrentLicenseConstants.ProductVersion);
        // Missing values fall back to an empty session, a counter of 0 and an empty attestation
        // secret.
        var (session, counter, attestationSecret) = (document.RefreshSession ?? string.Empty, document.RefreshCounter ?? 0, CurrentLicenseAttestationStore.Load() ?? string.Empty);
        // phase records how far the exchange got, so a failure is classified as challenge, refresh
        // or validation. A throw from SaveToken is classified as validation.
        var phase = "challenge";
        try
        {
            var challengeRequest = NativeLicenseTokenReader.TryPrepareRefreshChallengeRequest(
                                       document.AccessCode, hardwareId, deviceName, appVersion, document.Token, session, counter, attestationSecret)
                                   ?? throw CoreUnavailable();
            var challenge = await CurrentLicenseApiClient.RequestRefreshChallengeAsync(serverUrl, challengeRequest, cancellationToken).ConfigureAwait(false);

            phase = "refresh";
            // The refresh request embeds the challenge just received, so the two calls must run in
            // this order.
            var refreshRequest = NativeLicenseTokenReader.TryPrepareRefreshRequest(
                                     document.AccessCode, hardwareId, deviceName, appVersion, document.Token, session, counter, attestationSecret, challenge)
                                 ?? throw CoreUnavailable();
            var response = await CurrentLicenseApiClient.RequestTokenAsync(
                serverUrl, CurrentLicenseApiClient.RefreshPath, refreshRequest, cancellationToken).ConfigureAwait(false);

            phase = "validation";
            return SaveToken(response, refreshRequest, document.AccessCode, serverUrl);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (ClassifyRefreshFailureHandling(phase, exception, hasAccessCode: true).ShouldClearCache)
            {
                CurrentLicenseCacheStore.Clear();
            }

            // The original exception is rethrown unchanged, whether or not the cache was cleared.
            throw;
        }
    }

    /// <summary>
    /// Reads only the local cache and makes no network request.
    /// </summary>
    public Task<LicenseActivationResult> LoadCachedAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new LicenseActivationResult(Load(), false));

    /// <summary>
    /// All three modes share one classifier; startup always reports that no initial sync is
    /// pending.
    /// </summary>
    internal CurrentLicenseTokenService.UiLicenseActionPolicyDecision ClassifyStartupPolicy(LicenseSnapshot snapshot) =>
        CurrentLicenseTokenService.ClassifyUiLicenseActionPolicy(StartupMode, snapshot, false);

    internal CurrentLicenseTokenService.UiLicenseActionPolicyDecision ClassifyLicenseActionClickPolicy(LicenseSnapshot snapshot, bool isInitialSyncPending) =>
        CurrentLicenseTokenService.ClassifyUiLicenseActionPolicy(LicenseActionMode, snapshot, isInitialSyncPending);

    internal CurrentLicenseTokenService.UiLicenseActionPolicyDecision ClassifyArchiveActionPolicy(LicenseSnapshot snapshot, bool isInitialSyncPending) =>
        CurrentLicenseTokenService.ClassifyUiLicenseActionPolicy(ArchiveActionMode, snapshot, isInitialSyncPending);

    public bool RequiresRefresh(LicenseSnapshot snapshot) =>
        CurrentLicenseTokenService.ClassifyRefreshPolicy(snapshot).RequiresRefresh;

    /// <summary>
    /// No last-refresh time is passed here, only the time of the last forced check.
    /// </summary>
    public bool ShouldSkipForcedForegroundRefresh(LicenseSnapshot snapshot, DateTimeOffset lastForcedCheckUtc) =>
        CurrentLicenseTokenService.ClassifyRefreshPolicy(snapshot, null, lastForcedCheckUtc).ShouldSkipForcedForegroundRefresh;

    /// <summary>
    /// Asks as if no archive operation were running and no initial sync were pending.
    /// </summary>
    public int GetBackgroundRefreshIntervalSeconds(LicenseSnapshot snapshot) =>
        CurrentLicenseTokenService.ClassifyRefreshLoopPolicy(snapshot, false, false).BackgroundRefreshIntervalSeconds;

    public bool ShouldRunBackgroundRefreshNow(LicenseSnapshot snapshot, bool isArchiveOperationRunning, bool isInitialSyncPending) =>
        CurrentLicenseTokenService.ClassifyRefreshLoopPolicy(snapshot, isArchiveOperationRunning, isInitialSyncPending).ShouldRunBackgroundRefreshNow;

    /// <summary>
    /// The short text the shell shows for a failed licence request; the raw message when the core
    /// cannot normalise it.
    /// </summary>
    public string NormalizeServerError(Exception exception)
    {
        try
        {
            // Any exception from the core, not just a null result, falls back to the raw message.
            return NativeLicenseTokenReader.TryNormalizeServerError(exception.Message) ?? exception.Message;
        }
        catch
        {
            return exception.Message;
        }
    }

    private static bool ShouldSkipAutomaticRefresh(LicenseSnapshot snapshot, DateTimeOffset? lastRefreshUtc) =>
        CurrentLicenseTokenService.ClassifyRefreshPolicy(snapshot, lastRefreshUtc).ShouldSkipAutomaticRefresh;

    /// <summary>
    /// Classification reads only the exception's message, which for server errors is the text
    /// CurrentLicenseApiClient put into its HttpRequestException.
    /// </summary>
    private static NativeLicenseTokenReader.ServerErrorClassification ClassifyServerError(Exception exception) =>
        NativeLicenseTokenReader.TryClassifyServerError(exception.Message) ?? throw CoreUnavailable();

    private static NativeLicenseTokenReader.RefreshFailureHandling ClassifyRefreshFailureHandling(string phase, Exception exception, bool hasAccessCode)
    {
        var classification = ClassifyServerError(exception);
        return NativeLicenseTokenReader.TryClassifyRefreshFailureHandling(
                   phase, hasAccessCode, classification.IsRecoverableRefreshFailure, classification.IsTerminalLicenseFailure)
               ?? throw CoreUnavailable();
    }

    private static LicenseSnapshot SaveToken(
        NativeLicenseTokenReader.TokenResponse response,
        NativeLicenseTokenReader.PreparedRequest request,
        string accessCode,
        string serverUrl)
    {
        // The token must verify against the nonce of the request that obtained it and then pass
        // the validator; if either throws, nothing is saved.
        var payload = CurrentLicenseTokenService.ParseAndValidateToken(response.Token, request.RequestNonce);
        CurrentLicenseValidator.Validate(payload);
        // The attestation secret saved with the token comes from the prepared request, not from
        // the response.
        CurrentLicenseCacheStore.Save(
            response.Token, payload, accessCode, serverUrl, response.RefreshSession, response.RefreshCounter, request.AttestationSecret);
        // Reloads from the cache, so the returned snapshot is what was actually persisted.
        return CurrentLicenseCacheReader.Load();
    }

    private static InvalidOperationException CoreUnavailable() => new("Rust license core is required in GalneTro.");
}

/*
 * Wraps each licence entry point of the native core in a NativeCall lambda and hands it to
 * NativeInvoker under the core name "license". Entry points that answer with plain text return
 * that string. Those that answer with JSON are deserialized, with NativeInvoker's web defaults,
 * into the records declared here; names match without regard to case, and a field the core leaves
 * out arrives as null, false or 0. Before each call, nullable strings become empty strings,
 * booleans become 1 or 0, enums become short names and times become Unix seconds, so the core
 * cannot tell a missing value from an empty or zero one. Verify and authorize answers reach the
 * domain LicensePayload through the private PayloadDocument and ToPayload, carrying the original
 * token along.
 */
using System.Text.Json;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Licensing;

/// <summary>
/// Managed front end for the licence entry points. A null result means the core could not be
/// used (missing library, missing export or NotAvailable); any other failure throws with the core's
/// message. JSON results are parsed here.
/// </summary>
public static class NativeLicenseTokenReader
{
    /// <summary>
    /// FailureMessage travels inside a successful answer from ClassifyCachedTokenState; a failing
    /// status from the core throws instead of filling it.
    /// </summary>
    public sealed record CachedTokenState(string? Status, bool RequiresRefresh, string? FailureMessage);

    public sealed record RefreshPolicy(bool RequiresRefresh, bool ShouldSkipAutomaticRefresh, bool ShouldSkipForcedForegroundRefresh);

    /// <summary>
    /// The interval is a whole number of seconds as the core reports it, and both values come from
    /// one call of TryClassifyRefreshLoopPolicy.
    /// </summary>
    public sealed record RefreshLoopPolicy(int BackgroundRefreshIntervalSeconds, bool ShouldRunBackgroundRefreshNow);

    /// <summary>
    /// Six separate flags returned together by TryClassifyUiLicenseActionPolicy; nothing in the
    /// record keeps them mutually exclusive.
    /// </summary>
    public sealed record UiLicenseActionPolicy(
        bool ShouldIgnore,
        bool ShouldAllow,
        bool ShouldForceRefresh,
        bool ShouldShowActivation,
        bool ShouldUseStartupSyncSnapshot,
        bool ShouldForceStartupRefresh);

    /// <summary>
    /// Body is the JSON to post; AttestationSecret is the secret the request was built for, kept
    /// locally and never sent.
    /// </summary>
    public sealed record PreparedRequest(string RequestNonce, string AttestationSecret, JsonElement Body);

    /// <summary>
    /// RefreshSession and RefreshCounter are nullable because a token response may leave them out;
    /// together with Token they line up with the arguments of TryValidateServerStateBindings.
    /// </summary>
    public sealed record TokenResponse(string Token, string? RefreshSession, int? RefreshCounter);

    /// <summary>
    /// TryParseRefreshChallengeResponse produces this record, and TryPrepareRefreshRequest consumes
    /// it whole, sending ChallengeId and Challenge to the core as two separate arguments.
    /// </summary>
    public sealed record RefreshChallenge(string ChallengeId, string Challenge);

    public sealed record ServerError(string? Code, string Message);

    /// <summary>
    /// The last two flags carry the same names as parameters of TryClassifyRefreshFailureHandling,
    /// so one classification can feed that call directly.
    /// </summary>
    public sealed record ServerErrorClassification(bool IsNetworkError, bool IsRecoverableRefreshFailure, bool IsTerminalLicenseFailure);

    public sealed record RefreshFailureHandling(bool ShouldClearCache, bool ShouldKeepCache);

    /// <summary>
    /// Private mirror of the verify and authorize JSON. The plan stays text and the times are
    /// parsed by the serializer, so ToPayload is the one place that maps them to domain types.
    /// </summary>
    private sealed record PayloadDocument(
        string? Plan,
        string? HardwareId,
        DateTimeOffset? IssuedAt,
        DateTimeOffset? ExpiresAt,
        string? RequestNonce,
        int? RefreshCounter,
        string? RefreshSessionHash,
        string? AttestationSecretHash,
        int? AttestationGeneration);

    /// <summary>
    /// Any failing status other than NotAvailable surfaces as an exception from NativeInvoker, not
    /// as null.
    /// </summary>
    public static LicensePayload? TryReadVerifiedPayload(string token) =>
        ToPayload(TryCallJson<PayloadDocument>((out nint r, out nint e) => LicenseNativeMethods.VerifyTokenJson(token, out r, out e)), token);

    /// <summary>
    /// Like TryReadVerifiedPayload, but also hands the expected hardware id and nonce to the core;
    /// a null expectedRequestNonce is sent as an empty string, so the core sees null and "" alike.
    /// </summary>
    public static LicensePayload? TryReadAuthorizedPayload(string token, string expectedHardwareId, string? expectedRequestNonce) =>
        ToPayload(
            TryCallJson<PayloadDocument>((out nint r, out nint e) => LicenseNativeMethods.AuthorizeTokenJson(
                token, expectedHardwareId, expectedRequestNonce ?? string.Empty, out r, out e)),
            token);

    /// <summary>
    /// True when the bindings match; a mismatch throws with the core's message.
    /// </summary>
    public static bool? TryValidateServerStateBindings(string? token, string? refreshSession, int? refreshCounter, string? attestationSecret) =>
        TryCall((out nint r, out nint e) =>
        {
            // This entry point writes only an error string, yet NativeCall needs both outs
            // assigned, so the result is set to zero. An Ok call then yields an empty string,
            // which the trailing null test maps to true. An unusable core stays null and a failing
            // status throws, so false never comes back.
            r = nint.Zero;
            return LicenseNativeMethods.ValidateServerStateBindings(
                token ?? string.Empty, refreshSession ?? string.Empty, refreshCounter ?? 0, attestationSecret ?? string.Empty, out e);
        }) is null ? null : true;

    /// <summary>
    /// A null token is sent as an empty string; the hardware id is passed unchanged.
    /// </summary>
    public static CachedTokenState? TryClassifyCachedTokenState(string? token, string expectedHardwareId) =>
        TryCallJson<CachedTokenState>((out nint r, out nint e) =>
            LicenseNativeMethods.ClassifyCachedTokenState(token ?? string.Empty, expectedHardwareId, out r, out e));

    /// <summary>
    /// Each time goes as Unix seconds with null as 0, so an absent lastRefreshUtc reaches the core
    /// as a refresh at the epoch; status and plan go through StatusName and PlanName.
    /// </summary>
    public static RefreshPolicy? TryClassifyRefreshPolicy(
        LicenseStatus status,
        bool hasAccessCode,
        LicensePlan? plan,
        DateTimeOffset? issuedAtUtc,
        DateTimeOffset? expiresAtUtc,
        DateTimeOffset? lastRefreshUtc,
        DateTimeOffset? lastForcedCheckUtc) =>
        TryCallJson<RefreshPolicy>((out nint r, out nint e) => LicenseNativeMethods.ClassifyRefreshPolicy(
            StatusName(status), Flag(hasAccessCode), PlanName(plan), Seconds(issuedAtUtc), Seconds(expiresAtUtc),
            Seconds(lastRefreshUtc), Seconds(lastForcedCheckUtc), out r, out e));

    /// <summary>
    /// Only a status name and three 1/0 flags are sent; no times take part in this classification.
    /// </summary>
    public static RefreshLoopPolicy? TryClassifyRefreshLoopPolicy(
        LicenseStatus status,
        bool hasAccessCode,
        bool isArchiveOperationRunning,
        bool isInitialSyncPending) =>
        TryCallJson<RefreshLoopPolicy>((out nint r, out nint e) => LicenseNativeMethods.ClassifyRefreshLoopPolicy(
            StatusName(status), Flag(hasAccessCode), Flag(isArchiveOperationRunning), Flag(isInitialSyncPending), out r, out e));

    /// <summary>
    /// mode is passed through as free text, with null turned into "". Only issue and expiry times
    /// are sent, unlike TryClassifyRefreshPolicy, which also sends the last refresh and
    /// forced-check times.
    /// </summary>
    public static UiLicenseActionPolicy? TryClassifyUiLicenseActionPolicy(
        string? mode,
        LicenseStatus status,
        bool hasAccessCode,
        LicensePlan? plan,
        DateTimeOffset? issuedAtUtc,
        DateTimeOffset? expiresAtUtc,
        bool isInitialSyncPending) =>
        TryCallJson<UiLicenseActionPolicy>((out nint r, out nint e) => LicenseNativeMethods.ClassifyUiLicenseActionPolicy(
            mode ?? string.Empty, StatusName(status), Flag(hasAccessCode), PlanName(plan), Seconds(issuedAtUtc),
            Seconds(expiresAtUtc), Flag(isInitialSyncPending), out r, out e));

    /// <summary>
    /// An Ok call that yields no text gives "" rather than null, so a caller can tell an empty
    /// grant from an unusable core.
    /// </summary>
    public static string? TryIssueOperationGrant(string token, string expectedHardwareId, string operationId, string targetBinding) =>
        TryCall((out nint r, out nint e) =>
            LicenseNativeMethods.IssueOperationGrant(token, expectedHardwareId, operationId, targetBinding, out r, out e));

    /// <summary>
    /// The handle returned here is the sessionHandle that TryIssueWorkflowOperationGrant,
    /// TryAttestWorkflowSession and CloseWorkflowSession take; it is never parsed on this side.
    /// </summary>
    public static string? TryOpenWorkflowSession(string token, string expectedHardwareId, string workflowKind, string workflowBinding) =>
        TryCall((out nint r, out nint e) =>
            LicenseNativeMethods.OpenWorkflowSession(token, expectedHardwareId, workflowKind, workflowBinding, out r, out e));

    /// <summary>
    /// Issues the grant within an open session, so neither the token nor the hardware id is passed
    /// again.
    /// </summary>
    public static string? TryIssueWorkflowOperationGrant(string sessionHandle, string operationId, string targetBinding) =>
        TryCall((out nint r, out nint e) =>
            LicenseNativeMethods.IssueWorkflowOperationGrant(sessionHandle, operationId, targetBinding, out r, out e));

    /// <summary>
    /// Returns nothing, so when the core is unusable the close is silently skipped, while a failing
    /// status still throws.
    /// </summary>
    public static void CloseWorkflowSession(string sessionHandle) =>
        TryCall((out nint r, out nint e) =>
        {
            // Set to zero for the same reason as in TryValidateServerStateBindings: this entry
            // point writes only an error.
            r = nint.Zero;
            return LicenseNativeMethods.CloseWorkflowSession(sessionHandle, out e);
        });

    public static string? TryAttestWorkflowSession(string sessionHandle) =>
        TryCall((out nint r, out nint e) => LicenseNativeMethods.AttestWorkflowSession(sessionHandle, out r, out e));

    /// <summary>
    /// The core builds the nonce, the attestation secret and the body, and all three come back in
    /// one PreparedRequest, with Body left as JSON.
    /// </summary>
    public static PreparedRequest? TryPrepareActivationRequest(string accessCode, string hardwareId, string deviceName, string appVersion) =>
        TryCallJson<PreparedRequest>((out nint r, out nint e) =>
            LicenseNativeMethods.PrepareActivationRequestJson(accessCode, hardwareId, deviceName, appVersion, out r, out e));

    /// <summary>
    /// First step of a refresh: it sends the current token, session, counter and attestation
    /// secret. Its counterpart parser is TryParseRefreshChallengeResponse, whose RefreshChallenge
    /// the next step takes.
    /// </summary>
    public static PreparedRequest? TryPrepareRefreshChallengeRequest(
        string accessCode, string hardwareId, string deviceName, string appVersion,
        string currentToken, string refreshSession, int refreshCounter, string attestationSecret) =>
        TryCallJson<PreparedRequest>((out nint r, out nint e) => LicenseNativeMethods.PrepareRefreshChallengeRequestJson(
            accessCode, hardwareId, deviceName, appVersion, currentToken, refreshSession, refreshCounter, attestationSecret, out r, out e));

    /// <summary>
    /// Takes the same inputs as TryPrepareRefreshChallengeRequest plus the parsed challenge, split
    /// into its id and its text.
    /// </summary>
    public static PreparedRequest? TryPrepareRefreshRequest(
        string accessCode, string hardwareId, string deviceName, string appVersion,
        string currentToken, string refreshSession, int refreshCounter, string attestationSecret, RefreshChallenge challenge) =>
        TryCallJson<PreparedRequest>((out nint r, out nint e) => LicenseNativeMethods.PrepareRefreshRequestJson(
            accessCode, hardwareId, deviceName, appVersion, currentToken, refreshSession, refreshCounter, attestationSecret,
            challenge.ChallengeId, challenge.Challenge, out r, out e));

    /// <summary>
    /// The raw content is handed to the core to parse, and any failing status throws.
    /// </summary>
    public static TokenResponse? TryParseTokenResponse(string content) =>
        TryCallJson<TokenResponse>((out nint r, out nint e) => LicenseNativeMethods.ParseTokenResponseJson(content, out r, out e));

    public static RefreshChallenge? TryParseRefreshChallengeResponse(string content) =>
        TryCallJson<RefreshChallenge>((out nint r, out nint e) =>
            LicenseNativeMethods.ParseRefreshChallengeResponseJson(content, out r, out e));

    /// <summary>
    /// The core does the parsing; this side only maps its JSON answer onto ServerError, whose Code
    /// may be absent.
    /// </summary>
    public static ServerError? TryParseServerError(string content) =>
        TryCallJson<ServerError>((out nint r, out nint e) => LicenseNativeMethods.ParseServerError(content, out r, out e));

    /// <summary>
    /// Returns the core's rewritten message as plain text, not JSON.
    /// </summary>
    public static string? TryNormalizeServerError(string message) =>
        TryCall((out nint r, out nint e) => LicenseNativeMethods.NormalizeServerError(message, out r, out e));

    public static ServerErrorClassification? TryClassifyServerError(string message) =>
        TryCallJson<ServerErrorClassification>((out nint r, out nint e) => LicenseNativeMethods.ClassifyServerError(message, out r, out e));

    /// <summary>
    /// phase is "challenge", "refresh" or "validation".
    /// </summary>
    public static RefreshFailureHandling? TryClassifyRefreshFailureHandling(
        string phase, bool hasAccessCode, bool isRecoverableRefreshFailure, bool isTerminalLicenseFailure) =>
        TryCallJson<RefreshFailureHandling>((out nint r, out nint e) => LicenseNativeMethods.ClassifyRefreshFailureHandling(
            phase, Flag(hasAccessCode), Flag(isRecoverableRefreshFailure), Flag(isTerminalLicenseFailure), out r, out e));

    /// <summary>
    /// Camel-cases the enum member name, so a member named NotActivated would go as "notActivated";
    /// a value with no named member goes as its number in text.
    /// </summary>
    private static string StatusName(LicenseStatus status) => JsonNamingPolicy.CamelCase.ConvertName(status.ToString());

    /// <summary>
    /// null sends "", Pro sends "pro", and every other plan sends "unknown", so the core never sees
    /// any other plan name.
    /// </summary>
    private static string PlanName(LicensePlan? plan) => plan is null ? string.Empty : plan == LicensePlan.Pro ? "pro" : "unknown";

    private static int Flag(bool value) => value ? 1 : 0;

    /// <summary>
    /// Whole seconds since the Unix epoch with the fraction dropped: a time 90.7 seconds after the
    /// epoch becomes 90. null becomes 0, the same as the epoch itself.
    /// </summary>
    private static long Seconds(DateTimeOffset? value) => value?.ToUnixTimeSeconds() ?? 0;

    /// <summary>
    /// The core's plan text is compared without regard to case, so "pro" or "PRO" gives Pro and
    /// anything else, including null, gives Unknown. A missing hardware id becomes "", and the
    /// token stored is the one passed in, not one from the core.
    /// </summary>
    private static LicensePayload? ToPayload(PayloadDocument? document, string token) =>
        document is null
            ? null
            : new LicensePayload(
                string.Equals(document.Plan, "pro", StringComparison.OrdinalIgnoreCase) ? LicensePlan.Pro : LicensePlan.Unknown,
                document.HardwareId ?? string.Empty,
                document.IssuedAt,
                document.ExpiresAt,
                document.RequestNonce,
                document.RefreshCounter,
                document.RefreshSessionHash,
                document.AttestationSecretHash,
                document.AttestationGeneration,
                token);

    /// <summary>
    /// "license" appears in NativeInvoker's fallback message, "Rust license core failed with status
    /// …", when the core gives no error text. TryCallJson also throws when the JSON is the literal
    /// null.
    /// </summary>
    private static T? TryCallJson<T>(NativeCall call) where T : class => NativeInvoker.TryCallJson<T>(call, "license");

    private static string? TryCall(NativeCall call) => NativeInvoker.TryCall(call, "license");
}

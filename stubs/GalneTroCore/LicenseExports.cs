// Licence half of the native-core stand-in: token verification, policies, server exchange,
// operation grants and workflow sessions.
//
// Licence token (the stand-in's own form): base64url(payload JSON) "." base64url(signature), the
// signature RSA-SHA256 (PKCS#1 v1.5) over the first part, checked with the public key that
// CurrentLicenseConstants holds. The payload JSON carries the LicensePayload fields (plan,
// hardwareId, issuedAt, expiresAt, requestNonce, refreshCounter, refreshSessionHash,
// attestationSecretHash, attestationGeneration). No private key for it is here: only the vendor's
// licence server can sign a token that verifies.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GalneTroCore;

internal static unsafe class LicenseExports
{
    private const string PublicKeyModulusHex = "cf3048c1e881059d90fec4be8c4e67cb613a6cbf61080169cdb415a728f5b5e6fbfe5ee1300d27d5d6b4c5a4bcaa219e5a939dd70f444e4ce415cd406d83f8858f93af50015bf2279cd41ee161ba3303966294f3652b0d5f960de684f5b8278930d41655153d5df64f96e3e431592cb029a79a66e595ee348a6a1b927b37d045c3861c53463a81b783484870818d8719a974cdf1de18a4eba83c7fa89bc6cd7f24aa8fa25ca57a41f4181699311a55fe885ae42c5ba4595f74814e06d780541550c7ff80d365c984b14db9ca43f0bd48f7e16e8df265798eb8e7eec26bd775f3db3d451b6c971f33215c0d4728f5658d54d4439bd37a0d70ba98627706590cc9";
    private const int RefreshIntervalSeconds = 30 * 60;
    private const int MaxTokenAgeSeconds = 6 * 60 * 60;
    private const int MaxTokenFutureSkewSeconds = 5 * 60;

    private static readonly ConcurrentDictionary<string, WorkflowSession> Sessions = new();

    private sealed record WorkflowSession(string Token, string HardwareId, string Kind, string Binding);

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_verify_token_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int VerifyToken(byte* token, nint* payloadJson, nint* error) => Core.Run(payloadJson, error, () =>
        Verify(Core.Str(token)).ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_authorize_token_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int AuthorizeToken(byte* token, byte* hardwareId, byte* requestNonce, nint* payloadJson, nint* error) => Core.Run(payloadJson, error, () =>
        Authorize(Core.Str(token), Core.Str(hardwareId), Core.Str(requestNonce)).ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_validate_server_state_bindings", CallConvs = [typeof(CallConvCdecl)])]
    public static int ValidateServerStateBindings(byte* token, byte* refreshSession, int refreshCounter, byte* attestationSecret, nint* error) => Core.Run(null, error, () =>
    {
        var payload = Verify(Core.Str(token));
        var (session, secret) = (Core.Str(refreshSession), Core.Str(attestationSecret));
        if (!HashMatches(payload["refreshSessionHash"], session) ||
            (payload["refreshCounter"] is { } counter && (int)counter != refreshCounter) ||
            !HashMatches(payload["attestationSecretHash"], secret))
        {
            throw new CoreException(Status.InvalidLicense, "The cached license state does not match the license token.");
        }

        return null;
    });

    private static bool HashMatches(JsonNode? expectedHash, string value) =>
        expectedHash is null || string.Equals((string?)expectedHash, Core.Sha256Hex(value), StringComparison.OrdinalIgnoreCase);

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_cached_token_state", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyCachedTokenState(byte* token, byte* hardwareId, nint* classification, nint* error) => Core.Run(classification, error, () =>
    {
        var (status, requiresRefresh, message) = Classify(Core.Str(token), Core.Str(hardwareId));
        return new JsonObject { ["status"] = status, ["requiresRefresh"] = requiresRefresh, ["failureMessage"] = message }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_refresh_policy", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyRefreshPolicy(byte* status, int hasAccessCode, byte* plan, long issuedAt, long expiresAt, long lastRefresh, long lastForcedCheck, nint* classification, nint* error) => Core.Run(classification, error, () =>
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var requiresRefresh = RequiresRefresh(Core.Str(status), issuedAt, now);
        var unlicensed = Core.Str(status) == "unlicensed";
        return new JsonObject
        {
            ["requiresRefresh"] = requiresRefresh,
            ["shouldSkipAutomaticRefresh"] = hasAccessCode == 0 || unlicensed || (!requiresRefresh && IsRecent(lastRefresh, now)),
            ["shouldSkipForcedForegroundRefresh"] = !requiresRefresh && IsRecent(lastForcedCheck, now),
        }.ToJsonString();
    });

    private static bool IsRecent(long unixSeconds, long now) => unixSeconds > 0 && now - unixSeconds < RefreshIntervalSeconds;

    /// <summary>
    /// An active or invalid licence needs a server check once its token is older than six hours,
    /// or issued more than five minutes ahead (CurrentLicenseConstants.RequiresTokenRefresh).
    /// </summary>
    private static bool RequiresRefresh(string status, long issuedAt, long now) =>
        status is "active" or "invalid" && (issuedAt <= 0 || issuedAt > now + MaxTokenFutureSkewSeconds || now - issuedAt > MaxTokenAgeSeconds);

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_refresh_loop_policy", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyRefreshLoopPolicy(byte* status, int hasAccessCode, int isArchiveOperationRunning, int isInitialSyncPending, nint* classification, nint* error) => Core.Run(classification, error, () =>
        new JsonObject
        {
            ["backgroundRefreshIntervalSeconds"] = RefreshIntervalSeconds,
            ["shouldRunBackgroundRefreshNow"] = hasAccessCode != 0 && isArchiveOperationRunning == 0 && isInitialSyncPending == 0,
        }.ToJsonString());

    /// <summary>
    /// Modes: "startup" (sync with the server when an access code is cached), "licenseAction" (the
    /// licence button and gate) and "archiveAction" (before an archive action).
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_ui_license_action_policy", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyUiLicenseActionPolicy(byte* mode, byte* status, int hasAccessCode, byte* plan, long issuedAt, long expiresAt, int isInitialSyncPending, nint* classification, nint* error) => Core.Run(classification, error, () =>
    {
        var (modeText, statusText, hasCode, pending) = (Core.Str(mode), Core.Str(status), hasAccessCode != 0, isInitialSyncPending != 0);
        var requiresRefresh = RequiresRefresh(statusText, issuedAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var canRefresh = hasCode && (requiresRefresh || statusText == "expired");
        bool ignore = false, allow = false, forceRefresh = false, showActivation = false, useStartupSnapshot = false, forceStartupRefresh = false;
        switch (modeText)
        {
            case "startup":
                useStartupSnapshot = forceStartupRefresh = hasCode;
                break;
            case "licenseAction":
                ignore = pending;
                forceRefresh = !pending && canRefresh;
                showActivation = !pending && !canRefresh;
                break;
            case "archiveAction":
                ignore = pending;
                allow = !pending && statusText == "active" && !requiresRefresh;
                forceRefresh = !pending && !allow && canRefresh;
                showActivation = !pending && !allow && !canRefresh;
                break;
            default:
                throw new CoreException(Status.InvalidArgument, $"Unknown license action mode: {modeText}");
        }

        return new JsonObject
        {
            ["shouldIgnore"] = ignore,
            ["shouldAllow"] = allow,
            ["shouldForceRefresh"] = forceRefresh,
            ["shouldShowActivation"] = showActivation,
            ["shouldUseStartupSyncSnapshot"] = useStartupSnapshot,
            ["shouldForceStartupRefresh"] = forceStartupRefresh,
        }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_prepare_activation_request_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int PrepareActivationRequest(byte* accessCode, byte* hardwareId, byte* deviceName, byte* appVersion, nint* prepared, nint* error) => Core.Run(prepared, error, () =>
    {
        var nonce = NewSecret();
        var attestationSecret = NewSecret();
        var body = Identity(accessCode, hardwareId, deviceName, appVersion, nonce);
        body["attestationSecretHash"] = Core.Sha256Hex(attestationSecret);
        return new JsonObject { ["requestNonce"] = nonce, ["attestationSecret"] = attestationSecret, ["body"] = body }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_prepare_refresh_challenge_request_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int PrepareRefreshChallengeRequest(byte* accessCode, byte* hardwareId, byte* deviceName, byte* appVersion, byte* currentToken, byte* refreshSession, int refreshCounter, byte* attestationSecret, nint* prepared, nint* error) => Core.Run(prepared, error, () =>
    {
        var nonce = NewSecret();
        var body = Identity(accessCode, hardwareId, deviceName, appVersion, nonce);
        body["token"] = Core.Str(currentToken);
        body["refreshSessionHash"] = Core.Sha256Hex(Core.Str(refreshSession));
        body["refreshCounter"] = refreshCounter;
        return new JsonObject { ["requestNonce"] = nonce, ["attestationSecret"] = Core.Str(attestationSecret), ["body"] = body }.ToJsonString();
    });

    /// <summary>
    /// The proof is HMAC-SHA256 under the attestation secret over the challenge, the request nonce,
    /// the refresh counter and the refresh session.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_prepare_refresh_request_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int PrepareRefreshRequest(byte* accessCode, byte* hardwareId, byte* deviceName, byte* appVersion, byte* currentToken, byte* refreshSession, int refreshCounter, byte* attestationSecret, byte* challengeId, byte* challenge, nint* prepared, nint* error) => Core.Run(prepared, error, () =>
    {
        var nonce = NewSecret();
        var (session, secret) = (Core.Str(refreshSession), Core.Str(attestationSecret));
        var body = Identity(accessCode, hardwareId, deviceName, appVersion, nonce);
        body["token"] = Core.Str(currentToken);
        body["refreshSessionHash"] = Core.Sha256Hex(session);
        body["refreshCounter"] = refreshCounter;
        body["challengeId"] = Core.Str(challengeId);
        body["proof"] = Convert.ToHexString(HMACSHA256.HashData(
            Core.Utf8(secret),
            Core.Utf8(string.Join('\n', Core.Str(challengeId), Core.Str(challenge), nonce, refreshCounter, session))));
        return new JsonObject { ["requestNonce"] = nonce, ["attestationSecret"] = secret, ["body"] = body }.ToJsonString();
    });

    private static JsonObject Identity(byte* accessCode, byte* hardwareId, byte* deviceName, byte* appVersion, string nonce) => new()
    {
        ["accessCode"] = Core.Str(accessCode),
        ["hardwareId"] = Core.Str(hardwareId),
        ["deviceName"] = Core.Str(deviceName),
        ["appVersion"] = Core.Str(appVersion),
        ["requestNonce"] = nonce,
    };

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_parse_token_response_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ParseTokenResponse(byte* content, nint* parsed, nint* error) => Core.Run(parsed, error, () =>
    {
        var response = ParseObject(Core.Str(content));
        var token = (string?)response["token"];
        if (string.IsNullOrWhiteSpace(token))
            throw new CoreException(Status.InvalidArgument, "License server response does not contain a token.");

        return new JsonObject
        {
            ["token"] = token,
            ["refreshSession"] = (string?)response["refreshSession"],
            ["refreshCounter"] = (int?)response["refreshCounter"],
        }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_parse_refresh_challenge_response_json", CallConvs = [typeof(CallConvCdecl)])]
    public static int ParseRefreshChallengeResponse(byte* content, nint* parsed, nint* error) => Core.Run(parsed, error, () =>
    {
        var response = ParseObject(Core.Str(content));
        var (challengeId, challenge) = ((string?)response["challengeId"], (string?)response["challenge"]);
        if (string.IsNullOrWhiteSpace(challengeId) || string.IsNullOrWhiteSpace(challenge))
            throw new CoreException(Status.InvalidArgument, "License server response does not contain a refresh challenge.");

        return new JsonObject { ["challengeId"] = challengeId, ["challenge"] = challenge }.ToJsonString();
    });

    private static JsonObject ParseObject(string content)
    {
        try
        {
            return JsonNode.Parse(content) as JsonObject
                   ?? throw new CoreException(Status.InvalidArgument, "License server response is not a JSON object.");
        }
        catch (System.Text.Json.JsonException)
        {
            throw new CoreException(Status.InvalidArgument, "License server response is not valid JSON.");
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_parse_server_error", CallConvs = [typeof(CallConvCdecl)])]
    public static int ParseServerError(byte* content, nint* parsed, nint* error) => Core.Run(parsed, error, () =>
    {
        var text = Core.Str(content).Trim();
        JsonObject? body = null;
        try
        {
            body = JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
        }

        var message = (string?)body?["message"] ?? (string?)body?["error_description"] ?? (string?)body?["error"]
                      ?? (body is null && text.Length > 0 ? text[..Math.Min(text.Length, 300)] : null);
        return new JsonObject
        {
            ["code"] = (string?)body?["error"] ?? (string?)body?["code"],
            ["message"] = string.IsNullOrWhiteSpace(message) ? "The license server request failed." : message,
        }.ToJsonString();
    });

    private static readonly string[] NetworkMarkers =
        ["connection refused", "actively refused", "no such host", "name or service not known", "could not be reached", "timed out", "timeout", "network", "unreachable", "ssl connection"];

    private static readonly string[] TerminalMarkers =
        ["refused this", "access code", "revoked", "different device", "another device", "not licensed", "invalid license", "license is invalid"];

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_normalize_server_error", CallConvs = [typeof(CallConvCdecl)])]
    public static int NormalizeServerError(byte* message, nint* normalized, nint* error) => Core.Run(normalized, error, () =>
    {
        var text = Core.Str(message).Trim();
        if (text.Length == 0)
            return "The license server request failed.";
        if (Contains(text, NetworkMarkers))
            return "The license server could not be reached. Check the connection and try again.";

        var firstLine = text.Split('\n')[0].Trim();
        return firstLine.Length > 300 ? firstLine[..300] : firstLine;
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_server_error", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyServerError(byte* message, nint* classification, nint* error) => Core.Run(classification, error, () =>
    {
        var text = Core.Str(message);
        var isNetwork = Contains(text, NetworkMarkers);
        var isTerminal = !isNetwork && Contains(text, TerminalMarkers);
        return new JsonObject
        {
            ["isNetworkError"] = isNetwork,
            ["isRecoverableRefreshFailure"] = !isTerminal,
            ["isTerminalLicenseFailure"] = isTerminal,
        }.ToJsonString();
    });

    private static bool Contains(string text, string[] markers) =>
        markers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Phases: "challenge", "refresh", "validation". A terminal refusal from the server clears the
    /// cache; anything else keeps it, so a later refresh can still recover.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_classify_refresh_failure_handling", CallConvs = [typeof(CallConvCdecl)])]
    public static int ClassifyRefreshFailureHandling(byte* phase, int hasAccessCode, int isRecoverable, int isTerminal, nint* classification, nint* error) => Core.Run(classification, error, () =>
    {
        var clear = hasAccessCode != 0 && isTerminal != 0 && isRecoverable == 0 && Core.Str(phase) is "challenge" or "refresh";
        return new JsonObject { ["shouldClearCache"] = clear, ["shouldKeepCache"] = !clear }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_issue_operation_grant", CallConvs = [typeof(CallConvCdecl)])]
    public static int IssueOperationGrant(byte* token, byte* hardwareId, byte* operationId, byte* targetBinding, nint* grant, nint* error) => Core.Run(grant, error, () =>
    {
        DemandActive(Core.Str(token), Core.Str(hardwareId));
        return Core.Grant(Core.Str(operationId), Core.Str(targetBinding));
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_open_workflow_session", CallConvs = [typeof(CallConvCdecl)])]
    public static int OpenWorkflowSession(byte* token, byte* hardwareId, byte* workflowKind, byte* workflowBinding, nint* sessionHandle, nint* error) => Core.Run(sessionHandle, error, () =>
    {
        var (tokenText, hardware) = (Core.Str(token), Core.Str(hardwareId));
        DemandActive(tokenText, hardware);
        var handle = NewSecret();
        Sessions[handle] = new WorkflowSession(tokenText, hardware, Core.Str(workflowKind), Core.Str(workflowBinding));
        return handle;
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_issue_workflow_operation_grant", CallConvs = [typeof(CallConvCdecl)])]
    public static int IssueWorkflowOperationGrant(byte* sessionHandle, byte* operationId, byte* targetBinding, nint* grant, nint* error) => Core.Run(grant, error, () =>
    {
        var session = OpenSession(Core.Str(sessionHandle));
        DemandActive(session.Token, session.HardwareId);
        return Core.Grant(Core.Str(operationId), Core.Str(targetBinding));
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_attest_workflow_session", CallConvs = [typeof(CallConvCdecl)])]
    public static int AttestWorkflowSession(byte* sessionHandle, nint* attestation, nint* error) => Core.Run(attestation, error, () =>
    {
        var handle = Core.Str(sessionHandle);
        var session = OpenSession(handle);
        DemandActive(session.Token, session.HardwareId);
        return new JsonObject
        {
            ["session"] = handle,
            ["workflowKind"] = session.Kind,
            ["workflowBinding"] = session.Binding,
            ["attestedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_close_workflow_session", CallConvs = [typeof(CallConvCdecl)])]
    public static int CloseWorkflowSession(byte* sessionHandle, nint* error) => Core.Run(null, error, () =>
        Sessions.TryRemove(Core.Str(sessionHandle), out _)
            ? null
            : throw new CoreException(Status.InvalidArgument, "The workflow session is not open."));

    private static WorkflowSession OpenSession(string handle) =>
        Sessions.TryGetValue(handle, out var session)
            ? session
            : throw new CoreException(Status.InvalidLicense, "The workflow session is not open.");

    private static void DemandActive(string token, string hardwareId)
    {
        var (status, _, message) = Classify(token, hardwareId);
        if (status != "active")
            throw new CoreException(Status.InvalidLicense, string.IsNullOrEmpty(message) ? "An active license is required." : message);
    }

    private static (string Status, bool RequiresRefresh, string Message) Classify(string token, string hardwareId)
    {
        JsonNode payload;
        try
        {
            payload = Verify(token);
        }
        catch (CoreException exception)
        {
            return ("invalid", false, exception.Message);
        }

        var now = DateTimeOffset.UtcNow;
        if (!string.Equals((string?)payload["hardwareId"], hardwareId, StringComparison.Ordinal))
            return ("deviceMismatch", false, "This license is bound to a different device.");
        if (ReadTime(payload["expiresAt"]) is { } expiresAt && expiresAt <= now)
            return ("expired", false, "This license has expired.");
        var issuedAt = ReadTime(payload["issuedAt"])?.ToUnixTimeSeconds() ?? 0;
        if (RequiresRefresh("active", issuedAt, now.ToUnixTimeSeconds()))
            return ("invalid", true, "This license token requires a fresh server validation.");
        return ("active", false, string.Empty);
    }

    private static DateTimeOffset? ReadTime(JsonNode? value) =>
        value is null ? null : DateTimeOffset.Parse((string)value!, System.Globalization.CultureInfo.InvariantCulture);

    private static JsonNode Authorize(string token, string hardwareId, string requestNonce)
    {
        var payload = Verify(token);
        if (!string.Equals((string?)payload["hardwareId"], hardwareId, StringComparison.Ordinal))
            throw new CoreException(Status.InvalidLicense, "This license is bound to a different device.");
        if (requestNonce.Length > 0 && !string.Equals((string?)payload["requestNonce"], requestNonce, StringComparison.Ordinal))
            throw new CoreException(Status.InvalidLicense, "License server response does not match the current request.");
        return payload;
    }

    private static JsonNode Verify(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 2)
            throw new CoreException(Status.InvalidLicense, "The license token is malformed.");

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            throw new CoreException(Status.InvalidLicense, "The license token is malformed.");
        }

        using var rsa = RSA.Create(new RSAParameters
        {
            Modulus = Convert.FromHexString(PublicKeyModulusHex),
            Exponent = [0x01, 0x00, 0x01],
        });
        if (!rsa.VerifyData(Core.Utf8(parts[0]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CoreException(Status.InvalidLicense, "The license token signature is not valid.");

        try
        {
            var payload = JsonNode.Parse(payloadBytes) as JsonObject
                          ?? throw new CoreException(Status.InvalidLicense, "The license token payload is not a JSON object.");
            _ = ReadTime(payload["issuedAt"]);
            _ = ReadTime(payload["expiresAt"]);
            return payload;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            throw new CoreException(Status.InvalidLicense, "The license token payload is malformed.");
        }
    }
}

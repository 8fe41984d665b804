/*
 * Declares the managed bindings to the native core for licensing: token verification,
 * authorization and cached-state checks; policy and server-error classification; response parsing;
 * building of activation and refresh request bodies and attestation proofs; and a workflow session
 * lifecycle. Native work happens behind these calls, and every result, verdict and error comes
 * back as a status plus UTF-8 text. The workflow entry points hold no state on the managed side.
 * They are linked only by a session handle string that OpenWorkflowSession returns and the other
 * three take back in.
 */
using System.Runtime.InteropServices;
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Licensing;

/// <summary>
/// P/Invoke declarations into the galnetro_core native library for licensing. Every entry point
/// uses the Cdecl convention and returns a NativeStatusCode; strings go in as UTF-8 through
/// LPUTF8Str, and results come back as raw pointers in out nint parameters that the caller must
/// read as UTF-8 and then release. How that memory is released is not declared here, so callers
/// must follow the convention of the native core.
/// </summary>
internal static class LicenseNativeMethods
{
    /// <summary>
    /// Takes only the token, with no hardware id or nonce, unlike AuthorizeTokenJson. The library
    /// name has no extension, so the runtime probes platform forms such as galnetro_core.dll or
    /// libgalnetro_core.so. The export is resolved on first call, so a missing symbol surfaces as
    /// EntryPointNotFoundException at that call, not when the class loads.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_verify_token_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode VerifyTokenJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        out nint payloadJsonUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Arguments reach the native function by position, not by name, so the order token, hardware
    /// id, nonce must match the native signature exactly. Swapping the two expectation strings
    /// would still compile and run, but each value would land in the other's slot.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_authorize_token_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode AuthorizeTokenJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedHardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedRequestNonce,
        out nint payloadJsonUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Produces no payload: the status code carries the result and errorUtf8 is the only output.
    /// Each LPUTF8Str argument, attestationSecret included, is copied into a temporary native UTF-8
    /// buffer that the marshaler frees when the call returns, so the native side must not keep
    /// those pointers.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_validate_server_state_bindings",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ValidateServerStateBindings(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        int refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        out nint errorUtf8
    );

    /// <summary>
    /// Judges a stored token against a hardware id without server-side inputs such as refresh
    /// session or counter. The verdict comes back as text in classificationUtf8, not as an enum
    /// value.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_cached_token_state",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyCachedTokenState(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedHardwareId,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Flags are int rather than bool, so they cross as plain 4-byte integers with no bool
    /// marshaling; which values count as true is the native side's convention. Times are 64-bit
    /// Unix seconds, so values past int.MaxValue (2,147,483,647) still fit without truncation.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_refresh_policy",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyRefreshPolicy(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string status,
        int hasAccessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string plan,
        long issuedAtUnixSeconds,
        long expiresAtUnixSeconds,
        long lastRefreshUnixSeconds,
        long lastForcedCheckUnixSeconds,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Unlike ClassifyRefreshPolicy, this takes no plan or timestamps. Its arguments are the status
    /// string and three int flags only.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_refresh_loop_policy",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyRefreshLoopPolicy(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string status,
        int hasAccessCode,
        int isArchiveOperationRunning,
        int isInitialSyncPending,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Combines a mode string with the status, access-code flag, plan and issue/expiry seconds that
    /// ClassifyRefreshPolicy also takes, plus the initial-sync flag. The last-refresh and
    /// last-forced-check times are not passed.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_ui_license_action_policy",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyUiLicenseActionPolicy(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string mode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string status,
        int hasAccessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string plan,
        long issuedAtUnixSeconds,
        long expiresAtUnixSeconds,
        int isInitialSyncPending,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Takes the raw response content, whereas NormalizeServerError and ClassifyServerError take a
    /// message string. All three share one shape: one string in, one result pointer and one error
    /// pointer out.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_parse_server_error",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ParseServerError(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string content,
        out nint parsedErrorUtf8,
        out nint errorUtf8
    );

    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_normalize_server_error",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode NormalizeServerError(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
        out nint normalizedErrorUtf8,
        out nint errorUtf8
    );

    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_server_error",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyServerError(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// The recoverable and terminal failure kinds are separate int flags, so a caller can pass both
    /// set or both clear. How such a combination is resolved is decided on the native side.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_classify_refresh_failure_handling",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ClassifyRefreshFailureHandling(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string phase,
        int hasAccessCode,
        int isRecoverableRefreshFailure,
        int isTerminalLicenseFailure,
        out nint classificationUtf8,
        out nint errorUtf8
    );

    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_parse_token_response_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ParseTokenResponseJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string content,
        out nint parsedResponseUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Only BuildRefreshRequestJson and PrepareRefreshRequestJson take challengeId and challenge as
    /// inputs. This parser is the entry point whose output the caller reads to obtain refresh
    /// challenge data.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_parse_refresh_challenge_response_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode ParseRefreshChallengeResponseJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string content,
        out nint parsedResponseUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Builds the activation body from the four client facts alone. Unlike every refresh request
    /// builder below, it takes no token, refresh session, counter or attestation secret.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_prepare_activation_request_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode PrepareActivationRequestJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string accessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        out nint preparedRequestUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Requires currentToken, refreshSession, refreshCounter and attestationSecret besides the
    /// client facts, so a caller needs an existing token and session state before it can prepare a
    /// challenge request.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_prepare_refresh_challenge_request_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode PrepareRefreshChallengeRequestJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string accessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        int refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        out nint preparedRequestUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Issues a grant straight from the token and hardware id in one call.
    /// IssueWorkflowOperationGrant takes the same operationId and targetBinding but reaches the
    /// token context through a session handle instead.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_issue_operation_grant",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode IssueOperationGrant(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedHardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string targetBinding,
        out nint operationGrantUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// refreshCounter is uint here and in BuildRefreshChallengeResponse but int in the request
    /// builders, so a counter held as int must be converted. An unchecked cast turns -1 into
    /// 4294967295, while a checked cast throws OverflowException.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_build_attestation_proof",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode BuildAttestationProof(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestNonce,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        uint refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        out nint proofUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Takes the inputs of PrepareRefreshChallengeRequestJson plus requestNonce, placed between
    /// appVersion and currentToken. The finished JSON comes back through requestJsonUtf8.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_build_refresh_challenge_request_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode BuildRefreshChallengeRequestJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string accessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestNonce,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        int refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        out nint requestJsonUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Takes the challenge first, then exactly the inputs of BuildAttestationProof in the same
    /// order, with the same unsigned counter.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_build_refresh_challenge_response",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode BuildRefreshChallengeResponse(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string challenge,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestNonce,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        uint refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        out nint responseUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// The widest signature here: the nine inputs of BuildRefreshChallengeRequestJson in the same
    /// order, then challengeId and challenge, for eleven inputs and two outputs.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_build_refresh_request_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode BuildRefreshRequestJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string accessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestNonce,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        int refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string challengeId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string challenge,
        out nint requestJsonUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Matches BuildRefreshRequestJson without requestNonce, the same relation that
    /// PrepareRefreshChallengeRequestJson has to BuildRefreshChallengeRequestJson.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_prepare_refresh_request_json",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode PrepareRefreshRequestJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string accessCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentToken,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshSession,
        int refreshCounter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attestationSecret,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string challengeId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string challenge,
        out nint preparedRequestUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// The only entry point with no inputs and no error pointer, so on failure the status code is
    /// the only detail available.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_get_version",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode GetVersion(
        out nint versionUtf8
    );

    /// <summary>
    /// Returns the session handle as UTF-8 text rather than as an integer handle. The three
    /// workflow calls below take it as a string, so it must first be read from sessionHandleUtf8
    /// into a managed string.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_open_workflow_session",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode OpenWorkflowSession(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedHardwareId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string workflowKind,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string workflowBinding,
        out nint sessionHandleUtf8,
        out nint errorUtf8
    );

    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_issue_workflow_operation_grant",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode IssueWorkflowOperationGrant(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string targetBinding,
        out nint operationGrantUtf8,
        out nint errorUtf8
    );

    /// <summary>
    /// Returns only status and errorUtf8. The handle is a plain string, so nothing on the managed
    /// side stops it from being passed again after close; whether that is rejected is up to the
    /// native core.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_close_workflow_session",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode CloseWorkflowSession(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionHandle,
        out nint errorUtf8
    );

    /// <summary>
    /// Takes the handle alone, with no secret, nonce or counter, unlike BuildAttestationProof. The
    /// attestation text comes back through attestationUtf8.
    /// </summary>
    [DllImport(
        "galnetro_core",
        EntryPoint = "galnetro_license_core_attest_workflow_session",
        CallingConvention = CallingConvention.Cdecl
    )]
    internal static extern NativeStatusCode AttestWorkflowSession(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionHandle,
        out nint attestationUtf8,
        out nint errorUtf8
    );
}

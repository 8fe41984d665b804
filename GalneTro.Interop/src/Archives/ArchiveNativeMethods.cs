/*
 * Declares the P/Invoke entry points of the galnetro_core native library, covering archive header
 * and envelope access, payload and box encryption and decryption, keyfile reading, zip packaging
 * and extraction, recovery hashes and TOTP checks. Every import uses the C calling convention and
 * marshals each string argument as a UTF-8 pointer. Text results and error messages come back as
 * out native pointers (nint), not managed strings, and FreeString is the entry point declared to
 * take such a pointer back. Apart from FreeString, each function reports its outcome as a
 * NativeStatusCode.
 */
using System.Runtime.InteropServices;
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Archives;

/// <summary>
/// Internal, so only wrappers inside this assembly can call the native library directly.
/// </summary>
internal static class ArchiveNativeMethods
{
    /// <summary>
    /// Every archive, crypto and zip call takes an operationGrant string, while the keyfile,
    /// version, recovery-hash and TOTP calls do not.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_read_header_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode ReadHeaderJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string archivePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint headerJsonUtf8,
        out nint errorUtf8);

    /// <summary>
    /// Same inputs as ReadHeaderJson, but the result pointer is for the whole envelope rather than
    /// the header alone.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_read_envelope_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode ReadEnvelopeJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string archivePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint envelopeJsonUtf8,
        out nint errorUtf8);

    /// <summary>
    /// Only an error pointer comes back, so success is known from the returned status alone.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_write_envelope_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode WriteEnvelopeJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string archivePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string headerJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string ciphertextBase64,
        out nint errorUtf8);

    /// <summary>
    /// Takes the same six string inputs as EncryptBoxJson. The two differ only in the name of the
    /// JSON result pointer.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_encrypt_payload_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode EncryptPayloadJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string plaintextBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string aadBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string purposeBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keyfileSecretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint resultJsonUtf8,
        out nint errorUtf8);

    [DllImport("galnetro_core", EntryPoint = "galnetro_core_encrypt_box_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode EncryptBoxJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string plaintextBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string aadBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string purposeBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keyfileSecretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint boxJsonUtf8,
        out nint errorUtf8);

    /// <summary>
    /// Unlike DecryptBoxJson, this takes both a payload string and a box JSON string. The plaintext
    /// comes back as a string pointer named for base64.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_decrypt_payload_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode DecryptPayloadJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string payloadBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string boxJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string aadBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string purposeBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keyfileSecretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint plaintextBase64Utf8,
        out nint errorUtf8);

    [DllImport("galnetro_core", EntryPoint = "galnetro_core_decrypt_box_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode DecryptBoxJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string boxJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string aadBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string purposeBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keyfileSecretBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint plaintextBase64Utf8,
        out nint errorUtf8);

    /// <summary>
    /// This is the only status-returning import without an error pointer, so a failure carries no
    /// message.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_get_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode GetVersion(out nint versionUtf8);

    /// <summary>
    /// This returns void and no status, so a failed release cannot be reported to the caller.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_free_string", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FreeString(nint value);

    [DllImport("galnetro_core", EntryPoint = "galnetro_core_read_keyfile_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode ReadKeyfileJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keyfilePath,
        out nint keyfileJsonUtf8,
        out nint errorUtf8);

    /// <summary>
    /// The input is a single JSON string of paths, and the packaged zip comes back as text through
    /// zipBase64Utf8. ExtractZipJson takes that form back in.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_package_paths_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode PackagePathsJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pathsJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint zipBase64Utf8,
        out nint errorUtf8);

    [DllImport("galnetro_core", EntryPoint = "galnetro_core_extract_zip_json", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode ExtractZipJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string zipBase64,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string destinationPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationGrant,
        out nint extractedJsonUtf8,
        out nint errorUtf8);

    [DllImport("galnetro_core", EntryPoint = "galnetro_core_build_recovery_hash", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode BuildRecoveryHash(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string code,
        out nint hashUtf8,
        out nint errorUtf8);

    /// <summary>
    /// The verdict comes back as an int rather than a string pointer. driftSteps is passed through
    /// unchanged, so any limit on it is applied natively.
    /// </summary>
    [DllImport("galnetro_core", EntryPoint = "galnetro_core_verify_totp_code", CallingConvention = CallingConvention.Cdecl)]
    internal static extern NativeStatusCode VerifyTotpCode(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secret,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string code,
        int driftSteps,
        out int isValid,
        out nint errorUtf8);
}

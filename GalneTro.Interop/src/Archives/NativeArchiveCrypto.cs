/*
 * Wraps the native archive core's calls. Each public method hands a delegate to NativeInvoker
 * under the "archive" tag. Byte arrays go in as Base64 strings, and results come back as Base64 or
 * JSON that is turned into records. JSON results go through NativeInvoker.TryCallJson and are
 * mapped from private document records to the public ones, while plain string results go through
 * TryCall. A method returns null, or false, when the invoker yields nothing, and no state is kept
 * between calls. Every call except the keyfile read passes its operation grant through unchanged.
 */
using System.Text.Json;
using GalneTro.Domain.Archives;
using GalneTro.Interop.Native;

namespace GalneTro.Interop.Archives;

/// <summary>
/// Managed front end for the archive file, encryption and keyfile entry points. Binary values cross
/// as Base64; a null result means the core could not be used, not that the input was rejected.
/// </summary>
public static class NativeArchiveCrypto
{
    /// <summary>
    /// Ciphertext arrives already decoded from Base64, while HeaderJson stays as the raw JSON text
    /// from the core.
    /// </summary>
    public sealed record Envelope(string HeaderJson, byte[] Ciphertext);

    /// <summary>
    /// BoxJson seals the payload's data key; both are needed to decrypt.
    /// </summary>
    public sealed record SealedPayload(byte[] Payload, string BoxJson, ArchiveKdfParameters KeyDerivation);

    /// <summary>
    /// Secret is the decoded keyfile secret that the encrypt and decrypt methods take as
    /// keyfileSecret.
    /// </summary>
    public sealed record Keyfile(byte[] Secret, KeyfileDescriptor Descriptor);

    /// <summary>
    /// Wire shape of the envelope, with the ciphertext still in Base64 until TryReadEnvelope
    /// decodes it.
    /// </summary>
    private sealed record EnvelopeDocument(string HeaderJson, string Ciphertext);

    /// <summary>
    /// Only Payload is Base64; Box stays JSON text and Kdf deserializes straight into
    /// ArchiveKdfParameters.
    /// </summary>
    private sealed record SealedPayloadDocument(string Payload, string Box, ArchiveKdfParameters Kdf);

    /// <summary>
    /// TryReadKeyfile moves these fields into KeyfileDescriptor in the order Extension,
    /// RandomByteLength, Fingerprint.
    /// </summary>
    private sealed record KeyfileDocument(string Secret, string Fingerprint, string Extension, int RandomByteLength);

    /// <summary>
    /// Returns the header JSON text as the core produces it, without parsing it.
    /// </summary>
    public static string? TryReadHeader(string archivePath, string operationGrant) =>
        TryCall((out nint r, out nint e) => ArchiveNativeMethods.ReadHeaderJson(archivePath, operationGrant, out r, out e));

    /// <summary>
    /// When TryCallJson yields null the result is null; otherwise the Base64 ciphertext is decoded
    /// into the Envelope.
    /// </summary>
    public static Envelope? TryReadEnvelope(string archivePath, string operationGrant) =>
        NativeInvoker.TryCallJson<EnvelopeDocument>(
                (out nint r, out nint e) => ArchiveNativeMethods.ReadEnvelopeJson(archivePath, operationGrant, out r, out e),
                "archive") is { } document
            ? new Envelope(document.HeaderJson, Convert.FromBase64String(document.Ciphertext))
            : null;

    /// <summary>
    /// True once written; false only when the core could not be used.
    /// </summary>
    public static bool TryWriteEnvelope(string archivePath, string operationGrant, string headerJson, byte[] ciphertext) =>
        TryCall((out nint r, out nint e) =>
        {
            // The write entry point has no result output, so r is zeroed to fill the delegate's
            // out parameter, and the outcome is read only from whether TryCall returns null.
            r = nint.Zero;
            // The ciphertext is Base64-encoded here; the header JSON is passed as given.
            return ArchiveNativeMethods.WriteEnvelopeJson(archivePath, operationGrant, headerJson, Convert.ToBase64String(ciphertext), out e);
        }) is not null;

    /// <summary>
    /// Every byte argument crosses as Base64, and a null keyfileSecret is sent the same way as an
    /// empty one.
    /// </summary>
    public static SealedPayload? TryEncryptPayload(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret, string operationGrant) =>
        NativeInvoker.TryCallJson<SealedPayloadDocument>(
                (out nint r, out nint e) => ArchiveNativeMethods.EncryptPayloadJson(
                    B64(plaintext), B64(secret), B64(aad), B64(purpose), B64(keyfileSecret), operationGrant, out r, out e),
                "archive") is { } document
            ? new SealedPayload(Convert.FromBase64String(document.Payload), document.Box, document.Kdf)
            : null;

    /// <summary>
    /// boxJson is passed verbatim, the same text as SealedPayload.BoxJson; a null result stays null
    /// instead of being decoded.
    /// </summary>
    public static byte[]? TryDecryptPayload(byte[] payload, byte[] secret, string boxJson, byte[] aad, byte[] purpose, byte[]? keyfileSecret, string operationGrant) =>
        FromB64(TryCall((out nint r, out nint e) => ArchiveNativeMethods.DecryptPayloadJson(
            B64(payload), B64(secret), boxJson, B64(aad), B64(purpose), B64(keyfileSecret), operationGrant, out r, out e)));

    /// <summary>
    /// Returns the sealed box as JSON text, the counterpart that TryDecryptBox takes as boxJson.
    /// </summary>
    public static string? TryEncryptBox(byte[] plaintext, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret, string operationGrant) =>
        TryCall((out nint r, out nint e) => ArchiveNativeMethods.EncryptBoxJson(
            B64(plaintext), B64(secret), B64(aad), B64(purpose), B64(keyfileSecret), operationGrant, out r, out e));

    /// <summary>
    /// Same argument encoding as TryEncryptBox; the Base64 result is decoded into plaintext bytes.
    /// </summary>
    public static byte[]? TryDecryptBox(string boxJson, byte[] secret, byte[] aad, byte[] purpose, byte[]? keyfileSecret, string operationGrant) =>
        FromB64(TryCall((out nint r, out nint e) => ArchiveNativeMethods.DecryptBoxJson(
            boxJson, B64(secret), B64(aad), B64(purpose), B64(keyfileSecret), operationGrant, out r, out e)));

    /// <summary>
    /// Takes no operation grant, unlike the other calls.
    /// </summary>
    public static Keyfile? TryReadKeyfile(string keyfilePath) =>
        NativeInvoker.TryCallJson<KeyfileDocument>(
                (out nint r, out nint e) => ArchiveNativeMethods.ReadKeyfileJson(keyfilePath, out r, out e),
                "archive") is { } document
            ? new Keyfile(
                Convert.FromBase64String(document.Secret),
                new KeyfileDescriptor(document.Extension, document.RandomByteLength, document.Fingerprint))
            : null;

    /// <summary>
    /// A null value maps to an empty array, so an optional keyfile secret still crosses as a
    /// string.
    /// </summary>
    private static string B64(byte[]? value) => Convert.ToBase64String(value ?? []);

    /// <summary>
    /// Null passes through, so a call that yielded nothing is not decoded.
    /// </summary>
    private static byte[]? FromB64(string? value) => value is null ? null : Convert.FromBase64String(value);

    /// <summary>
    /// Every plain string call uses the same "archive" tag as the JSON calls.
    /// </summary>
    private static string? TryCall(NativeCall call) => NativeInvoker.TryCall(call, "archive");
}

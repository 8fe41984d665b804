// Stand-in for the product's native core `galnetro_core` (not in the repository and not to be had).
// Written from the calls in GalneTro.Interop; compiled with NativeAOT into a shared library.
// Strings cross as UTF-8; every string handed out is allocated here and freed by
// galnetro_core_free_string. No exception leaves an export: each returns a NativeStatusCode value.
//
// Operation grants (the stand-in's own form): "galnetro-grant/v1:{operationId}:{targetBinding}".
// An export that takes a grant accepts it only when it names that export's operation kind and the
// binding computed (as CurrentLicenseOperationBindings does) from the export's own arguments.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GalneTroCore;

internal enum Status
{
    Ok = 0,
    InvalidArgument = 1,
    InvalidArchive = 2,
    InvalidLicense = 3,
    NotAvailable = 4,
    InternalError = 255
}

internal sealed class CoreException(Status status, string message) : Exception(message)
{
    public Status Status { get; } = status;
}

internal static unsafe class Core
{
    public const string Version = "1.0.0-standin";
    private const string GrantPrefix = "galnetro-grant/v1:";

    public static string Str(byte* value) =>
        value == null ? string.Empty : Marshal.PtrToStringUTF8((nint)value) ?? string.Empty;

    public static byte[] Base64(byte* value, string name)
    {
        try
        {
            return Convert.FromBase64String(Str(value));
        }
        catch (FormatException)
        {
            throw new CoreException(Status.InvalidArgument, $"{name} is not valid Base64.");
        }
    }

    public static nint Out(string? value)
    {
        if (value is null)
        {
            return 0;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        var memory = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(memory, bytes.Length));
        memory[bytes.Length] = 0;
        return (nint)memory;
    }

    /// <summary>
    /// Runs an export body: its result goes to result (when given), a failure to error.
    /// </summary>
    public static int Run(nint* result, nint* error, Func<string?> body)
    {
        if (result != null) *result = 0;
        if (error != null) *error = 0;
        try
        {
            var value = body();
            if (result != null) *result = Out(value);
            return (int)Status.Ok;
        }
        catch (CoreException exception)
        {
            if (error != null) *error = Out(exception.Message);
            return (int)exception.Status;
        }
        catch (Exception exception)
        {
            if (error != null) *error = Out($"Native core failure: {exception.Message}");
            return (int)Status.InternalError;
        }
    }

    public static string Grant(string operationId, string targetBinding) => GrantPrefix + operationId + ":" + targetBinding;

    public static void DemandGrant(string grant, string operationId, string targetBinding)
    {
        if (!string.Equals(grant, Grant(operationId, targetBinding), StringComparison.Ordinal))
        {
            throw new CoreException(Status.InvalidLicense, $"The operation grant does not authorize {operationId}.");
        }
    }

    /// <summary>
    /// The same length-prefixed SHA-256 as CurrentLicenseOperationBindings.Build.
    /// </summary>
    public static string Binding(params (string Name, byte[] Value)[] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[8];
        foreach (var (name, value) in parts)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            BinaryPrimitives.WriteUInt32BigEndian(length[..4], (uint)nameBytes.Length);
            hash.AppendData(length[..4]);
            hash.AppendData(nameBytes);
            BinaryPrimitives.WriteUInt64BigEndian(length, (ulong)value.Length);
            hash.AppendData(length);
            hash.AppendData(value);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    public static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value);

    public static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Utf8(value)));

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_free_string", CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    public static void FreeString(nint value)
    {
        if (value != 0)
        {
            NativeMemory.Free((void*)value);
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "galnetro_core_get_version", CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    public static int GetVersion(nint* version) => Run(version, null, () => Version);

    [UnmanagedCallersOnly(EntryPoint = "galnetro_license_core_get_version", CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    public static int GetLicenseVersion(nint* version) => Run(version, null, () => Version);
}

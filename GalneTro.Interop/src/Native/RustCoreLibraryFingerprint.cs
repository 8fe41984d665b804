/*
 * Holds a constant of 64 uppercase hex characters, the length of a SHA-256 digest.
 */
namespace GalneTro.Interop.Native;

internal static class RustCoreLibraryFingerprint
{
    internal const string ExpectedSha256 =
        "58A9DFF1858613B5BF97D8B191FA56D2E5EFBBD1F62F15AB5FABB8881B2DE343";
}

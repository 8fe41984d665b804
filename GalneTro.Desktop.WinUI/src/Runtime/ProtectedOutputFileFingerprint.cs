/*
 * Records a protected file's name, expected byte length and SHA-256 hex digest.
 */
namespace GalneTro.Desktop.WinUI.Runtime;

internal readonly record struct ProtectedOutputFileFingerprint(
    string Name,
    long Length,
    string Sha256);

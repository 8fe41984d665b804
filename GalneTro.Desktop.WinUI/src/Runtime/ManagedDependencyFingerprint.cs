/*
 * Pairs a dependency file name with its expected SHA-256 hex digest.
 */
namespace GalneTro.Desktop.WinUI.Runtime;

internal readonly record struct ManagedDependencyFingerprint(
    string FileName,
    string Sha256);

namespace GalneTro.Desktop.WinUI.Runtime;

/// <summary>
/// SHA-256 of each managed dependency that ManagedDependencyIntegrityGuard checks. The vendor's
/// table pinned its signed release binaries, which this build does not ship, so it lists none;
/// nothing in this build starts the guard.
/// </summary>
internal static class ManagedDependencyFingerprintManifest
{
    internal static readonly ManagedDependencyFingerprint[] Entries = [];
}

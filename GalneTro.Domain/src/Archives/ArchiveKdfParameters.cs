namespace GalneTro.Domain.Archives;

/// <summary>
/// Password-based key-derivation settings used by the archive format.
/// </summary>
public sealed record ArchiveKdfParameters(
    string Algorithm,
    int MemoryCostKiB,
    int Iterations,
    int Lanes,
    int Length);

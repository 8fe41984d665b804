namespace GalneTro.Domain.Archives;

/// <summary>
/// High-level metadata loaded from an encrypted archive before decryption.
/// </summary>
public sealed record ArchiveInspection(
    string ArchivePath,
    ArchiveHeader Header,
    IReadOnlyList<string> Entries);

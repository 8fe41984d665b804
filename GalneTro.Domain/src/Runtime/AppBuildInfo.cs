/*
 * Build-wide settings held in one immutable record and exposed through a single static instance.
 */
namespace GalneTro.Domain.Runtime;

public sealed record AppBuildInfo(
    string ProductName,
    string ProductVersion,
    string ArchiveExtension,
    string KeyfileExtension,
    int CurrentArchiveVersion,
    int MinimumPasswordLength)
{
    /// <summary>
    /// Initialized once and shared by every caller; both extension values include their leading
    /// dot.
    /// </summary>
    public static AppBuildInfo Current { get; } = new(
        ProductName: "GalneTro",
        ProductVersion: "1.3.0-next",
        ArchiveExtension: ".a2f",
        KeyfileExtension: ".a2k",
        CurrentArchiveVersion: 4,
        MinimumPasswordLength: 15);
}

/*
 * Immutable record bundling four strings for extraction, with value-based equality.
 */
namespace GalneTro.Desktop.WinUI.Dialogs;

public sealed record ExtractArchiveSelection(
    string Password,
    string FactorCode,
    string KeyfilePath,
    string OutputDirectory);

/*
 * Holds a create dialog's chosen password, keyfile and TOTP settings.
 */
namespace GalneTro.Desktop.WinUI.Dialogs;

public sealed record CreateProtectionSelection(
    string Password,
    bool UseKeyfile,
    bool UseTotp,
    string TotpSecret,
    string TotpLabel);

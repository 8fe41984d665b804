/*
 * Runs a dialog window that collects an archive password, an optional keyfile choice and an
 * optional TOTP setup, then hands the result back through a TaskCompletionSource. ShowAsync builds
 * and activates the window, disables the owner and awaits the completion task. The task resolves
 * to a CreateProtectionSelection on Continue, or to null on Cancel or close. Each input change
 * reruns TryValidate to enable or disable Continue. The TOTP secret lives in _totpSecret; it is
 * shown as text and as a QR code built from an otpauth URI, and is checked against the typed code.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using GalneTro.Application.Archives;
using GalneTro.Application.Localization;
using GalneTro.Desktop.WinUI.Dialogs.Internal;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using Windows.Storage.Streams;

namespace GalneTro.Desktop.WinUI.Dialogs;

public sealed partial class ProtectionWindow : Window
{
    private const string TotpIssuer = "GalneTro";
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting ShowAsync caller from resuming inline
    /// inside the click or Closed handler that sets the result. TrySetResult makes the second of
    /// Continue/Close or Cancel/Close a no-op.
    /// </summary>
    private readonly TaskCompletionSource<CreateProtectionSelection?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ShellTextBundle _strings;
    private readonly nint _ownerHwnd;
    private readonly string _suggestedLabel;
    /// <summary>
    /// GenerateNewSecretAsync assigns this before its first await, so it is already set when the
    /// constructor returns, even if the QR image is still loading.
    /// </summary>
    private string _totpSecret = string.Empty;

    private ProtectionWindow(ShellTextBundle strings, string suggestedLabel, nint ownerHwnd)
    {
        InitializeComponent();
        _strings = strings;
        _ownerHwnd = ownerHwnd;
        // A blank label falls back to "archive". The trimmed label becomes the account part of the
        // otpauth URI and is returned in the selection when TOTP is used.
        _suggestedLabel = string.IsNullOrWhiteSpace(suggestedLabel) ? "archive" : suggestedLabel.Trim();

        ApplyStrings();
        TotpCodeTextBox.PlaceholderText = _strings.ConfirmSetupCodePlaceholder;
        // The call is not awaited: the secret and its text are set at once, and the QR bitmap is
        // attached later, when encoding finishes.
        _ = GenerateNewSecretAsync();
        TotpCheckBox.Checked += OnTotpToggled;
        TotpCheckBox.Unchecked += OnTotpToggled;
        PasswordBox.PasswordChanged += OnValidationInputChanged;
        ConfirmPasswordBox.PasswordChanged += OnValidationInputChanged;
        TotpCodeTextBox.TextChanged += OnValidationInputChanged;
        // Closing by any means, including the title bar, resolves the task to null if no result
        // was set yet, and re-enables the owner.
        Closed += OnClosed;
        ConfigureWindowChrome();
        // Run once now so Continue starts disabled while the password fields are empty.
        UpdateContinueEnabledState();
    }

    public static async Task<CreateProtectionSelection?> ShowAsync(Window owner, ShellTextBundle strings, string suggestedLabel)
    {
        // A null owner yields a zero handle, which is passed unchanged to the chrome and owner
        // helpers.
        var ownerHwnd = owner is null ? nint.Zero : WinRT.Interop.WindowNative.GetWindowHandle(owner);
        var window = new ProtectionWindow(strings, suggestedLabel, ownerHwnd);
        window.Activate();
        // The owner is disabled after activation and re-enabled in OnClosed, so every path that
        // closes the window restores it.
        window.DisableOwner();
        return await window._completion.Task;
    }

    private void ApplyStrings()
    {
        Title = _strings.ProtectionDialogTitle;
        HeaderSection.Title = _strings.ProtectionDialogTitle;
        HeaderSection.Body = _strings.ProtectionDialogBody;
        PasswordTitleText.Text = _strings.ArchivePasswordTitle;
        PasswordBodyText.Text = _strings.ArchivePasswordBody;
        EnterPasswordLabelText.Text = _strings.EnterPasswordLabel;
        RepeatPasswordLabelText.Text = _strings.RepeatPasswordLabel;
        ProtectionSectionTitleText.Text = _strings.ProtectionSectionTitle;
        KeyfileCheckBox.Content = BuildCheckBoxContent(_strings.AddKeyfileOption);
        KeyfileBodyText.Text = _strings.AddKeyfileBody;
        TotpCheckBox.Content = BuildCheckBoxContent(_strings.EnableTotpOption);
        TotpBodyText.Text = _strings.EnableTotpBody;
        RecoveryHintText.Text = _strings.RecoveryCodesHint;
        TwoFactorTitleText.Text = _strings.ProtectionTwoFactor;
        TwoFactorBodyText.Text = _strings.EnableTotpBody;
        TotpSecretFieldText.Text = _strings.TotpSecretField;
        ConfirmCodeLabelText.Text = _strings.ConfirmSetupCodeLabel;
        GenerateSecretButton.Content = _strings.GenerateSecretButton;
        FooterHintText.Text = _strings.CreateSummaryBody;
        ContinueButton.Content = _strings.ProtectionDialogPrimary;
        CancelButton.Content = _strings.ProtectionDialogCancel;
    }

    private void ConfigureWindowChrome()
    {
        // Passes the owner handle and a 1180 by 740 size to the shared chrome helper.
        DialogWindowChrome.Configure(this, _ownerHwnd, 1180, 740);
    }

    private void DisableOwner()
    {
        DialogWindowChrome.DisableOwner(_ownerHwnd);
    }

    private void RestoreOwner()
    {
        DialogWindowChrome.RestoreOwner(_ownerHwnd);
    }

    private TextBlock BuildCheckBoxContent(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"],
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
    }

    private async Task GenerateNewSecretAsync()
    {
        _totpSecret = CurrentTotpService.GenerateSecret();
        TotpSecretText.Text = _totpSecret;
        TotpQrImage.Source = await CreateQrImageSourceAsync(BuildTotpProvisioningUri());
    }

    private void OnTotpToggled(object sender, RoutedEventArgs e)
    {
        // Toggling only changes visibility; the secret generated in the constructor stays the same
        // across toggles.
        TwoFactorPanel.Visibility = TotpCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ValidationText.Visibility = Visibility.Collapsed;
        UpdateContinueEnabledState();
    }

    private async void OnGenerateSecretClicked(object sender, RoutedEventArgs e)
    {
        // A new secret makes any code already typed stale, so the enabled state is rechecked
        // afterwards.
        await GenerateNewSecretAsync();
        UpdateContinueEnabledState();
    }

    private string BuildTotpProvisioningUri()
    {
        var label = Uri.EscapeDataString(_suggestedLabel);
        var issuer = Uri.EscapeDataString(TotpIssuer);
        var secret = Uri.EscapeDataString(_totpSecret);
        return $"otpauth://totp/{issuer}:{label}?secret={secret}&issuer={issuer}&algorithm=SHA1&digits=6&period=30";
    }

    private static async Task<BitmapImage> CreateQrImageSourceAsync(string content)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q, forceUtf8: false);
        // Renders 8 pixels per module with quiet zones, from data encoded at error correction
        // level Q.
        var png = new PngByteQRCode(qrCodeData).GetGraphic(8, drawQuietZones: true);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        // Rewind to the start so SetSourceAsync reads the PNG from its first byte.
        stream.Seek(0);

        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }

    private void OnContinueClicked(object sender, RoutedEventArgs e)
    {
        // Validation is rerun at click time to get both the message and the values placed in the
        // result.
        if (!TryValidate(out var password, out var useTotp, out var validationMessage))
        {
            ShowValidation(validationMessage);
            return;
        }

        ValidationText.Visibility = Visibility.Collapsed;
        // The TOTP secret and label are included only when TOTP is checked, otherwise both are
        // null. The keyfile flag is just the checkbox state.
        _completion.TrySetResult(new CreateProtectionSelection(
            password,
            KeyfileCheckBox.IsChecked == true,
            useTotp,
            useTotp ? _totpSecret : null,
            useTotp ? _suggestedLabel : null));
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // Null signals cancellation; the later TrySetResult in OnClosed then has no effect.
        _completion.TrySetResult(null);
        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Has no effect if Continue or Cancel already set the result.
        _completion.TrySetResult(null);
        RestoreOwner();
    }

    private void ShowValidation(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }

    private void OnValidationInputChanged(object sender, RoutedEventArgs e)
    {
        // Any edit hides a message left from an earlier Continue attempt.
        ValidationText.Visibility = Visibility.Collapsed;
        UpdateContinueEnabledState();
    }

    private void UpdateContinueEnabledState()
    {
        // Only the pass/fail result is used here; the password, flag and message are discarded.
        ContinueButton.IsEnabled = TryValidate(out _, out _, out _);
    }

    /// <summary>
    /// Checks run in this order: a non-blank password, the password policy, an exact match with the
    /// confirmation, then the typed code against the current secret, but only when TOTP is checked.
    /// The first failure sets the message and returns false. The password and useTotp outputs are
    /// set before any check.
    /// </summary>
    private bool TryValidate(out string password, out bool useTotp, out string validationMessage)
    {
        password = PasswordBox.Password;
        useTotp = TotpCheckBox.IsChecked == true;
        validationMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(password))
        {
            validationMessage = _strings.ProtectionDialogPasswordRequired;
            return false;
        }

        try
        {
            // A policy failure arrives as an InvalidOperationException, and its message is shown
            // as is. Other exception types propagate out of TryValidate.
            CurrentPasswordPolicy.Validate(password);
        }
        catch (InvalidOperationException ex)
        {
            validationMessage = ex.Message;
            return false;
        }

        // The comparison is ordinal, so case and every character must match exactly.
        if (!string.Equals(password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            validationMessage = _strings.ProtectionDialogPasswordsMismatch;
            return false;
        }

        // The typed code is trimmed first, so leading and trailing spaces do not cause a failure.
        if (useTotp && !CurrentTotpService.Verify(_totpSecret, TotpCodeTextBox.Text.Trim()))
        {
            validationMessage = _strings.ProtectionDialogInvalidTotp;
            return false;
        }

        return true;
    }
}

/*
 * Shows a modal extraction dialog and returns the user's password, second factor, keyfile path and
 * output folder, or null if the dialog is cancelled or closed. ShowAsync builds the window,
 * activates it, disables the owner, then awaits a completion source. The button handlers and the
 * Closed handler resolve that source. Which input sections appear depends on the protection
 * profile. TryValidate both enables the Extract button after every input change and blocks
 * submission when it fails.
 */
using System;
using System.Threading.Tasks;
using GalneTro.Application.Localization;
using GalneTro.Desktop.WinUI.Dialogs.Internal;
using GalneTro.Domain.Archives;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace GalneTro.Desktop.WinUI.Dialogs;

public sealed partial class ExtractWindow : Window
{
    /// <summary>
    /// The first TrySetResult wins and later calls are ignored, so Extract, Cancel and Closed can
    /// all try to set a result safely. RunContinuationsAsynchronously keeps the awaiting caller
    /// from resuming inside the click handler before Close runs.
    /// </summary>
    private readonly TaskCompletionSource<ExtractArchiveSelection?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ShellTextBundle _strings;
    private readonly ArchiveProtectionProfile _protection;
    private readonly IntPtr _ownerHwnd;
    /// <summary>
    /// Stays null until a keyfile is picked; cancelling the picker leaves the previous value.
    /// </summary>
    private string? _keyfilePath;

    private ExtractWindow(
        Window? owner,
        ShellTextBundle strings,
        string archivePath,
        string defaultOutputDirectory,
        ArchiveProtectionProfile protection)
    {
        InitializeComponent();

        _strings = strings;
        _protection = protection;
        // With no owner this is zero, and the chrome and owner-disable helpers receive that zero
        // handle.
        _ownerHwnd = owner == null ? IntPtr.Zero : WindowNative.GetWindowHandle(owner);

        ApplyStrings();

        ArchivePathText.Text = archivePath;
        OutputDirectoryTextBox.Text = defaultOutputDirectory;
        KeyfilePathText.Text = _strings.ExtractDialogNoKeyfile;

        PasswordBox.PasswordChanged += OnValidationInputChanged;
        FactorTextBox.TextChanged += OnValidationInputChanged;
        OutputDirectoryTextBox.TextChanged += OnValidationInputChanged;
        Closed += OnClosed;

        // Hidden sections are also skipped by TryValidate, because it checks the same profile
        // flags.
        PasswordSection.Visibility = protection.RequiresPassword ? Visibility.Visible : Visibility.Collapsed;
        KeyfileSection.Visibility = protection.RequiresKeyfile ? Visibility.Visible : Visibility.Collapsed;
        FactorSection.Visibility = protection.RequiresTwoFactor ? Visibility.Visible : Visibility.Collapsed;

        FooterHintText.Text = BuildFooterHint();
        ConfigureWindowChrome();
        // Sets the starting enabled state of Extract from the prefilled output folder and the
        // empty password, factor and keyfile.
        UpdateExtractEnabledState();
    }

    /// <summary>
    /// Resolves only when the window calls TrySetResult, so the returned task stays pending while
    /// the dialog is open.
    /// </summary>
    public static async Task<ExtractArchiveSelection?> ShowAsync(
        Window? owner,
        ShellTextBundle strings,
        string archivePath,
        string defaultOutputDirectory,
        ArchiveProtectionProfile protection)
    {
        var window = new ExtractWindow(owner, strings, archivePath, defaultOutputDirectory, protection);
        window.Activate();
        window.DisableOwner();
        return await window._completion.Task;
    }

    private void ApplyStrings()
    {
        Title = _strings.ExtractDialogTitle;
        HeaderSection.Title = _strings.ExtractDialogTitle;
        HeaderSection.Body = _strings.ExtractDialogBody;
        PasswordLabelText.Text = _strings.ExtractDialogPasswordLabel;
        FactorLabelText.Text = _strings.ExtractDialogFactorLabel;
        FactorTextBox.PlaceholderText = _strings.ExtractDialogFactorPlaceholder;
        KeyfileLabelText.Text = _strings.ExtractDialogKeyfileLabel;
        BrowseKeyfileButton.Content = _strings.ExtractDialogBrowseKeyfile;
        ArchivePathLabelText.Text = _strings.ArchivePathTitle;
        OutputLabelText.Text = _strings.ExtractDialogOutputLabel;
        BrowseOutputButton.Content = _strings.ExtractDialogBrowseOutput;
        ExtractButton.Content = _strings.ExtractDialogPrimary;
        CancelButton.Content = _strings.ExtractDialogCancel;
    }

    private void ConfigureWindowChrome()
    {
        DialogWindowChrome.Configure(this, _ownerHwnd, 1100, 640);
    }

    private void DisableOwner()
    {
        DialogWindowChrome.DisableOwner(_ownerHwnd);
    }

    private void RestoreOwner()
    {
        DialogWindowChrome.RestoreOwner(_ownerHwnd);
    }

    /// <summary>
    /// Priority is two-factor, then keyfile, then the default body. For example, a profile that
    /// needs both a keyfile and a second factor shows the factor placeholder.
    /// </summary>
    private string BuildFooterHint()
    {
        if (_protection.RequiresTwoFactor)
        {
            return _strings.ExtractDialogFactorPlaceholder;
        }

        if (_protection.RequiresKeyfile)
        {
            return _strings.ExtractDialogNoKeyfile;
        }

        return _strings.ExtractDialogBody;
    }

    private async void OnBrowseKeyfileClicked(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".a2k");
        picker.SuggestedStartLocation = PickerLocationId.Unspecified;
        // The picker must be associated with this window's handle before it is shown.
        InitializePicker(picker);

        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            return;
        }

        _keyfilePath = file.Path;
        KeyfilePathText.Text = file.Path;
        ValidationText.Visibility = Visibility.Collapsed;
        UpdateExtractEnabledState();
    }

    private async void OnBrowseOutputClicked(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        InitializePicker(picker);

        var folder = await picker.PickSingleFolderAsync();
        if (folder == null)
        {
            return;
        }

        OutputDirectoryTextBox.Text = folder.Path;
        ValidationText.Visibility = Visibility.Collapsed;
        UpdateExtractEnabledState();
    }

    /// <summary>
    /// Takes object because FileOpenPicker and FolderPicker share no common type here. It skips
    /// association when the window has no handle yet.
    /// </summary>
    private void InitializePicker(object picker)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        InitializeWithWindow.Initialize(picker, hwnd);
    }

    private void OnExtractClicked(object sender, RoutedEventArgs e)
    {
        if (!TryValidate(out var validationMessage))
        {
            ShowValidation(validationMessage);
            return;
        }

        // The password is passed as typed, with no trimming. The factor is trimmed, and a blank
        // factor becomes null. The output folder is trimmed.
        _completion.TrySetResult(new ExtractArchiveSelection(
            PasswordBox.Password,
            string.IsNullOrWhiteSpace(FactorTextBox.Text) ? null : FactorTextBox.Text.Trim(),
            _keyfilePath,
            OutputDirectoryTextBox.Text.Trim()));
        // Close raises Closed, whose TrySetResult(null) then has no effect. The owner is still
        // re-enabled there.
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        _completion.TrySetResult(null);
        Close();
    }

    /// <summary>
    /// Also handles closing from the title bar, which yields null. It is the only place the owner
    /// is re-enabled.
    /// </summary>
    private void OnClosed(object sender, WindowEventArgs args)
    {
        _completion.TrySetResult(null);
        RestoreOwner();
    }

    /// <summary>
    /// Hides any earlier validation message as soon as an input changes, then recomputes the button
    /// state.
    /// </summary>
    private void OnValidationInputChanged(object sender, RoutedEventArgs e)
    {
        ValidationText.Visibility = Visibility.Collapsed;
        UpdateExtractEnabledState();
    }

    private void UpdateExtractEnabledState()
    {
        ExtractButton.IsEnabled = TryValidate(out _);
    }

    /// <summary>
    /// Checks run in a fixed order and report only the first failure. For example, a required but
    /// blank password plus an empty output folder yields the password label message. The message is
    /// empty on success.
    /// </summary>
    private bool TryValidate(out string validationMessage)
    {
        validationMessage = string.Empty;

        if (_protection.RequiresPassword && string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            validationMessage = _strings.ExtractDialogPasswordLabel;
            return false;
        }

        if (_protection.RequiresKeyfile && string.IsNullOrWhiteSpace(_keyfilePath))
        {
            validationMessage = _strings.ExtractDialogNoKeyfile;
            return false;
        }

        if (_protection.RequiresTwoFactor && string.IsNullOrWhiteSpace(FactorTextBox.Text))
        {
            validationMessage = _strings.ExtractDialogFactorPlaceholder;
            return false;
        }

        if (string.IsNullOrWhiteSpace(OutputDirectoryTextBox.Text))
        {
            validationMessage = _strings.ExtractDialogOutputLabel;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stays visible until an input changes or a picker returns a selection.
    /// </summary>
    private void ShowValidation(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }
}

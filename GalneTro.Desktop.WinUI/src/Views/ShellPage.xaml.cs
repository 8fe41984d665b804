/*
 * Drives the main window's page: a license header and gate, plus two modes, one that builds an
 * archive from picked files and folders and one that inspects and then extracts an existing
 * archive. At construction the page loads the saved language and the stored license snapshot,
 * localizes every component and starts a repeating timer that refreshes the license in the
 * background. Archive actions other than clearing the list first pass
 * EnsureFreshLicenseForActionsAsync, which may force a server refresh. Their heavy work then runs
 * off the UI thread through RunArchiveOperationAsync. Three shared fields, _licenseSnapshot,
 * _isInitialLicenseSyncPending and _isArchiveOperationRunning, are what
 * RefreshArchiveActionAvailability turns into enabled or disabled buttons.
 */
using GalneTro.Application.Archives;
using GalneTro.Application.Licensing;
using GalneTro.Application.Localization;
using GalneTro.Desktop.WinUI.Dialogs;
using GalneTro.Desktop.WinUI.Helpers;
using GalneTro.Desktop.WinUI.Views.Shell.Components;
using GalneTro.Domain.Archives;
using GalneTro.Domain.Licensing;
using GalneTro.Domain.Localization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace GalneTro.Desktop.WinUI.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Fixed opaque colors built once and shared by every page instance; the foreground brushes
    /// tint the icon and text that BuildButtonContent puts on buttons.
    /// </summary>
    private static readonly SolidColorBrush AccentBrush = new(ColorHelper.FromArgb(255, 244, 180, 84));
    private static readonly SolidColorBrush AccentForegroundBrush = new(ColorHelper.FromArgb(255, 10, 17, 29));
    private static readonly SolidColorBrush QuietBrush = new(ColorHelper.FromArgb(255, 16, 29, 47));
    private static readonly SolidColorBrush QuietForegroundBrush = new(Colors.White);
    private static readonly SolidColorBrush MutedForegroundBrush = new(ColorHelper.FromArgb(255, 198, 213, 230));

    /// <summary>
    /// Both workflow services live as long as the page, and every archive and license call in this
    /// page goes through these two instances.
    /// </summary>
    private readonly CurrentArchiveWorkflowService _archiveWorkflow = new();
    private readonly CurrentLicenseWorkflowService _licenseWorkflow = new();
    private readonly StaticLanguageCatalog _languageCatalog = new();
    /// <summary>
    /// Paths queued for the next archive, in the order they were added. AddCreateItem keeps them
    /// unique while ignoring case, and the list is copied into the request when an archive is
    /// created.
    /// </summary>
    private readonly List<string> _createItems = [];
    /// <summary>
    /// Header of the archive last shown in open mode. It is null until an archive is opened or
    /// created, and extraction refuses to start without it.
    /// </summary>
    private ArchiveInspection? _currentInspection;
    /// <summary>
    /// Placeholder until LoadLicenseState in the constructor replaces it, so anything that reads
    /// the snapshot earlier sees an unlicensed state.
    /// </summary>
    private LicenseSnapshot _licenseSnapshot = new(
        LicenseStatus.Unlicensed,
        null,
        "Activation required",
        "No active license");
    private SupportedLanguage _currentLanguage;
    /// <summary>
    /// The constructor overwrites this once the saved language is known; the initializer only keeps
    /// the field non-null before then.
    /// </summary>
    private ShellTextBundle _strings = ShellTextCatalog.For(SupportedLanguage.Russian);
    /// <summary>
    /// Set once the startup license step has finished, so neither PrepareForFirstShowAsync nor
    /// OnPageLoaded repeats it.
    /// </summary>
    private bool _startupLicensePrepared;
    /// <summary>
    /// True while a stored license that has an access code awaits its first server check. During
    /// that time the gate is hidden but archive actions stay blocked, and any refresh outcome
    /// clears the flag.
    /// </summary>
    private bool _isInitialLicenseSyncPending;
    private bool _isArchiveOperationRunning;
    /// <summary>
    /// Time of the last successful forced refresh. MinValue means none has happened yet, and
    /// ShouldSkipForcedForegroundRefresh receives this value.
    /// </summary>
    private DateTimeOffset _lastForcedLicenseCheckUtc = DateTimeOffset.MinValue;
    private readonly DispatcherQueueTimer _licenseRefreshTimer;

    /// <summary>
    /// The order matters. Strings must exist before any localized text is set. The license state
    /// must be loaded before ApplyLanguage re-applies it and before the refresh loop reads it for
    /// its interval. ShowCreateMode runs last and writes the final footer text.
    /// </summary>
    public ShellPage()
    {
        InitializeComponent();

        // The timer comes from the UI thread's dispatcher queue, so its ticks run on the UI thread
        // and may touch controls directly.
        _licenseRefreshTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _currentLanguage = CurrentUiSettingsStore.LoadLanguage();
        _strings = ShellTextCatalog.For(_currentLanguage);
        LoadLicenseState();
        ApplyLanguage(false);
        InitializeLicenseRefreshLoop();
        InitializeCreateFlow();
        ShowCreateMode();
    }

    /// <summary>
    /// Handles the Loaded event; once PrepareForFirstShowAsync has finished, the flag makes this
    /// handler do nothing.
    /// </summary>
    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (_startupLicensePrepared)
        {
            return;
        }

        var startupSnapshot = _licenseWorkflow.Load();
        var startupPolicy = _licenseWorkflow.ClassifyStartupPolicy(startupSnapshot);

        // When the startup policy needs no refresh, only the flag is set and the snapshot loaded
        // in the constructor stays on screen.
        if (!startupPolicy.ShouldForceStartupRefresh)
        {
            _startupLicensePrepared = true;
            return;
        }

        // RefreshLicenseStateAsync clears the pending startup state whether or not the server
        // answers, and falls back to the stored snapshot on failure.
        await RefreshLicenseStateAsync(force: true);
    }

    private async void OnAboutClicked(object sender, RoutedEventArgs e)
    {
        await ShowAboutDialogAsync();
    }

    /// <summary>
    /// Desktop pickers must be tied to a window handle before they are shown. When there is no
    /// window or no handle, the picker is left untouched and the method returns quietly.
    /// </summary>
    private void InitializePicker(object picker)
    {
        var window = App.CurrentWindow;
        var handle = window is null ? nint.Zero : WindowNative.GetWindowHandle(window);
        if (handle == nint.Zero)
        {
            return;
        }

        InitializeWithWindow.Initialize(picker, handle);
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        // Single-button dialog whose body sits in a scroll viewer capped at 420 pixels, so long
        // texts such as recovery code lists scroll instead of stretching the dialog.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock
                {
                    Text = message,
                    Foreground = QuietForegroundBrush,
                    TextWrapping = TextWrapping.Wrap
                }
            },
            CloseButtonText = _strings.GenericOk,
            XamlRoot = XamlRoot
        };

        StyleDialog(dialog);
        await dialog.ShowAsync();
    }

    private async Task ShowAboutDialogAsync()
    {
        var dialog = new ContentDialog
        {
            Title = AboutDialogTitle(),
            Content = new ScrollViewer
            {
                Content = BuildAboutContent(),
                MaxHeight = 500,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            },
            CloseButtonText = _strings.GenericOk,
            XamlRoot = XamlRoot
        };
        // These keys override the ContentDialog template's width limits for this one dialog only,
        // so the two-column About card has room.
        dialog.Resources["ContentDialogMinWidth"] = 680.0;
        dialog.Resources["ContentDialogMaxWidth"] = 840.0;

        StyleDialog(dialog);
        await dialog.ShowAsync();
    }

    private UIElement BuildAboutContent()
    {
        // Theme brushes are taken from the application-wide dictionary, so the About cards match
        // the rest of the app.
        var resources = Microsoft.UI.Xaml.Application.Current.Resources;
        var panel = new StackPanel
        {
            Spacing = 10,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        panel.Children.Add(BuildAboutInfoCard(resources));
        panel.Children.Add(BuildDonationSection(resources));
        return panel;
    }

    /// <summary>
    /// Two equal star columns give the downloads block and the activation block half of the width
    /// each.
    /// </summary>
    private FrameworkElement BuildAboutInfoCard(ResourceDictionary resources)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var downloadsBlock = BuildAboutInfoBlock(
            resources,
            AboutDownloadsTitle(),
            AboutDownloadsBody(),
            ResourceBrush(resources, "AccentBrush"));
        var activationBlock = BuildAboutInfoBlock(
            resources,
            AboutActivationTitle(),
            AboutActivationBody(),
            ResourceBrush(resources, "TextPrimaryBrush"));

        Grid.SetColumn(downloadsBlock, 0);
        Grid.SetColumn(activationBlock, 1);
        grid.Children.Add(downloadsBlock);
        grid.Children.Add(activationBlock);

        return WrapAboutCard(resources, grid);
    }

    private FrameworkElement BuildAboutInfoBlock(
        ResourceDictionary resources,
        string title,
        string body,
        Brush bodyBrush)
    {
        var panel = new StackPanel
        {
            Spacing = 4
        };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResourceBrush(resources, "TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = bodyBrush,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    /// <summary>
    /// Title, body, then a grid of three equal star columns with one wallet card per network, all
    /// wrapped in the same card frame as the info section.
    /// </summary>
    private UIElement BuildDonationSection(ResourceDictionary resources)
    {
        var panel = new StackPanel
        {
            Spacing = 10
        };
        panel.Children.Add(new TextBlock
        {
            Text = AboutDonationTitle(),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResourceBrush(resources, "TextPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = AboutDonationBody(),
            Foreground = ResourceBrush(resources, "TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });

        var grid = new Grid
        {
            ColumnSpacing = 8
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var btc = BuildWalletCard(resources, "BTC", "bc1q7y7...2t5n8x");
        var eth = BuildWalletCard(resources, "ETH / USDT", "0x4A1E...A3B4C");
        var ton = BuildWalletCard(resources, "TON", "UQBV...FgHi");

        Grid.SetColumn(btc, 0);
        Grid.SetColumn(eth, 1);
        Grid.SetColumn(ton, 2);

        grid.Children.Add(btc);
        grid.Children.Add(eth);
        grid.Children.Add(ton);
        panel.Children.Add(grid);

        return WrapAboutCard(resources, panel);
    }

    /// <summary>
    /// Each card stacks the network name in the accent brush over a bordered box that shows the
    /// address in a monospaced, wrapping font.
    /// </summary>
    private FrameworkElement BuildWalletCard(
        ResourceDictionary resources,
        string network,
        string address)
    {
        var panel = new StackPanel
        {
            Spacing = 6
        };
        panel.Children.Add(new TextBlock
        {
            Text = network,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResourceBrush(resources, "AccentBrush")
        });

        var border = new Border
        {
            Background = ResourceBrush(resources, "SurfaceMutedBrush"),
            BorderBrush = ResourceBrush(resources, "OutlineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Child = new TextBlock
            {
                Text = address,
                FontFamily = new FontFamily("Cascadia Mono"),
                FontSize = 12,
                Foreground = ResourceBrush(resources, "TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap
            }
        };
        panel.Children.Add(border);

        return new Border
        {
            Background = ResourceBrush(resources, "SurfaceSoftBrush"),
            BorderBrush = ResourceBrush(resources, "OutlineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Child = panel
        };
    }

    /// <summary>
    /// Card frame used by both About sections. With useAccentBorder true it switches to the soft
    /// background and accent outline; the callers shown here take the default.
    /// </summary>
    private static FrameworkElement WrapAboutCard(
        ResourceDictionary resources,
        UIElement content,
        bool useAccentBorder = false)
    {
        return new Border
        {
            Background = ResourceBrush(resources, useAccentBorder ? "SurfaceSoftBrush" : "SurfaceBrush"),
            BorderBrush = ResourceBrush(resources, useAccentBorder ? "AccentBrush" : "OutlineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12),
            Child = content
        };
    }

    /// <summary>
    /// Looks the key up in the given dictionary and casts the result, so the key must name a Brush
    /// resource.
    /// </summary>
    private static Brush ResourceBrush(ResourceDictionary resources, string key)
    {
        return (Brush)resources[key];
    }

    /// <summary>
    /// Russian text is written inline in these About helpers. For other languages the title comes
    /// from the string bundle, while the other About texts are English literals.
    /// </summary>
    private string AboutDialogTitle()
    {
        return _currentLanguage == SupportedLanguage.Russian ? "О GalneTro" : _strings.AboutTitle;
    }

    private string AboutDownloadsTitle()
    {
        return _currentLanguage == SupportedLanguage.Russian ? "Где скачать" : "Where to download";
    }

    private string AboutDownloadsBody()
    {
        // Returns the same text in every language.
        return "WWW: archive-vault.example";
    }

    private string AboutActivationTitle()
    {
        return _currentLanguage == SupportedLanguage.Russian ? "Где активировать" : "Where to activate";
    }

    private string AboutActivationBody()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Нажмите «Активировать» в приложении и введите access code с сайта."
            : "Press Activate in the app and enter the access code from the website.";
    }

    private string AboutDonationTitle()
    {
        return _currentLanguage == SupportedLanguage.Russian ? "Поддержать проект" : "Support the project";
    }

    private string AboutDonationBody()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Донат помогает развивать клиент, защиту и сайт. Ниже — компактные примеры адресов."
            : "Support helps improve the client, protection, and website.";
    }

    /// <summary>
    /// Builds the icon-plus-label row used as content for most buttons. The glyph and the text
    /// share one foreground, so a selection change can recolor both at once.
    /// </summary>
    private static object BuildButtonContent(string glyph, string text, Brush foreground)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        panel.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 13,
            Foreground = foreground
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center
        });

        return panel;
    }

    /// <summary>
    /// Applies the dark theme, the app-wide brushes and the button styles. Every dialog this page
    /// shows goes through this method before ShowAsync.
    /// </summary>
    private static void StyleDialog(ContentDialog dialog)
    {
        dialog.RequestedTheme = ElementTheme.Dark;
        dialog.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBrush"];
        dialog.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"];
        dialog.BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["OutlineBrush"];
        dialog.BorderThickness = new Thickness(1);
        dialog.PrimaryButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryActionButtonStyle"];
        dialog.CloseButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SecondaryActionButtonStyle"];
    }

    private void OnCreateModeClicked(object sender, RoutedEventArgs e)
    {
        ShowCreateMode();
    }

    private void OnOpenModeClicked(object sender, RoutedEventArgs e)
    {
        ShowOpenMode();
    }

    /// <summary>
    /// Uses the plain availability check instead of EnsureFreshLicenseForActionsAsync, so clearing
    /// the list never triggers a server refresh.
    /// </summary>
    private void OnClearCreateItemsClicked(object sender, RoutedEventArgs e)
    {
        if (!EnsureArchiveActionsAvailable())
        {
            return;
        }

        _createItems.Clear();
        RefreshCreateItemsUi();
        StatusFooter.Text = _strings.SummaryEmpty;
    }

    /// <summary>
    /// The steps run in a fixed order: protection choice, archive path, then an optional keyfile
    /// path. Cancelling any of them restores the ready footer and creates nothing.
    /// </summary>
    private async void OnCreateArchiveClicked(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFreshLicenseForActionsAsync())
        {
            return;
        }

        try
        {
            // The throw is caught by this handler's own catch, so an empty list ends as an error
            // dialog that shows this message.
            if (_createItems.Count == 0)
            {
                throw new InvalidOperationException("Add files or folders before creating an archive.");
            }

            var protection = await ShowProtectionDialogAsync();
            if (protection is null)
            {
                StatusFooter.Text = ActiveModeReadyStatus();
                return;
            }

            var archiveFile = await PickArchiveSaveFileAsync();
            if (archiveFile is null)
            {
                StatusFooter.Text = ActiveModeReadyStatus();
                return;
            }

            // Returns null both when no keyfile is wanted and when the picker is cancelled, so the
            // check below needs UseKeyfile to tell the two cases apart.
            var keyfilePath = await PickKeyfileSavePathAsync(archiveFile.Name, protection.UseKeyfile);
            if (protection.UseKeyfile && keyfilePath is null)
            {
                StatusFooter.Text = ActiveModeReadyStatus();
                return;
            }

            // The item list is copied with ToArray, so later edits to _createItems do not reach
            // the running request.
            var createRequest = new CreateArchiveRequest(
                _createItems.ToArray(),
                archiveFile.Path,
                protection.Password,
                protection.UseTotp,
                protection.TotpSecret,
                protection.TotpLabel,
                keyfilePath,
                protection.UseKeyfile);

            // Task.Run moves the workflow off the UI thread. The progress sink and token handed to
            // the lambda come from the progress window, and the page's busy flag stays set until
            // the run ends.
            var createResult = await RunArchiveOperationAsync(
                ArchiveOperationKind.Create,
                archiveFile.Path,
                (progress, cancellationToken) => Task.Run(
                    () => _archiveWorkflow.CreateAsync(createRequest, progress, cancellationToken),
                    cancellationToken));

            await ShowCreateSuccessAsync(archiveFile.Path, createResult);
            // After a successful write the new archive is read back and shown in open mode. Any
            // exception up to this point, this inspection included, lands in the catch below.
            var inspection = await _archiveWorkflow.InspectAsync(new InspectArchiveRequest(archiveFile.Path));
            ShowOpenMode();
            RenderInspection(inspection.Inspection);
            StatusFooter.Text = string.Format(_strings.StatusArchiveCreatedFormat, archiveFile.Path);
        }
        catch (Exception exception)
        {
            StatusFooter.Text = string.Format(_strings.StatusCreateFailedFormat, exception.Message);
            await ShowMessageAsync(_strings.CreateFailedTitle, exception.Message);
        }
    }

    /// <summary>
    /// The suggested name comes from BuildArchiveName; a null result means the user backed out.
    /// </summary>
    private Task<CreateProtectionSelection?> ShowProtectionDialogAsync()
    {
        return ProtectionWindow.ShowAsync(
            App.CurrentWindow,
            _strings,
            BuildArchiveName());
    }

    private async void OnAddFilesClicked(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFreshLicenseForActionsAsync())
        {
            return;
        }

        // Any file type is accepted for archiving. The picker is tied to the window before it is
        // shown.
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        InitializePicker(picker);

        var files = await picker.PickMultipleFilesAsync();
        if (files is null || files.Count == 0)
        {
            StatusFooter.Text = _strings.StatusCreateReady;
            return;
        }

        // AddCreateItem skips duplicates, so the count shown afterwards can be lower than the
        // number of files picked.
        foreach (var file in files)
        {
            AddCreateItem(file.Path);
        }

        RefreshCreateItemsUi();
        StatusFooter.Text = string.Format(_strings.SummarySelectedFormat, _createItems.Count);
    }

    private async void OnAddFolderClicked(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFreshLicenseForActionsAsync())
        {
            return;
        }

        var picker = new FolderPicker();
        // FolderPicker needs at least one file type filter before it can be shown, and the
        // wildcard meets that need.
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        InitializePicker(picker);

        var folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            StatusFooter.Text = _strings.StatusCreateReady;
            return;
        }

        AddCreateItem(folder.Path);
        RefreshCreateItemsUi();
        StatusFooter.Text = string.Format(_strings.SummarySelectedFormat, _createItems.Count);
    }

    /// <summary>
    /// Suggests the name from BuildArchiveName with the .a2f extension. Returns null when the user
    /// cancels.
    /// </summary>
    private async Task<StorageFile?> PickArchiveSaveFileAsync()
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = BuildArchiveName(),
            DefaultFileExtension = ".a2f"
        };
        picker.FileTypeChoices.Add("GalneTro", [".a2f"]);
        InitializePicker(picker);
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// Suggests the archive's base name, so an archive saved as photos.a2f proposes photos with the
    /// .a2k extension. Returns null when no keyfile is wanted or the picker is cancelled.
    /// </summary>
    private async Task<string?> PickKeyfileSavePathAsync(string archiveFileName, bool useKeyfile)
    {
        if (!useKeyfile)
        {
            return null;
        }

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(archiveFileName),
            DefaultFileExtension = ".a2k"
        };
        picker.FileTypeChoices.Add("GalneTro Keyfile", [".a2k"]);
        InitializePicker(picker);

        var file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    /// <summary>
    /// Rebuilds the whole display list on each call. Directory.Exists is checked at this moment, so
    /// a path that is not a folder on disk now gets the file prefix. Button availability is
    /// re-evaluated too, because Clear and Create depend on the item count.
    /// </summary>
    private void RefreshCreateItemsUi()
    {
        var items = _createItems
            .Select(path => $"{(Directory.Exists(path) ? _strings.CreateItemFolderPrefix : _strings.CreateItemFilePrefix)} {path}")
            .ToArray();

        CreateContent.ItemsSource = items;
        CreateContent.IsEmptyStateVisible = items.Length == 0;
        CreateContent.SummaryText = items.Length == 0
            ? _strings.SummaryEmpty
            : string.Format(_strings.SummarySelectedFormat, items.Length);
        RefreshArchiveActionAvailability();
    }

    /// <summary>
    /// Sets fixed texts that do not depend on the queued items.
    /// </summary>
    private void RefreshProtectionSummary()
    {
        CreateContent.SummaryCardStatus = _strings.ProtectionPassword;
        CreateContent.SummaryCardBody = _strings.CreateSummaryBody;
    }

    /// <summary>
    /// The comparison ignores case, so C:\Docs\a.txt and c:\docs\A.TXT count as one entry and only
    /// the first one added is kept.
    /// </summary>
    private void AddCreateItem(string path)
    {
        if (_createItems.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _createItems.Add(path);
    }

    private void InitializeCreateFlow()
    {
        RefreshCreateItemsUi();
        RefreshProtectionSummary();
    }

    private void ShowCreateMode()
    {
        // Shows the create panels and hides the open ones. The footer from CurrentModeStatusText
        // still reports license state ahead of the mode.
        CreateSidebar.Visibility = Visibility.Visible;
        CreateContent.Visibility = Visibility.Visible;
        OpenSidebar.Visibility = Visibility.Collapsed;
        OpenContent.Visibility = Visibility.Collapsed;
        StatusFooter.Text = CurrentModeStatusText(isCreateMode: true);
        SetModeButtonStates(isCreateSelected: true);
    }

    private void ShowOpenMode()
    {
        CreateSidebar.Visibility = Visibility.Collapsed;
        CreateContent.Visibility = Visibility.Collapsed;
        OpenSidebar.Visibility = Visibility.Visible;
        OpenContent.Visibility = Visibility.Visible;
        StatusFooter.Text = CurrentModeStatusText(isCreateMode: false);
        SetModeButtonStates(isCreateSelected: false);
    }

    /// <summary>
    /// The selected mode's button gets the accent foreground and the other one the quiet
    /// foreground. Both contents are rebuilt, so the labels follow the current language.
    /// </summary>
    private void SetModeButtonStates(bool isCreateSelected)
    {
        ModeSwitcher.IsCreateSelected = isCreateSelected;

        ModeSwitcher.CreateContent = BuildButtonContent(
            "\uE7C3",
            _strings.CreateModeButton,
            isCreateSelected ? AccentForegroundBrush : QuietForegroundBrush);

        ModeSwitcher.OpenContent = BuildButtonContent(
            "\uE8B7",
            _strings.OpenModeButton,
            isCreateSelected ? QuietForegroundBrush : AccentForegroundBrush);
    }

    private string ActiveModeReadyStatus()
    {
        // The active mode is read back from CreateSidebar's visibility instead of being stored in
        // a field.
        return CreateSidebar.Visibility == Visibility.Visible
            ? _strings.StatusCreateReady
            : _strings.StatusOpenReady;
    }

    /// <summary>
    /// Priority order: a pending first sync wins, then any status other than Active, and only then
    /// the ready text for the mode.
    /// </summary>
    private string CurrentModeStatusText(bool isCreateMode)
    {
        if (_isInitialLicenseSyncPending)
        {
            return StartupSyncFooterText();
        }

        if (_licenseSnapshot.Status != LicenseStatus.Active)
        {
            return _strings.StatusActivationRequired;
        }

        return isCreateMode
            ? _strings.StatusCreateReady
            : _strings.StatusOpenReady;
    }

    /// <summary>
    /// A single entry gives its own name: C:\Data\Photos\ is trimmed to C:\Data\Photos and yields
    /// Photos, and report.txt yields report. Zero entries or several give archive. The trailing
    /// separators must go first, or GetFileNameWithoutExtension would return an empty string for a
    /// folder path.
    /// </summary>
    private string BuildArchiveName()
    {
        return _createItems.Count == 1
            ? Path.GetFileNameWithoutExtension(_createItems[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : "archive";
    }

    /// <summary>
    /// Appends the recovery codes one per line and the keyfile path when there is one, so the user
    /// sees everything in a single scrollable message.
    /// </summary>
    private async Task ShowCreateSuccessAsync(string archivePath, CreateArchiveResult result)
    {
        var message = string.Format(_strings.ArchiveCreatedFormat, archivePath);
        if (result.RecoveryCodes.Count > 0)
        {
            message += "\n\n" + _strings.RecoveryCodesLabel + ":\n" + string.Join(Environment.NewLine, result.RecoveryCodes);
        }

        if (!string.IsNullOrWhiteSpace(result.GeneratedKeyfilePath))
        {
            message += "\n\n" + _strings.KeyfileLabel + ":\n" + result.GeneratedKeyfilePath;
        }

        await ShowMessageAsync(_strings.ArchiveCreatedTitle, message);
    }

    /// <summary>
    /// Runs from the constructor before any license refresh.
    /// </summary>
    private void LoadLicenseState()
    {
        var snapshot = _licenseWorkflow.Load();
        var startupPolicy = _licenseWorkflow.ClassifyStartupPolicy(snapshot);

        // A stored license whose startup policy asks for a sync, and which has an access code, is
        // shown as a checking placeholder. Any other stored snapshot is applied as it is.
        if (startupPolicy.ShouldUseStartupSyncSnapshot
            && !string.IsNullOrWhiteSpace(snapshot.AccessCode))
        {
            // The flag must be set before ApplyLicenseSnapshot, so the header picks the
            // startup-sync texts and the gate stays hidden.
            _isInitialLicenseSyncPending = true;
            ApplyLicenseSnapshot(CreateStartupSyncSnapshot(snapshot.AccessCode!));
            StatusFooter.Text = StartupSyncFooterText();
            return;
        }

        _isInitialLicenseSyncPending = false;
        _licenseSnapshot = snapshot;
        ApplyLicenseSnapshot(_licenseSnapshot);
    }

    private async void OnLicenseActionClicked(object sender, RoutedEventArgs e)
    {
        // The workflow decides from the snapshot and the pending flag whether the click is
        // ignored, forces a refresh or opens activation.
        var actionDecision = _licenseWorkflow.ClassifyLicenseActionClickPolicy(
            _licenseSnapshot,
            _isInitialLicenseSyncPending);

        if (actionDecision.ShouldIgnore)
        {
            return;
        }

        if (actionDecision.ShouldForceRefresh)
        {
            await RefreshLicenseStateAsync(force: true);
            return;
        }

        if (actionDecision.ShouldShowActivation)
        {
            await ShowActivationDialogAsync();
        }
    }

    private async Task ShowActivationDialogAsync()
    {
        var accessCodeBox = new TextBox
        {
            PlaceholderText = _strings.ActivationAccessCodePlaceholder,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["FieldTextBoxStyle"]
        };
        // The box is prefilled only for an Active license that has a stored code.
        if (_licenseSnapshot.Status == LicenseStatus.Active && !string.IsNullOrWhiteSpace(_licenseSnapshot.AccessCode))
        {
            accessCodeBox.Text = _licenseSnapshot.AccessCode!;
        }

        var panel = new StackPanel
        {
            Spacing = 12,
            Width = 460
        };
        panel.Children.Add(new TextBlock
        {
            Text = _strings.ActivationDialogBody,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = _strings.ActivationAccessCodeLabel,
            Foreground = QuietForegroundBrush
        });
        panel.Children.Add(accessCodeBox);

        var dialog = new ContentDialog
        {
            Title = _strings.ActivationDialogTitle,
            Content = panel,
            PrimaryButtonText = _strings.ActivationPrimary,
            CloseButtonText = _strings.ActivationCancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        StyleDialog(dialog);

        var result = await dialog.ShowAsync();
        // Anything but the primary button leaves the license untouched and contacts no server.
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // The entered code is trimmed before it is sent. On failure the footer shows the raw
            // exception message, while the dialog shows the workflow's normalised text.
            var activation = await _licenseWorkflow.ActivateAsync(new ActivateLicenseRequest(accessCodeBox.Text.Trim()));
            ApplyLicenseSnapshot(activation.Snapshot);
            StatusFooter.Text = _strings.StatusLicenseActivated;
            await ShowMessageAsync(
                _strings.ActivationSuccessTitle,
                _strings.ActivationSuccessBody);
        }
        catch (Exception exception)
        {
            StatusFooter.Text = string.Format(_strings.StatusActivationFailedFormat, exception.Message);
            await ShowMessageAsync(
                _strings.ActivationFailedTitle,
                _licenseWorkflow.NormalizeServerError(exception));
        }
    }

    private void ApplyLicenseSnapshot(LicenseSnapshot snapshot)
    {
        // The snapshot is stored first, because the header texts and the availability refresh
        // below read the field.
        _licenseSnapshot = snapshot;
        HeaderBar.StatusTitle = LocalizeLicenseStatusTitle(snapshot);
        HeaderBar.StatusBody = LocalizeLicenseValidityText(snapshot);
        // While the first sync is pending, the gate and the activate button stay hidden even
        // though the status is not Active. Archive actions are still blocked, because
        // RefreshArchiveActionAvailability checks the pending flag separately.
        var isUnlicensed = snapshot.Status != LicenseStatus.Active && !_isInitialLicenseSyncPending;
        // Button contents are rebuilt on every call, so their labels follow a language change.
        HeaderBar.LicenseActionContent = BuildButtonContent("\uE72E", _strings.LicenseActivateButton, MutedForegroundBrush);
        HeaderBar.LicenseActionVisibility = isUnlicensed ? Visibility.Visible : Visibility.Collapsed;
        ModeSwitcher.IsEnabled = !isUnlicensed;
        ModeSwitcher.Opacity = isUnlicensed ? 0.42 : 1;
        LicenseGate.ActivateContent = BuildButtonContent("\uE72E", _strings.GateActivateButton, AccentForegroundBrush);
        LicenseGate.ActivateEnabled = isUnlicensed;
        LicenseGate.Visibility = isUnlicensed ? Visibility.Visible : Visibility.Collapsed;

        // Runs after the snapshot is stored, so the archive buttons reflect the new status.
        RefreshArchiveActionAvailability();

        LicenseGate.Title = LocalizeLicenseStatusTitle(snapshot);
        // Switch arms are tried in order, so the refresh-required Invalid arm must stay above the
        // plain Invalid arm.
        LicenseGate.Body = snapshot.Status switch
        {
            LicenseStatus.Expired => _strings.GateBodyExpired,
            LicenseStatus.DeviceMismatch => _strings.GateBodyDeviceMismatch,
            LicenseStatus.Invalid when IsRefreshRequiredSnapshot(snapshot) => RefreshRequiredBodyText(),
            LicenseStatus.Invalid => _strings.GateBodyInvalid,
            _ => _strings.GateBodyUnlicensed
        };
    }

    /// <summary>
    /// Returns true only when the policy allows the action. The policy is asked first, but a
    /// pending first sync overrides it. A forced refresh or the activation dialog is started
    /// without being awaited and the current action is dropped, so the user has to repeat it
    /// afterwards.
    /// </summary>
    private bool EnsureLicensedForActions()
    {
        var actionDecision = _licenseWorkflow.ClassifyArchiveActionPolicy(_licenseSnapshot, _isInitialLicenseSyncPending);

        if (_isInitialLicenseSyncPending)
        {
            StatusFooter.Text = StartupSyncFooterText();
            return false;
        }

        if (actionDecision.ShouldAllow)
        {
            return true;
        }

        if (actionDecision.ShouldForceRefresh)
        {
            StatusFooter.Text = RefreshRequiredFooterText();
            _ = RefreshLicenseStateAsync(force: true);
            return false;
        }

        if (actionDecision.ShouldShowActivation)
        {
            StatusFooter.Text = _strings.StatusActivationRequired;
            _ = ShowActivationDialogAsync();
        }

        return false;
    }

    private async Task RefreshLicenseStateAsync(bool force)
    {
        try
        {
            // Both the success path and the failure path clear the pending startup flag, so the
            // header leaves the checking state either way.
            var refreshed = await _licenseWorkflow.RefreshAsync(force);
            _isInitialLicenseSyncPending = false;
            ApplyLicenseSnapshot(refreshed);
            // Only successful forced refreshes update this time; a failure leaves the old value in
            // place for the next foreground check.
            if (force)
            {
                _lastForcedLicenseCheckUtc = DateTimeOffset.UtcNow;
            }
            StatusFooter.Text = _licenseSnapshot.Status == LicenseStatus.Active
                ? ActiveModeReadyStatus()
                : _strings.StatusActivationRequired;
        }
        catch (Exception exception)
        {
            _isInitialLicenseSyncPending = false;
            // If the refresh fails, fall back to the locally stored snapshot, not to the startup
            // placeholder. The error text shown to the user goes through the workflow's
            // normaliser. Only one ContentDialog may be open at a time, so while another is still
            // open (an earlier tick's error, for one) the footer alone reports the failure.
            ApplyLicenseSnapshot(_licenseWorkflow.Load());
            StatusFooter.Text = string.Format(_strings.StatusLicenseRefreshFailedFormat, exception.Message);
            if (VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Any(popup => popup.Child is ContentDialog))
            {
                return;
            }

            await ShowMessageAsync(
                _strings.LicenseRefreshFailedTitle,
                _licenseWorkflow.NormalizeServerError(exception));
        }
    }

    /// <summary>
    /// Public entry point for the startup license step. Every path ends with
    /// _startupLicensePrepared set, so a later OnPageLoaded does nothing. Unlike
    /// RefreshLicenseStateAsync, a failure here shows no dialog and quietly falls back to the
    /// stored snapshot.
    /// </summary>
    public async Task PrepareForFirstShowAsync()
    {
        if (_startupLicensePrepared)
        {
            return;
        }

        var startupSnapshot = _licenseWorkflow.Load();
        var startupPolicy = _licenseWorkflow.ClassifyStartupPolicy(startupSnapshot);
        // No refresh needed: the stored snapshot replaces any checking placeholder that
        // LoadLicenseState may have applied.
        if (!startupPolicy.ShouldForceStartupRefresh)
        {
            _isInitialLicenseSyncPending = false;
            ApplyLicenseSnapshot(startupSnapshot);
            StatusFooter.Text = _licenseSnapshot.Status == LicenseStatus.Active
                ? ActiveModeReadyStatus()
                : _strings.StatusActivationRequired;
            _startupLicensePrepared = true;
            return;
        }

        try
        {
            var refreshed = await _licenseWorkflow.RefreshAsync(force: true);
            _isInitialLicenseSyncPending = false;
            ApplyLicenseSnapshot(refreshed);
            _lastForcedLicenseCheckUtc = DateTimeOffset.UtcNow;
            StatusFooter.Text = _licenseSnapshot.Status == LicenseStatus.Active
                ? ActiveModeReadyStatus()
                : _strings.StatusActivationRequired;
        }
        catch
        {
            _isInitialLicenseSyncPending = false;
            ApplyLicenseSnapshot(_licenseWorkflow.Load());
            StatusFooter.Text = _licenseSnapshot.Status == LicenseStatus.Active
                ? ActiveModeReadyStatus()
                : _strings.StatusActivationRequired;
        }
        finally
        {
            _startupLicensePrepared = true;
        }
    }

    /// <summary>
    /// The status is Unlicensed so that actions stay blocked, but the access code travels along so
    /// the localizers recognise the snapshot as the startup-sync placeholder.
    /// </summary>
    private LicenseSnapshot CreateStartupSyncSnapshot(string accessCode)
    {
        return new LicenseSnapshot(
            LicenseStatus.Unlicensed,
            null,
            StartupSyncStatusTitle(),
            StartupSyncStatusBody(),
            accessCode);
    }

    private string StartupSyncStatusTitle()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Проверка лицензии"
            : "Checking license";
    }

    private string StartupSyncStatusBody()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Ждём ответ сервера лицензий"
            : "Waiting for license server";
    }

    private string StartupSyncFooterText()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Проверяем лицензию..."
            : "Checking license...";
    }

    /// <summary>
    /// The pending flag together with an access code selects the checking title. The placeholder
    /// built by CreateStartupSyncSnapshot is only created with a non-blank code.
    /// </summary>
    private string LocalizeLicenseStatusTitle(LicenseSnapshot snapshot)
    {
        if (_isInitialLicenseSyncPending && !string.IsNullOrWhiteSpace(snapshot.AccessCode))
        {
            return StartupSyncStatusTitle();
        }

        if (_currentLanguage == SupportedLanguage.Russian)
        {
            return snapshot.Status switch
            {
                LicenseStatus.Active => "Лицензия активна",
                LicenseStatus.Expired => "Лицензия истекла",
                LicenseStatus.DeviceMismatch => "Лицензия для другого устройства",
                LicenseStatus.Invalid when IsRefreshRequiredSnapshot(snapshot) => "Требуется проверка лицензии",
                LicenseStatus.Invalid => "Лицензия недействительна",
                _ => "Требуется активация"
            };
        }

        return snapshot.Status switch
        {
            LicenseStatus.Active => "License active",
            LicenseStatus.Expired => "License expired",
            LicenseStatus.DeviceMismatch => "Wrong device license",
            LicenseStatus.Invalid when IsRefreshRequiredSnapshot(snapshot) => "License refresh required",
            LicenseStatus.Invalid => "License invalid",
            _ => "Activation required"
        };
    }

    private string LocalizeLicenseValidityText(LicenseSnapshot snapshot)
    {
        if (_isInitialLicenseSyncPending && !string.IsNullOrWhiteSpace(snapshot.AccessCode))
        {
            return StartupSyncStatusBody();
        }

        // The cases below are checked in order: unlicensed, refresh required, expired with a date,
        // no expiry, and finally the days left.
        var expiresAtUtc = snapshot.Payload?.ExpiresAtUtc;
        if (snapshot.Status == LicenseStatus.Unlicensed)
        {
            return _currentLanguage == SupportedLanguage.Russian
                ? "Нет активной лицензии"
                : "No active license";
        }

        if (snapshot.Status == LicenseStatus.Invalid && IsRefreshRequiredSnapshot(snapshot))
        {
            // For a refresh-required snapshot the issue time is shown as the last verification.
            // Without a payload the user is asked to reconnect instead.
            var verifiedAtUtc = snapshot.Payload?.IssuedAtUtc;
            return _currentLanguage == SupportedLanguage.Russian
                ? verifiedAtUtc is null
                    ? "Нужна связь с сервером лицензий"
                    : $"Последняя проверка {verifiedAtUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}"
                : verifiedAtUtc is null
                    ? "Reconnect to the license server"
                    : $"Last verified on {verifiedAtUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
        }

        if (snapshot.Status == LicenseStatus.Expired && expiresAtUtc is not null)
        {
            return _currentLanguage == SupportedLanguage.Russian
                ? $"Истекла {expiresAtUtc.Value.ToLocalTime():dd.MM.yyyy}"
                : $"Expired on {expiresAtUtc.Value.ToLocalTime():dd.MM.yyyy}";
        }

        if (expiresAtUtc is null)
        {
            return _currentLanguage == SupportedLanguage.Russian
                ? "Без срока действия"
                : "Valid without expiry";
        }

        // Counts whole local days between today and the expiry date, ignoring the time of day. An
        // expiry three days ahead gives 3 and the text 3 days left; an expiry already past gives a
        // negative number that is clamped to 0.
        var today = DateTimeOffset.Now.Date;
        var expires = expiresAtUtc.Value.ToLocalTime().Date;
        var days = Math.Max(0, (expires - today).Days);
        return _currentLanguage == SupportedLanguage.Russian
            ? days == 1 ? "Остался 1 день" : $"Осталось {days} дней"
            : days == 1 ? "1 day left" : $"{days} days left";
    }

    /// <summary>
    /// Delegates to the workflow, so the Invalid-versus-refresh-required split is decided there.
    /// </summary>
    private bool IsRefreshRequiredSnapshot(LicenseSnapshot snapshot)
    {
        return _licenseWorkflow.RequiresRefresh(snapshot);
    }

    private string RefreshRequiredBodyText()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Для продолжения нужна новая проверка с сервером."
            : "A fresh license check with the server is required before you can continue.";
    }

    private string RefreshRequiredFooterText()
    {
        return _currentLanguage == SupportedLanguage.Russian
            ? "Обновляем лицензию..."
            : "Refreshing license...";
    }

    /// <summary>
    /// The interval is read from the snapshot once, when this runs from the constructor. Removing
    /// the handler before adding it keeps a repeated call from subscribing twice.
    /// </summary>
    private void InitializeLicenseRefreshLoop()
    {
        _licenseRefreshTimer.Interval = TimeSpan.FromSeconds(_licenseWorkflow.GetBackgroundRefreshIntervalSeconds(_licenseSnapshot));
        _licenseRefreshTimer.IsRepeating = true;
        _licenseRefreshTimer.Tick -= OnLicenseRefreshTimerTick;
        _licenseRefreshTimer.Tick += OnLicenseRefreshTimerTick;
        _licenseRefreshTimer.Start();
    }

    /// <summary>
    /// The workflow decides whether a refresh is due from the snapshot, whether an archive
    /// operation is running and whether the first sync is still pending.
    /// </summary>
    private async void OnLicenseRefreshTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (!_licenseWorkflow.ShouldRunBackgroundRefreshNow(_licenseSnapshot, _isArchiveOperationRunning, _isInitialLicenseSyncPending))
        {
            return;
        }

        await RefreshLicenseStateAsync(force: true);
    }

    /// <summary>
    /// Returns true when the action may go ahead. It checks availability first, then asks the
    /// workflow whether a recent forced check makes a new one unnecessary. Otherwise it refreshes
    /// and checks again, so a license that has turned inactive on the server blocks the action.
    /// </summary>
    private async Task<bool> EnsureFreshLicenseForActionsAsync()
    {
        if (!EnsureArchiveActionsAvailable())
        {
            return false;
        }

        // Without an Active status or an access code there is nothing to refresh against.
        // Availability was already confirmed just above, so the action goes ahead.
        if (_licenseSnapshot.Status != LicenseStatus.Active || string.IsNullOrWhiteSpace(_licenseSnapshot.AccessCode))
        {
            return true;
        }

        if (_licenseWorkflow.ShouldSkipForcedForegroundRefresh(_licenseSnapshot, _lastForcedLicenseCheckUtc))
        {
            return true;
        }

        await RefreshLicenseStateAsync(force: true);
        return EnsureArchiveActionsAvailable();
    }

    /// <summary>
    /// _strings must be replaced first, because every line below and the helpers it calls read from
    /// it.
    /// </summary>
    private void ApplyLanguage(bool announceChange)
    {
        _strings = ShellTextCatalog.For(_currentLanguage);
        var currentLanguageOption = StaticLanguageCatalog.GetByLanguage(_currentLanguage);
        HeaderBar.LanguagesContent = BuildButtonContent(
            "\uE909",
            currentLanguageOption.FlagGlyph + "  " + currentLanguageOption.NativeName,
            MutedForegroundBrush);
        HeaderBar.AboutContent = BuildButtonContent("\uE946", _strings.AboutButton, MutedForegroundBrush);
        CreateSidebar.Title = _strings.CreateSidebarTitle;
        CreateSidebar.Body = _strings.CreateSidebarBody;
        CreateSidebar.AddFilesContent = BuildButtonContent("\uE8E5", _strings.AddFilesButton, QuietForegroundBrush);
        CreateSidebar.AddFolderContent = BuildButtonContent("\uE8B7", _strings.AddFolderButton, QuietForegroundBrush);
        CreateSidebar.ClearListContent = BuildButtonContent("\uE74D", _strings.ClearListButton, AccentBrush);
        CreateSidebar.CreateArchiveContent = BuildButtonContent("\uE7C3", _strings.CreateArchiveButton, AccentForegroundBrush);
        CreateContent.PanelTitle = _strings.CreatePanelTitle;
        CreateContent.EmptyStateTitle = _strings.CreateEmptyTitle;
        CreateContent.EmptyStateBody = _strings.CreateEmptyBody;
        CreateContent.SummaryCardTitle = _strings.CreateSummaryTitle;
        CreateContent.NotesTitle = _strings.NotesTitle;
        CreateContent.NotesBody = _strings.NotesBody;
        OpenSidebar.Title = _strings.OpenSidebarTitle;
        OpenSidebar.Body = _strings.OpenSidebarBody;
        OpenSidebar.OpenArchiveContent = BuildButtonContent("\uE8E5", _strings.ChooseArchiveButton, QuietForegroundBrush);
        OpenSidebar.ExtractArchiveContent = BuildButtonContent("\uE896", _strings.ExtractArchiveButton, AccentForegroundBrush);
        OpenContent.EmptyStateTitle = _strings.OpenEmptyTitle;
        OpenContent.EmptyStateBody = _strings.OpenEmptyBody;
        OpenContent.SummaryTitle = _strings.OpenSummaryTitle;
        // Keeps the current subtitle while an archive is shown; RenderInspection further down
        // rewrites it in the new language anyway.
        OpenContent.Subtitle = _currentInspection is null ? _strings.NoArchiveSelected : OpenContent.Subtitle;
        OpenContent.SummaryCardTitle = _strings.OpenSummaryTitle;
        OpenContent.SummaryCardStatus = _strings.ArchivePathTitle;
        OpenContent.SummaryCardBody = _currentInspection?.ArchivePath ?? _strings.NoArchiveSelected;
        OpenContent.ArchivePathTitle = _strings.ArchivePathTitle;
        OpenContent.CreatedAtTitle = _strings.CreatedTitle;
        OpenContent.ProtectionTitle = _strings.ProtectionTitle;
        OpenContent.KeyfileTitle = _strings.KeyfileFingerprintTitle;
        OpenContent.ArchiveFormatTitle = _strings.ArchiveFormatTitle;
        OpenContent.TotpLabelTitle = _strings.TotpLabelTitle;
        OpenContent.MigrationNoteTitle = _strings.MigrationNoteTitle;
        OpenContent.MigrationNoteBody = _strings.InspectionMigrationNote;

        if (_currentInspection is null)
        {
            OpenSidebar.SelectedPath = _strings.NoArchiveSelected;
        }
        else
        {
            RenderInspection(_currentInspection);
        }

        // Re-runs the area refreshers so list prefixes, header license texts and mode buttons pick
        // up the new strings. SetModeButtonStates reads the visible mode, so the current selection
        // is kept.
        RefreshCreateItemsUi();
        RefreshProtectionSummary();
        ApplyLicenseSnapshot(_licenseSnapshot);
        SetModeButtonStates(CreateSidebar.Visibility == Visibility.Visible);

        // False at construction, so the startup footer is not replaced.
        if (announceChange)
        {
            StatusFooter.Text = _strings.StatusLanguageChanged;
        }
    }

    private void OnLanguagesClicked(object sender, RoutedEventArgs e)
    {
        // The flyout is rebuilt on every click, and each item carries its language value in Tag
        // for the click handler.
        var flyout = new MenuFlyout();
        foreach (var language in _languageCatalog.GetSupportedLanguages())
        {
            var item = new MenuFlyoutItem
            {
                Text = language.FlagGlyph + "  " + language.NativeName,
                Tag = language.Language
            };
            item.Click += OnLanguageOptionClicked;
            flyout.Items.Add(item);
        }

        HeaderBar.ShowAtLanguagesButton(flyout);
    }

    private void OnLanguageOptionClicked(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not language items and ignores the language already in use.
        if (sender is not MenuFlyoutItem item
            || item.Tag is not SupportedLanguage language
            || language == _currentLanguage)
        {
            return;
        }

        _currentLanguage = language;
        // The choice is saved before the UI is relocalised.
        CurrentUiSettingsStore.SaveLanguage(language);
        ApplyLanguage(announceChange: true);
    }

    /// <summary>
    /// Only .a2f files are offered. Unlike create and extract, a failure here puts the bare
    /// exception message in the footer.
    /// </summary>
    private async void OnOpenArchiveClicked(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFreshLicenseForActionsAsync())
        {
            return;
        }

        try
        {
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".a2f");
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            InitializePicker(picker);

            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                StatusFooter.Text = ActiveModeReadyStatus();
                return;
            }

            // A successful inspection replaces _currentInspection through RenderInspection, which
            // also enables Extract.
            var inspection = await _archiveWorkflow.InspectAsync(new InspectArchiveRequest(file.Path));
            RenderInspection(inspection.Inspection);
            StatusFooter.Text = string.Format(_strings.StatusArchiveLoadedFormat, file.Path);
        }
        catch (Exception exception)
        {
            StatusFooter.Text = exception.Message;
            await ShowMessageAsync(_strings.OpenFailedTitle, exception.Message);
        }
    }

    private async void OnExtractArchiveClicked(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFreshLicenseForActionsAsync())
        {
            return;
        }

        // This check runs after the license step, so a missing archive is reported only once the
        // license check has passed.
        if (_currentInspection is null)
        {
            await ShowMessageAsync(_strings.ExtractMissingArchiveTitle, _strings.ExtractMissingArchiveBody);
            return;
        }

        // The extract window is given the archive path, a default output folder next to the
        // archive and the header's protection profile. A null result means the user cancelled.
        var selection = await ExtractWindow.ShowAsync(
            App.CurrentWindow,
            _strings,
            _currentInspection.ArchivePath,
            BuildDefaultOutputDirectory(_currentInspection.ArchivePath),
            _currentInspection.Header.Protection);

        if (selection is null)
        {
            return;
        }

        try
        {
            var unlockRequest = new UnlockArchiveRequest(
                _currentInspection.ArchivePath,
                selection.OutputDirectory,
                selection.Password,
                selection.FactorCode,
                selection.FactorCode,
                selection.KeyfilePath);

            // The output directory is passed as the subject path shown by the progress window.
            var unlockResult = await RunArchiveOperationAsync(
                ArchiveOperationKind.Extract,
                selection.OutputDirectory,
                (progress, cancellationToken) => Task.Run(
                    () => _archiveWorkflow.UnlockAsync(unlockRequest, progress, cancellationToken),
                    cancellationToken));

            StatusFooter.Text = string.Format(_strings.StatusArchiveExtractedFormat, unlockResult.OutputDirectory);
            var extractedMessage = string.Format(_strings.ArchiveExtractedFormat, unlockResult.OutputDirectory);
            // When extraction used a recovery code, the message adds a note that the code has been
            // consumed.
            if (unlockResult.UsedRecoveryCode)
            {
                extractedMessage += "\n\n" + _strings.RecoveryConsumedNote;
            }

            await ShowMessageAsync(_strings.ArchiveExtractedTitle, extractedMessage);
        }
        catch (Exception exception)
        {
            StatusFooter.Text = string.Format(_strings.StatusExtractFailedFormat, exception.Message);
            await ShowMessageAsync(_strings.ExtractDialogTitle, exception.Message);
        }
    }

    private void RenderInspection(ArchiveInspection inspection)
    {
        // The inspection is stored first, so RefreshArchiveActionAvailability at the end enables
        // extraction.
        _currentInspection = inspection;
        OpenSidebar.SelectedPath = inspection.ArchivePath;
        OpenContent.ArchivePathValue = inspection.ArchivePath;
        // A creation time of MinValue is shown as unknown instead of as a date.
        OpenContent.CreatedAtValue = inspection.Header.CreatedAtUtc == DateTimeOffset.MinValue
            ? _strings.InspectionUnknown
            : inspection.Header.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        OpenContent.ProtectionValue = BuildProtectionSummary(inspection.Header.Protection);
        OpenContent.KeyfileValue = inspection.Header.Keyfile?.Fingerprint ?? _strings.InspectionNoKeyfile;
        // The version is cast to its number, so a version value of 2 is shown as v2 after the
        // format name.
        OpenContent.ArchiveFormatValue = $"{inspection.Header.Format} v{(int)inspection.Header.Version}";
        OpenContent.TotpLabelValue = string.IsNullOrWhiteSpace(inspection.Header.TotpLabel) ? _strings.InspectionNotSet : inspection.Header.TotpLabel;
        OpenContent.Subtitle = string.Format(_strings.InspectionHeaderReadFormat, Path.GetFileName(inspection.ArchivePath));
        OpenContent.SummaryCardStatus = _strings.ArchivePathTitle;
        OpenContent.SummaryCardBody = inspection.ArchivePath;
        OpenContent.MigrationNoteBody = _strings.InspectionMigrationNote;
        OpenContent.IsInspectionVisible = true;
        RefreshArchiveActionAvailability();
    }

    /// <summary>
    /// Example: D:\Backups\photos.a2f gives D:\Backups\photos. When GetDirectoryName returns null,
    /// as it does for a root path, the Documents folder is used instead.
    /// </summary>
    private string BuildDefaultOutputDirectory(string archivePath)
    {
        var archiveDirectory = Path.GetDirectoryName(archivePath)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var baseName = Path.GetFileNameWithoutExtension(archivePath);
        return Path.Combine(archiveDirectory, baseName);
    }

    /// <summary>
    /// Lists the required factors in a fixed order, password then keyfile then two-factor, joined
    /// by the bundle's separator. With no factor required it returns ProtectionNone.
    /// </summary>
    private string BuildProtectionSummary(ArchiveProtectionProfile protection)
    {
        var parts = new List<string>();

        if (protection.RequiresPassword)
        {
            parts.Add(_strings.ProtectionPassword);
        }

        if (protection.RequiresKeyfile)
        {
            parts.Add(_strings.ProtectionKeyfile);
        }

        if (protection.RequiresTwoFactor)
        {
            parts.Add(_strings.ProtectionTwoFactor);
        }

        return parts.Count == 0
            ? _strings.ProtectionNone
            : string.Join(_strings.ProtectionSummarySeparator, parts);
    }

    /// <summary>
    /// The license check runs first, so the footer gives the license reason ahead of the busy
    /// message.
    /// </summary>
    private bool EnsureArchiveActionsAvailable()
    {
        if (!EnsureLicensedForActions())
        {
            return false;
        }

        if (_isArchiveOperationRunning)
        {
            StatusFooter.Text = _strings.StatusOperationInProgress;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the busy flag and disables the buttons before the progress window runs, and the finally
    /// block clears the flag even when the operation throws or is cancelled. CancellationToken.None
    /// is passed as the outer token, so nothing in this page can cancel the run.
    /// </summary>
    private async Task<T> RunArchiveOperationAsync<T>(
        ArchiveOperationKind operationKind,
        string subjectPath,
        Func<IProgress<ArchiveOperationProgress>, CancellationToken, Task<T>> operation)
    {
        _isArchiveOperationRunning = true;
        RefreshArchiveActionAvailability();
        StatusFooter.Text = operationKind == ArchiveOperationKind.Create
            ? _strings.ProgressCreateTitle
            : _strings.ProgressExtractTitle;

        try
        {
            return await ArchiveProgressWindow.RunAsync(
                App.CurrentWindow,
                _strings,
                operationKind,
                subjectPath,
                operation,
                CancellationToken.None);
        }
        finally
        {
            _isArchiveOperationRunning = false;
            RefreshArchiveActionAvailability();
        }
    }

    private void RefreshArchiveActionAvailability()
    {
        // Archive actions need all three: an Active licence, no running operation, and a finished
        // first sync.
        var canUseArchive = _licenseSnapshot.Status == LicenseStatus.Active && !_isArchiveOperationRunning && !_isInitialLicenseSyncPending;
        CreateSidebar.AddFilesEnabled = canUseArchive;
        CreateSidebar.AddFolderEnabled = canUseArchive;
        // Clear and Create also need at least one queued item, and Extract needs an inspected
        // archive.
        CreateSidebar.ClearListEnabled = canUseArchive && _createItems.Count > 0;
        CreateSidebar.CreateArchiveEnabled = canUseArchive && _createItems.Count > 0;
        OpenSidebar.OpenArchiveEnabled = canUseArchive;
        OpenSidebar.ExtractArchiveEnabled = canUseArchive && _currentInspection is not null;
    }
}

// Compiled only where the WinUI XAML compiler cannot run (off Windows): the members it would
// generate from the XAML files (x:Name fields, InitializeComponent with the XAML's event
// hook-ups, and Main), so the desktop shell's C# is type-checked. On Windows the XAML compiler
// generates them.
#pragma warning disable CS0414 // Fields the XAML compiler would also assign and leave unread.
using GalneTro.Desktop.WinUI.Dialogs.Components;
using GalneTro.Desktop.WinUI.Views.Shell.Components;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI
{
    /// <summary>
    /// Process entry point: sets up COM interop, then starts the XAML application.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// XAML and its COM objects need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Registers the CsWinRT COM wrappers, which must happen before Application.Start or
            // any WinRT object is created.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            // Start does not return until the app exits, and the callback runs once the XAML
            // framework is ready on this thread.
            Microsoft.UI.Xaml.Application.Start(p =>
            {
                // Installed before App exists, so awaits in App.OnLaunched, such as the one before
                // Activate, resume on the UI thread.
                var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                // The instance is discarded because constructing it makes it the current
                // Application, and the framework then raises OnLaunched.
                _ = new App();
            });
        }
    }

    public partial class App
    {
        /// <summary>
        /// Empty, so App's constructor call loads and hooks nothing.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}

namespace GalneTro.Desktop.WinUI.Views
{
    public sealed partial class ShellPage
    {
        /// <summary>
        /// Named children of ShellPage; null! keeps nullable analysis quiet, as nothing here
        /// assigns them.
        /// </summary>
        private ShellHeaderBar HeaderBar = null!;
        private ShellModeSwitcher ModeSwitcher = null!;
        private ShellStatusFooter StatusFooter = null!;
        private ShellCreateSidebar CreateSidebar = null!;
        private ShellOpenSidebar OpenSidebar = null!;
        private ShellCreateContent CreateContent = null!;
        private ShellOpenContent OpenContent = null!;
        private ShellLicenseGate LicenseGate = null!;

        /// <summary>
        /// Connects the page's Loaded event and the relayed events of its child controls to
        /// ShellPage handlers. The header's licence button and the licence gate's Activate share
        /// OnLicenseActionClicked, so both start the same action.
        /// </summary>
        private void InitializeComponent()
        {
            Loaded += OnPageLoaded;
            HeaderBar.LicenseActionClicked += OnLicenseActionClicked;
            HeaderBar.LanguagesClicked += OnLanguagesClicked;
            HeaderBar.AboutClicked += OnAboutClicked;
            ModeSwitcher.CreateModeClicked += OnCreateModeClicked;
            ModeSwitcher.OpenModeClicked += OnOpenModeClicked;
            CreateSidebar.AddFilesClicked += OnAddFilesClicked;
            CreateSidebar.AddFolderClicked += OnAddFolderClicked;
            CreateSidebar.ClearListClicked += OnClearCreateItemsClicked;
            CreateSidebar.CreateArchiveClicked += OnCreateArchiveClicked;
            OpenSidebar.OpenArchiveClicked += OnOpenArchiveClicked;
            OpenSidebar.ExtractArchiveClicked += OnExtractArchiveClicked;
            LicenseGate.ActivateClicked += OnLicenseActionClicked;
        }
    }
}

namespace GalneTro.Desktop.WinUI.Views.Shell.Components
{
    public sealed partial class ShellBrandMark
    {
        /// <summary>
        /// No named elements or event hook-ups to declare.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellCreateContent
    {
        /// <summary>
        /// Named elements of ShellCreateContent, with the same null! convention as ShellPage.
        /// </summary>
        private ShellSummaryCard SummaryCard = null!;
        private ShellNoticeCard NotesCard = null!;
        private ListView ItemsListView = null!;
        private ShellEmptyState EmptyStatePanel = null!;
        private TextBlock PanelTitleTextBlock = null!;
        private TextBlock SummaryTextBlock = null!;

        /// <summary>
        /// Empty, so no events are hooked for this control.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellCreateSidebar
    {
        /// <summary>
        /// Root is the x:Name on the control's own root element, hence its own type.
        /// </summary>
        private ShellCreateSidebar Root = null!;

        /// <summary>
        /// These handlers have no named element to attach to here. Each is wrapped in a discarded
        /// delegate only so the compiler checks its RoutedEventHandler signature and sees it used.
        /// </summary>
        private void InitializeComponent()
        {
            _ = new RoutedEventHandler(OnCreateArchiveClicked);
            _ = new RoutedEventHandler(OnAddFilesClicked);
            _ = new RoutedEventHandler(OnAddFolderClicked);
            _ = new RoutedEventHandler(OnClearListClicked);
        }
    }

    public sealed partial class ShellHeaderBar
    {
        /// <summary>
        /// Root names the control's own root element.
        /// </summary>
        private ShellHeaderBar Root = null!;
        private Button LicenseActionButton = null!;
        private Button LanguagesButton = null!;

        /// <summary>
        /// The two named buttons are wired directly; the About handler has no named button, so it
        /// is only checked through a discarded delegate.
        /// </summary>
        private void InitializeComponent()
        {
            LicenseActionButton.Click += OnLicenseActionButtonClicked;
            LanguagesButton.Click += OnLanguagesButtonClicked;
            _ = new RoutedEventHandler(OnAboutButtonClicked);
        }
    }

    public sealed partial class ShellModeSwitcher
    {
        /// <summary>
        /// Root names the control's own root element.
        /// </summary>
        private ShellModeSwitcher Root = null!;
        private Button CreateModeButton = null!;
        private Button OpenModeButton = null!;

        /// <summary>
        /// Each mode button's Click goes to the control's own handler.
        /// </summary>
        private void InitializeComponent()
        {
            CreateModeButton.Click += OnCreateModeButtonClicked;
            OpenModeButton.Click += OnOpenModeButtonClicked;
        }
    }

    public sealed partial class ShellOpenContent
    {
        /// <summary>
        /// Named elements of ShellOpenContent, including six ShellInfoCard fields.
        /// </summary>
        private ShellSummaryCard SummaryCard = null!;
        private ShellNoticeCard MigrationNoteCard = null!;
        private ShellEmptyState EmptyStatePanel = null!;
        private ScrollViewer DetailsPanel = null!;
        private TextBlock SummaryTitleTextBlock = null!;
        private TextBlock SubtitleTextBlock = null!;
        private ShellInfoCard ArchiveFormatCard = null!;
        private ShellInfoCard TotpLabelCard = null!;
        private ShellInfoCard ProtectionCard = null!;
        private ShellInfoCard KeyfileCard = null!;
        private ShellInfoCard ArchivePathCard = null!;
        private ShellInfoCard CreatedAtCard = null!;

        /// <summary>
        /// Empty, so no events are hooked for this control.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellOpenSidebar
    {
        /// <summary>
        /// Named elements behind ShellOpenSidebar's pass-through properties.
        /// </summary>
        private TextBlock TitleTextBlock = null!;
        private TextBlock BodyTextBlock = null!;
        private Button OpenArchiveButton = null!;
        private Button ExtractArchiveButton = null!;
        private TextBlock SelectedPathTextBlock = null!;

        /// <summary>
        /// Clicks go to private relays that re-raise OpenArchiveClicked and ExtractArchiveClicked
        /// with the inner button as sender, and ShellPage subscribes to those in its own
        /// InitializeComponent.
        /// </summary>
        private void InitializeComponent()
        {
            OpenArchiveButton.Click += OnOpenArchiveClicked;
            ExtractArchiveButton.Click += OnExtractArchiveClicked;
        }
    }

    public sealed partial class ShellStatusFooter
    {
        /// <summary>
        /// Backs ShellStatusFooter.Text.
        /// </summary>
        private TextBlock StatusTextBlock = null!;

        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellSummaryCard
    {
        /// <summary>
        /// Back the card's Title, Status and Body properties.
        /// </summary>
        private TextBlock TitleTextBlock = null!;
        private TextBlock StatusTextBlock = null!;
        private TextBlock BodyTextBlock = null!;

        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellNoticeCard
    {
        /// <summary>
        /// Back the card's Title and Body properties.
        /// </summary>
        private TextBlock TitleTextBlock = null!;
        private TextBlock BodyTextBlock = null!;

        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellEmptyState
    {
        /// <summary>
        /// Back the panel's Title and Body properties.
        /// </summary>
        private TextBlock TitleTextBlock = null!;
        private TextBlock BodyTextBlock = null!;

        private void InitializeComponent()
        {
        }
    }

    public sealed partial class ShellInfoCard
    {
        /// <summary>
        /// Back the card's Title and Value properties.
        /// </summary>
        private TextBlock TitleTextBlock = null!;
        private TextBlock ValueTextBlock = null!;

        private void InitializeComponent()
        {
        }
    }
}

namespace GalneTro.Desktop.WinUI.Dialogs.Components
{
    public sealed partial class DialogHeader
    {
        /// <summary>
        /// Root names the control's own root element.
        /// </summary>
        private DialogHeader Root = null!;

        private void InitializeComponent()
        {
        }
    }
}

namespace GalneTro.Desktop.WinUI.Dialogs
{
    public sealed partial class ExtractWindow
    {
        /// <summary>
        /// Named elements of the extract dialog, including its password, factor and keyfile
        /// sections.
        /// </summary>
        private Grid RootGrid = null!;
        private DialogHeader HeaderSection = null!;
        private TextBlock FooterHintText = null!;
        private Button ExtractButton = null!;
        private Button CancelButton = null!;
        private TextBlock ValidationText = null!;
        private TextBlock ArchivePathLabelText = null!;
        private TextBlock OutputLabelText = null!;
        private TextBox OutputDirectoryTextBox = null!;
        private Button BrowseOutputButton = null!;
        private TextBlock ArchivePathText = null!;
        private StackPanel PasswordSection = null!;
        private TextBlock PasswordLabelText = null!;
        private PasswordBox PasswordBox = null!;
        private StackPanel FactorSection = null!;
        private TextBlock FactorLabelText = null!;
        private TextBox FactorTextBox = null!;
        private StackPanel KeyfileSection = null!;
        private TextBlock KeyfileLabelText = null!;
        private Button BrowseKeyfileButton = null!;
        private TextBlock KeyfilePathText = null!;

        /// <summary>
        /// Wires the dialog's four buttons to its handlers.
        /// </summary>
        private void InitializeComponent()
        {
            ExtractButton.Click += OnExtractClicked;
            CancelButton.Click += OnCancelClicked;
            BrowseOutputButton.Click += OnBrowseOutputClicked;
            BrowseKeyfileButton.Click += OnBrowseKeyfileClicked;
        }
    }

    public sealed partial class ProtectionWindow
    {
        /// <summary>
        /// Named elements of the protection dialog.
        /// </summary>
        private DialogHeader HeaderSection = null!;
        private TextBlock PasswordTitleText = null!;
        private TextBlock PasswordBodyText = null!;
        private TextBlock EnterPasswordLabelText = null!;
        private PasswordBox PasswordBox = null!;
        private TextBlock RepeatPasswordLabelText = null!;
        private PasswordBox ConfirmPasswordBox = null!;
        private TextBlock ProtectionSectionTitleText = null!;
        private CheckBox KeyfileCheckBox = null!;
        private TextBlock KeyfileBodyText = null!;
        private CheckBox TotpCheckBox = null!;
        private TextBlock TotpBodyText = null!;
        private TextBlock RecoveryHintText = null!;
        private StackPanel TwoFactorPanel = null!;
        private TextBlock TwoFactorTitleText = null!;
        private TextBlock TwoFactorBodyText = null!;
        private Image TotpQrImage = null!;
        private TextBlock TotpSecretFieldText = null!;
        private TextBlock TotpSecretText = null!;
        private Button GenerateSecretButton = null!;
        private TextBlock ConfirmCodeLabelText = null!;
        private TextBox TotpCodeTextBox = null!;
        private TextBlock ValidationText = null!;
        private TextBlock FooterHintText = null!;
        private Button ContinueButton = null!;
        private Button CancelButton = null!;

        /// <summary>
        /// Wires the dialog's three buttons to their handlers.
        /// </summary>
        private void InitializeComponent()
        {
            GenerateSecretButton.Click += OnGenerateSecretClicked;
            ContinueButton.Click += OnContinueClicked;
            CancelButton.Click += OnCancelClicked;
        }
    }
}

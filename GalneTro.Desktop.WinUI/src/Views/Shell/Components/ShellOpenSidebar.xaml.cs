using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellOpenSidebar : UserControl
{
    /// <summary>
    /// Extracting starts disabled, as there is no inspected archive yet, until the host enables it.
    /// </summary>
    public ShellOpenSidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The sidebar only relays clicks, with the inner button as sender; acting on them stays with
    /// the host.
    /// </summary>
    public event RoutedEventHandler? OpenArchiveClicked;

    public event RoutedEventHandler? ExtractArchiveClicked;

    public string Title
    {
        get => TitleTextBlock.Text;
        set => TitleTextBlock.Text = value;
    }

    public string Body
    {
        get => BodyTextBlock.Text;
        set => BodyTextBlock.Text = value;
    }

    public object? OpenArchiveContent
    {
        get => OpenArchiveButton.Content;
        set => OpenArchiveButton.Content = value;
    }

    public object? ExtractArchiveContent
    {
        get => ExtractArchiveButton.Content;
        set => ExtractArchiveButton.Content = value;
    }

    public string SelectedPath
    {
        get => SelectedPathTextBlock.Text;
        set => SelectedPathTextBlock.Text = value;
    }

    public bool OpenArchiveEnabled
    {
        get => OpenArchiveButton.IsEnabled;
        set => OpenArchiveButton.IsEnabled = value;
    }

    public bool ExtractArchiveEnabled
    {
        get => ExtractArchiveButton.IsEnabled;
        set => ExtractArchiveButton.IsEnabled = value;
    }

    private void OnOpenArchiveClicked(object sender, RoutedEventArgs e) => OpenArchiveClicked?.Invoke(sender, e);

    private void OnExtractArchiveClicked(object sender, RoutedEventArgs e) => ExtractArchiveClicked?.Invoke(sender, e);
}

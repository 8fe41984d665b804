/*
 * Hosts a titled side panel with four action buttons and exposes their labels, enabled states and
 * clicks to the owning page. Text, button content and enabled flags are dependency properties, so
 * they can be bound and their changes are reported to anything bound to them. Each button's Click
 * goes through a private handler to the public event for the same action, carrying the original
 * sender and arguments.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellCreateSidebar : UserControl
{
    /// <summary>
    /// Registered with empty-string defaults, so the string getters return an empty string, not
    /// null, until a value is set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ShellCreateSidebar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(string), typeof(ShellCreateSidebar), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Button content is typed object so a caller can supply either a plain string or a UI element;
    /// it defaults to null.
    /// </summary>
    public static readonly DependencyProperty AddFilesContentProperty =
        DependencyProperty.Register(nameof(AddFilesContent), typeof(object), typeof(ShellCreateSidebar), new PropertyMetadata(null));

    public static readonly DependencyProperty AddFolderContentProperty =
        DependencyProperty.Register(nameof(AddFolderContent), typeof(object), typeof(ShellCreateSidebar), new PropertyMetadata(null));

    public static readonly DependencyProperty ClearListContentProperty =
        DependencyProperty.Register(nameof(ClearListContent), typeof(object), typeof(ShellCreateSidebar), new PropertyMetadata(null));

    public static readonly DependencyProperty CreateArchiveContentProperty =
        DependencyProperty.Register(nameof(CreateArchiveContent), typeof(object), typeof(ShellCreateSidebar), new PropertyMetadata(null));

    /// <summary>
    /// Adding files and adding folders start enabled, while clearing the list and creating an
    /// archive start disabled until the host sets their flags to true.
    /// </summary>
    public static readonly DependencyProperty AddFilesEnabledProperty =
        DependencyProperty.Register(nameof(AddFilesEnabled), typeof(bool), typeof(ShellCreateSidebar), new PropertyMetadata(true));

    public static readonly DependencyProperty AddFolderEnabledProperty =
        DependencyProperty.Register(nameof(AddFolderEnabled), typeof(bool), typeof(ShellCreateSidebar), new PropertyMetadata(true));

    public static readonly DependencyProperty ClearListEnabledProperty =
        DependencyProperty.Register(nameof(ClearListEnabled), typeof(bool), typeof(ShellCreateSidebar), new PropertyMetadata(false));

    public static readonly DependencyProperty CreateArchiveEnabledProperty =
        DependencyProperty.Register(nameof(CreateArchiveEnabled), typeof(bool), typeof(ShellCreateSidebar), new PropertyMetadata(false));

    public ShellCreateSidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised once per click of the matching button, with that button, not the sidebar, as the
    /// sender.
    /// </summary>
    public event RoutedEventHandler? AddFilesClicked;

    public event RoutedEventHandler? AddFolderClicked;

    public event RoutedEventHandler? ClearListClicked;

    public event RoutedEventHandler? CreateArchiveClicked;

    public string Title
    {
        // The cast relies on TitleProperty holding a string, which the empty-string default
        // ensures until a caller stores something else.
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public object? AddFilesContent
    {
        get => GetValue(AddFilesContentProperty);
        set => SetValue(AddFilesContentProperty, value);
    }

    public object? AddFolderContent
    {
        get => GetValue(AddFolderContentProperty);
        set => SetValue(AddFolderContentProperty, value);
    }

    public object? ClearListContent
    {
        get => GetValue(ClearListContentProperty);
        set => SetValue(ClearListContentProperty, value);
    }

    public object? CreateArchiveContent
    {
        get => GetValue(CreateArchiveContentProperty);
        set => SetValue(CreateArchiveContentProperty, value);
    }

    /// <summary>
    /// A plain wrapper over the dependency property, so setting it from code and setting it through
    /// a binding store the same value.
    /// </summary>
    public bool AddFilesEnabled
    {
        get => (bool)GetValue(AddFilesEnabledProperty);
        set => SetValue(AddFilesEnabledProperty, value);
    }

    public bool AddFolderEnabled
    {
        get => (bool)GetValue(AddFolderEnabledProperty);
        set => SetValue(AddFolderEnabledProperty, value);
    }

    public bool ClearListEnabled
    {
        get => (bool)GetValue(ClearListEnabledProperty);
        set => SetValue(ClearListEnabledProperty, value);
    }

    public bool CreateArchiveEnabled
    {
        get => (bool)GetValue(CreateArchiveEnabledProperty);
        set => SetValue(CreateArchiveEnabledProperty, value);
    }

    /// <summary>
    /// Each handler passes its sender and arguments through unchanged; if nobody has subscribed,
    /// the null-conditional call does nothing.
    /// </summary>
    private void OnAddFilesClicked(object sender, RoutedEventArgs e) => AddFilesClicked?.Invoke(sender, e);

    private void OnAddFolderClicked(object sender, RoutedEventArgs e) => AddFolderClicked?.Invoke(sender, e);

    private void OnClearListClicked(object sender, RoutedEventArgs e) => ClearListClicked?.Invoke(sender, e);

    private void OnCreateArchiveClicked(object sender, RoutedEventArgs e) => CreateArchiveClicked?.Invoke(sender, e);
}

/*
 * Top bar of the shell that shows a status title and body plus three action buttons, and exposes
 * their content, clicks and the license button's visibility to the owning page. All displayed
 * values are dependency properties, so the page can bind them. Button clicks are relayed as public
 * events with the original sender and arguments. The bar can also open a caller-supplied flyout
 * anchored to its languages button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellHeaderBar : UserControl
{
    /// <summary>
    /// Both status strings default to empty rather than null, so the getters' string casts succeed
    /// before anything is set.
    /// </summary>
    public static readonly DependencyProperty StatusTitleProperty =
        DependencyProperty.Register(nameof(StatusTitle), typeof(string), typeof(ShellHeaderBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StatusBodyProperty =
        DependencyProperty.Register(nameof(StatusBody), typeof(string), typeof(ShellHeaderBar), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Content values are typed object so callers may pass text or a UI element; each defaults to
    /// null.
    /// </summary>
    public static readonly DependencyProperty LicenseActionContentProperty =
        DependencyProperty.Register(nameof(LicenseActionContent), typeof(object), typeof(ShellHeaderBar), new PropertyMetadata(null));

    public static readonly DependencyProperty LanguagesContentProperty =
        DependencyProperty.Register(nameof(LanguagesContent), typeof(object), typeof(ShellHeaderBar), new PropertyMetadata(null));

    public static readonly DependencyProperty AboutContentProperty =
        DependencyProperty.Register(nameof(AboutContent), typeof(object), typeof(ShellHeaderBar), new PropertyMetadata(null));

    /// <summary>
    /// Defaults to Visible, so the license action shows until the host sets it to Collapsed.
    /// </summary>
    public static readonly DependencyProperty LicenseActionVisibilityProperty =
        DependencyProperty.Register(nameof(LicenseActionVisibility), typeof(Visibility), typeof(ShellHeaderBar), new PropertyMetadata(Visibility.Visible));

    public ShellHeaderBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each event fires with the clicked button as the sender, because the private handlers forward
    /// their own arguments unchanged.
    /// </summary>
    public event RoutedEventHandler? LicenseActionClicked;

    public event RoutedEventHandler? LanguagesClicked;

    public event RoutedEventHandler? AboutClicked;

    public string StatusTitle
    {
        get => (string)GetValue(StatusTitleProperty);
        set => SetValue(StatusTitleProperty, value);
    }

    public string StatusBody
    {
        get => (string)GetValue(StatusBodyProperty);
        set => SetValue(StatusBodyProperty, value);
    }

    public object? LicenseActionContent
    {
        get => GetValue(LicenseActionContentProperty);
        set => SetValue(LicenseActionContentProperty, value);
    }

    public object? LanguagesContent
    {
        get => GetValue(LanguagesContentProperty);
        set => SetValue(LanguagesContentProperty, value);
    }

    public object? AboutContent
    {
        get => GetValue(AboutContentProperty);
        set => SetValue(AboutContentProperty, value);
    }

    public Visibility LicenseActionVisibility
    {
        get => (Visibility)GetValue(LicenseActionVisibilityProperty);
        set => SetValue(LicenseActionVisibilityProperty, value);
    }

    /// <summary>
    /// Anchors the given flyout to the languages button so it opens next to that button. The caller
    /// owns the flyout and its contents; this method only decides where it appears.
    /// </summary>
    public void ShowAtLanguagesButton(FlyoutBase flyout) => flyout.ShowAt(LanguagesButton);

    private void OnLicenseActionButtonClicked(object sender, RoutedEventArgs e)
    {
        // The null-conditional call makes a click with no subscribers a no-op.
        LicenseActionClicked?.Invoke(sender, e);
    }

    private void OnLanguagesButtonClicked(object sender, RoutedEventArgs e)
    {
        LanguagesClicked?.Invoke(sender, e);
    }

    private void OnAboutButtonClicked(object sender, RoutedEventArgs e)
    {
        AboutClicked?.Invoke(sender, e);
    }
}

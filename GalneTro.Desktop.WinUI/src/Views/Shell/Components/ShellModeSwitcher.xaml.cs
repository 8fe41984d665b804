/*
 * Styles a pair of mode buttons from one flag and forwards their clicks. IsCreateSelected picks
 * which button gets the accent brushes; the other always gets the quiet ones. Clicking a button
 * does not change the flag here. The host handles CreateModeClicked or OpenModeClicked and sets
 * IsCreateSelected, and the property-changed callback then restyles both buttons. CreateContent
 * and OpenContent only store arbitrary objects and have no change callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellModeSwitcher : UserControl
{
    /// <summary>
    /// These brushes are static, so every instance shares the same brush objects. A selected button
    /// uses the accent pair and an unselected one uses the quiet pair.
    /// </summary>
    private static readonly SolidColorBrush AccentBrush = new(ColorHelper.FromArgb(255, 244, 180, 84));
    private static readonly SolidColorBrush AccentForegroundBrush = new(ColorHelper.FromArgb(255, 10, 17, 29));
    private static readonly SolidColorBrush QuietBrush = new(ColorHelper.FromArgb(255, 16, 29, 47));
    private static readonly SolidColorBrush QuietForegroundBrush = new(Colors.White);

    public static readonly DependencyProperty CreateContentProperty = DependencyProperty.Register(
        nameof(CreateContent),
        typeof(object),
        typeof(ShellModeSwitcher),
        new PropertyMetadata(null));

    public static readonly DependencyProperty OpenContentProperty = DependencyProperty.Register(
        nameof(OpenContent),
        typeof(object),
        typeof(ShellModeSwitcher),
        new PropertyMetadata(null));

    /// <summary>
    /// The default is false, so a new control shows the open button as selected. The callback runs
    /// only when the value actually changes, so setting the same value again does not restyle.
    /// </summary>
    public static readonly DependencyProperty IsCreateSelectedProperty = DependencyProperty.Register(
        nameof(IsCreateSelected),
        typeof(bool),
        typeof(ShellModeSwitcher),
        new PropertyMetadata(false, OnSelectionChanged));

    public ShellModeSwitcher()
    {
        InitializeComponent();
        // Styling is reapplied on every Loaded, which can fire again after the control leaves the
        // visual tree and re-enters it.
        Loaded += (_, _) => ApplySelectionState();
        // This runs after InitializeComponent because ApplyButtonStyle dereferences the named
        // buttons created there.
        ApplySelectionState();
    }

    public event RoutedEventHandler? CreateModeClicked;

    public event RoutedEventHandler? OpenModeClicked;

    public object? CreateContent
    {
        get => GetValue(CreateContentProperty);
        set => SetValue(CreateContentProperty, value);
    }

    public object? OpenContent
    {
        get => GetValue(OpenContentProperty);
        set => SetValue(OpenContentProperty, value);
    }

    public bool IsCreateSelected
    {
        get => (bool)GetValue(IsCreateSelectedProperty);
        set => SetValue(IsCreateSelectedProperty, value);
    }

    /// <summary>
    /// The cast holds because this callback is registered only for ShellModeSwitcher.
    /// </summary>
    private static void OnSelectionChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        ((ShellModeSwitcher)dependencyObject).ApplySelectionState();
    }

    /// <summary>
    /// Exactly one button ends up styled as selected. True gives create the accent brushes and open
    /// the quiet ones; false gives the reverse.
    /// </summary>
    private void ApplySelectionState()
    {
        ApplyButtonStyle(CreateModeButton, IsCreateSelected);
        ApplyButtonStyle(OpenModeButton, !IsCreateSelected);
    }

    private static void ApplyButtonStyle(Button button, bool isSelected)
    {
        button.Background = isSelected ? AccentBrush : QuietBrush;
        button.Foreground = isSelected ? AccentForegroundBrush : QuietForegroundBrush;
        // The border reuses the background brush, so each border blends into its own fill.
        button.BorderBrush = isSelected ? AccentBrush : QuietBrush;
    }

    private void OnCreateModeButtonClicked(object sender, RoutedEventArgs e)
    {
        // This passes on the clicked button as the sender, along with its args. With no
        // subscribers the click does nothing further.
        CreateModeClicked?.Invoke(sender, e);
    }

    private void OnOpenModeButtonClicked(object sender, RoutedEventArgs e)
    {
        OpenModeClicked?.Invoke(sender, e);
    }
}

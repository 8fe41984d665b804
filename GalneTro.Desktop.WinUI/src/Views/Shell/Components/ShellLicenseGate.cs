/*
 * Builds a centered overlay card entirely in code, showing an icon, a title, a wrapping body text
 * and one activation button, and exposes the texts, button content and enabled state as
 * properties. Brushes and the button style are looked up in the application's resource dictionary
 * once, in the constructor. A missing or mistyped key throws there, so the control can only be
 * created after those resources are loaded. The button's clicks are relayed as ActivateClicked.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UI = Microsoft.UI.Xaml;
using Windows.UI;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed class ShellLicenseGate : UserControl
{
    /// <summary>
    /// The three controls the public properties read and write; they are created once in the
    /// constructor and never replaced.
    /// </summary>
    private readonly TextBlock _titleTextBlock;
    private readonly TextBlock _bodyTextBlock;
    private readonly Button _activateButton;

    public ShellLicenseGate()
    {
        // Values are resolved once here and assigned directly, so the card keeps whatever brushes
        // and style the dictionary held at construction.
        var resources = UI.Application.Current.Resources;

        _titleTextBlock = new TextBlock
        {
            Foreground = Resource<Brush>(resources, "TextPrimaryBrush"),
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        _bodyTextBlock = new TextBlock
        {
            Foreground = Resource<Brush>(resources, "TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };

        _activateButton = new Button
        {
            Style = Resource<Style>(resources, "PrimaryActionButtonStyle")
        };
        // The lambda re-raises the click with the button as the sender; with no subscribers, the
        // null-conditional call does nothing.
        _activateButton.Click += (sender, args) => ActivateClicked?.Invoke(sender, args);

        // The card background is a fixed colour built here rather than taken from resources,
        // unlike the text and accent brushes.
        Content = new Border
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(217, 8, 17, 29)),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(28),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 14,
                MaxWidth = 620,
                Children =
                {
                    new FontIcon
                    {
                        Glyph = "\uE72E",
                        Foreground = Resource<Brush>(resources, "AccentBrush"),
                        FontSize = 34,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    _titleTextBlock,
                    _bodyTextBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            _activateButton
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Raised for each click of the activation button.
    /// </summary>
    public event RoutedEventHandler? ActivateClicked;

    public string Title
    {
        get => _titleTextBlock.Text;
        set => _titleTextBlock.Text = value;
    }

    public string Body
    {
        get => _bodyTextBlock.Text;
        set => _bodyTextBlock.Text = value;
    }

    public object? ActivateContent
    {
        get => _activateButton.Content;
        set => _activateButton.Content = value;
    }

    /// <summary>
    /// Maps directly onto the button's IsEnabled, so setting it to false also stops ActivateClicked
    /// from firing, because a disabled button raises no clicks.
    /// </summary>
    public bool ActivateEnabled
    {
        get => _activateButton.IsEnabled;
        set => _activateButton.IsEnabled = value;
    }

    /// <summary>
    /// Generic lookup shared by the constructor for brushes and styles.
    /// </summary>
    private static T Resource<T>(ResourceDictionary resources, string key) where T : class
    {
        // A value that isn't a T becomes null through the as-cast and raises
        // InvalidOperationException naming the key. A misconfigured resource therefore fails at
        // construction instead of leaving a property null.
        return resources[key] as T ?? throw new InvalidOperationException($"Missing resource '{key}'.");
    }
}

/*
 * Exposes two string dependency properties, Title and Body, on a user control so a hosting dialog
 * can set header text from code or bindings. Both default to an empty string, and the CLR wrappers
 * only forward to GetValue and SetValue.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Dialogs.Components;

public sealed partial class DialogHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(DialogHeader),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body),
        typeof(string),
        typeof(DialogHeader),
        new PropertyMetadata(string.Empty));

    public DialogHeader()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }
}

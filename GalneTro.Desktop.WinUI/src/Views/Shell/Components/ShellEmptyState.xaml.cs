/*
 * A reusable empty-state panel whose Title and Body properties read and write its two named text
 * blocks directly, keeping no state of their own.
 */
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellEmptyState : UserControl
{
    public ShellEmptyState()
    {
        InitializeComponent();
    }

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
}

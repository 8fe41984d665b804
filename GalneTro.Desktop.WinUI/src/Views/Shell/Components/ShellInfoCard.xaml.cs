/*
 * A labelled value card: Title and Value pass straight through to two named text blocks, so
 * reading one returns the text shown.
 */
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellInfoCard : UserControl
{
    public ShellInfoCard()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => TitleTextBlock.Text;
        set => TitleTextBlock.Text = value;
    }

    public string Value
    {
        get => ValueTextBlock.Text;
        set => ValueTextBlock.Text = value;
    }
}

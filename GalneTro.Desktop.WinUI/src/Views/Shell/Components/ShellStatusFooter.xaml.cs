/*
 * A one-line status footer whose Text property reads and writes its single text block, holding no
 * other state.
 */
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellStatusFooter : UserControl
{
    public ShellStatusFooter()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => StatusTextBlock.Text;
        set => StatusTextBlock.Text = value;
    }
}

/*
 * Code-behind for a user control that only loads its XAML-defined content and adds no behavior of
 * its own.
 */
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellBrandMark : UserControl
{
    public ShellBrandMark()
    {
        InitializeComponent();
    }
}

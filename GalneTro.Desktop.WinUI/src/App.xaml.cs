using GalneTro.Desktop.WinUI.Views;
using GalneTro.Domain.Runtime;
using Microsoft.UI.Xaml;

namespace GalneTro.Desktop.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The main window, which the pickers and dialog windows take as their owner; null until launch.
    /// </summary>
    public static Window? CurrentWindow { get; private set; }

    /// <summary>
    /// The window is shown only after the shell has its startup licence state, so the first frame
    /// already shows it.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var shell = new ShellPage();
        CurrentWindow = new Window
        {
            Title = AppBuildInfo.Current.ProductName,
            Content = shell
        };
        await shell.PrepareForFirstShowAsync();
        CurrentWindow.Activate();
    }
}

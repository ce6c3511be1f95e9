using Microsoft.UI.Xaml;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Views;

namespace NorraVio.WinUI;

/// <summary>
/// The first normal window. Its root grid exists from construction so the theme preference can be
/// applied before the shell is created; InitializeShell then hosts the ShellPage in it.
/// </summary>
public sealed partial class MainWindow : Window
{
    private ShellPage? _shell;

    public MainWindow()
    {
        InitializeComponent();
        SoldeRenWindowBranding.Apply(this);
    }

    public void InitializeShell()
    {
        if (_shell is not null)
        {
            return;
        }

        _shell = new ShellPage();
        ShellHost.Children.Add(_shell);
    }

    /// <summary>
    /// Completes when the shell has shown Home, and faults when its startup failed.
    /// </summary>
    public Task WaitForHomeAsync() =>
        _shell?.StartupReady ?? throw new InvalidOperationException("The shell has not been initialized.");
}

/*
 * Shows the workspace for one classroom. Navigation passes a classroom id, which is used to get a
 * view model from the app's service container and set it as the page's data context. When the page
 * has loaded, the view model loads its data asynchronously, and any failure is shown in an error
 * dialog.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI;

public sealed partial class ClassroomWorkspacePage : Page
{
    public ClassroomWorkspaceViewModel? ViewModel { get; private set; }

    public ClassroomWorkspacePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not a string leaves ViewModel null, so OnLoaded does nothing.
        if (e.Parameter is string classroomId)
        {
            var factory = WinUIAppServices.GetRequiredService<ClassroomWorkspaceViewModelFactory>();
            ViewModel = factory.Create(classroomId);
            DataContext = ViewModel;
        }
    }

    /// <summary>
    /// This is an async void event handler and nothing awaits it, so its exceptions are caught here
    /// and shown rather than propagated.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ViewModel is not null)
            {
                await ViewModel.LoadAsync();
            }
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                Title = "Classroom Load Error",
                Content = ex.ToString(),
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}

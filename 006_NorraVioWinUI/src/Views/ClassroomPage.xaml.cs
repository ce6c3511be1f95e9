/*
 * Shows the list of classrooms. The page takes its view model and navigation service from the
 * app's service container and uses the view model as its data context. Loading the page activates
 * the view model and then loads data; unloading it deactivates the view model. Clicks open the
 * create or edit screens or refresh the list, and deletion asks for confirmation first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class ClassroomPage : Page
{
    public ClassroomViewModel ViewModel { get; }
    private ShellNavigationService NavigationService { get; }

    public ClassroomPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<ClassroomViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        DataContext = ViewModel;
        Loaded += ClassroomPage_Loaded;
        Unloaded += ClassroomPage_Unloaded;
    }

    private async void ClassroomPage_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Activate();
        await ViewModel.LoadAsync();
    }

    private void ClassroomPage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Deactivate();
    }

    private void NewClassroom_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.NavigateToNewClassroom();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshAsync();
    }

    private void ClassroomList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicked items that are not Classroom instances are ignored.
        if (e.ClickedItem is not Classroom classroom)
            return;

        ViewModel.SelectClassroom(classroom);
        NavigationService.NavigateToEditClassroom(classroom.Id);
    }

    private async void DeleteClassroom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        // The delete button finds its classroom through its own DataContext; if no Classroom is
        // bound there, nothing happens.
        if (button.DataContext is not Classroom classroom)
            return;

        var dialog = new ContentDialog
        {
            Title = "Delete classroom?",
            Content = $"Delete \"{classroom.Name}\" from the database?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Only the primary button deletes; Cancel or dismissing the dialog leaves the classroom
        // untouched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await ViewModel.DeleteClassroomAsync(classroom);
    }
}

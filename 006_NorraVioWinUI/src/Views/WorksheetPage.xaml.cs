/*
 * Hosts the worksheet list screen: it pulls its view model and shell navigation service from the
 * app's service container and makes the view model the binding source. Loading the page activates
 * and then loads the view model, and unloading deactivates it. Clicks on list items or buttons
 * open a worksheet for editing or start a new one. The context buttons run a begin, apply or
 * cancel edit on the view model and then close the flyout.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class WorksheetPage : Page
{
    public WorksheetViewModel ViewModel { get; }
    private ShellNavigationService NavigationService { get; }

    public WorksheetPage()
    {
        InitializeComponent();

        // GetRequiredService throws if either type is not registered in App.Services.
        ViewModel = App.Services.GetRequiredService<WorksheetViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        DataContext = ViewModel;

        Loaded += WorksheetPage_Loaded;
        Unloaded += WorksheetPage_Unloaded;
    }

    private async void WorksheetPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Activate runs before the awaited load; the Unloaded handler pairs it with Deactivate.
        ViewModel.Activate();
        await ViewModel.LoadAsync();
    }

    private void WorksheetPage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Deactivate();
    }

    private void OtherSequence_Expanded(Expander sender, ExpanderExpandingEventArgs e)
    {
        // The sequence id comes from the expander's bound group; an expander bound to anything
        // else does nothing.
        if (sender is Expander expander &&
            expander.DataContext is OtherSequenceListGroup<WorksheetListItem> group)
        {
            ViewModel.LoadOtherSequence(group.SequenceId);
        }
    }

    private void OtherWorksheet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.DataContext is WorksheetListItem item)
        {
            NavigationService.NavigateToEditWorksheet(item.Id);
        }
    }

    private void NewWorksheet_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace classroom id is sent as null; the sequence, lesson and type come
        // from the view model's resolvers.
        NavigationService.NavigateToNewWorksheet(
            string.IsNullOrWhiteSpace(ViewModel.ActiveClassroomId) ? null : ViewModel.ActiveClassroomId,
            ViewModel.ResolveNewWorksheetSequenceId(),
            ViewModel.ResolveNewWorksheetLessonId(),
            initialWorksheetType: ViewModel.ResolveNewWorksheetType());
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshAsync();
    }

    private void EditContext_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BeginContextEdit();
    }

    private async void ApplyContext_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ApplyContextEditAsync();
        // The flyout closes only after the apply has finished.
        WorksheetContextFlyout.Hide();
    }

    private void CancelContext_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelContextEdit();
        WorksheetContextFlyout.Hide();
    }

    private void WorksheetList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicked items that are not worksheet items are ignored.
        if (e.ClickedItem is not WorksheetListItem item)
        {
            return;
        }

        NavigationService.NavigateToEditWorksheet(item.Id);
    }
}

/*
 * Code-behind for the lesson page that takes its view model and shell navigation service from the
 * app's service container and forwards page lifecycle and user events to them. On load the view
 * model is activated and then loaded, and on unload it is deactivated. Expanding another
 * sequence's group asks the view model to load that sequence. Clicking a lesson opens it for
 * editing by its id.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Views;

public sealed partial class LessonPage : Page
{
    public LessonViewModel ViewModel { get; }
    private ShellNavigationService NavigationService { get; }

    public LessonPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<LessonViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        // XAML bindings resolve against the view model through this DataContext.
        DataContext = ViewModel;
        Loaded += LessonPage_Loaded;
        Unloaded += LessonPage_Unloaded;
    }

    private async void LessonPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Activation happens before the load is awaited, and the Unloaded handler pairs it with
        // Deactivate.
        ViewModel.Activate();
        await ViewModel.LoadAsync();
    }

    private void LessonPage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Deactivate();
    }

    private void OtherSequence_Expanded(Expander sender, ExpanderExpandingEventArgs e)
    {
        // Nothing is loaded unless the expander's DataContext is a sequence group of lesson items.
        if (sender is Expander expander &&
            expander.DataContext is NorraVio.WinUI.Models.OtherSequenceListGroup<NorraVio.WinUI.Models.LessonListItem> group)
        {
            ViewModel.LoadOtherSequence(group.SequenceId);
        }
    }

    private void OtherLesson_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.DataContext is NorraVio.WinUI.Models.LessonListItem item)
        {
            NavigationService.NavigateToEditLesson(item.Id);
        }
    }

    private void NewLesson_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace classroom id is sent as null, so "  " becomes null.
        NavigationService.NavigateToLessonStudio(new NorraVio.WinUI.Models.LessonStudioNavigationParameter
        {
            ClassroomId = string.IsNullOrWhiteSpace(ViewModel.ActiveClassroomId) ? null : ViewModel.ActiveClassroomId,
            SequenceId = ViewModel.ResolveNewLessonSequenceId()
        });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshAsync();
    }

    private void LessonList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicked items that are not lesson items are ignored.
        if (e.ClickedItem is not NorraVio.WinUI.Models.LessonListItem item)
        {
            return;
        }

        NavigationService.NavigateToEditLesson(item.Id);
    }
}

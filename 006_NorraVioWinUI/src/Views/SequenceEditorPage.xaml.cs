using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.Models.Planning;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class SequenceEditorPage : Page
{
    /// <summary>
    /// The view model comes from the app's service container and is set as the DataContext so the
    /// XAML bindings can reach it.
    /// </summary>
    public SequenceEditorPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<SequenceEditorViewModel>();
        DataContext = ViewModel;
    }

    public SequenceEditorViewModel ViewModel { get; }

    /// <summary>
    /// A missing parameter, or one of another type, falls back to an empty parameter, so
    /// initialization always receives a value.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var parameter = e.Parameter as SequenceEditorNavigationParameter ?? new SequenceEditorNavigationParameter();
        await ViewModel.InitializeAsync(parameter);
    }

    /// <summary>
    /// The event handler must return void, so it is async void and awaits the save.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await ViewModel.SaveAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private void Clone_Click(object sender, RoutedEventArgs e) => ViewModel.ClonePlaceholder();

    private async void Delete_Click(object sender, RoutedEventArgs e) => await ViewModel.DeleteAsync();

    /// <summary>
    /// The slot name comes from the clicked element's Tag. A missing tag passes an empty string.
    /// </summary>
    private void ContextSlot_Click(object sender, RoutedEventArgs e)
        => ViewModel.ContextSlotPlaceholder((sender as FrameworkElement)?.Tag as string ?? string.Empty);

    private void RemovePlanRow_Click(object sender, RoutedEventArgs e) => ViewModel.RemovePlanRow(RowOf(sender));

    private void MovePlanRowUp_Click(object sender, RoutedEventArgs e) => ViewModel.MovePlanRowUp(RowOf(sender));

    private void MovePlanRowDown_Click(object sender, RoutedEventArgs e) => ViewModel.MovePlanRowDown(RowOf(sender));

    private async void OpenOrCreateLessonDraft_Click(object sender, RoutedEventArgs e)
        => await ViewModel.OpenOrCreateLessonDraftAsync(RowOf(sender));

    private async void CreateReplacementLessonDraft_Click(object sender, RoutedEventArgs e)
        => await ViewModel.CreateReplacementLessonDraftAsync(RowOf(sender));

    private async void ClearBrokenLessonLink_Click(object sender, RoutedEventArgs e)
        => await ViewModel.ClearBrokenLessonLinkAsync(RowOf(sender));

    /// <summary>
    /// The row is the DataContext of the clicked element inside the plan list template. It is null
    /// when the sender is not bound to a SequencePlanRow, and the view model methods receive that
    /// null.
    /// </summary>
    private static SequencePlanRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as SequencePlanRow;
}

/*
 * Code-behind for the evaluation list page. It resolves its view model, navigation service and
 * protected-content session from the app's service container. When the page loads, it asks the
 * unlock dialog service to unlock "Evaluation" content before loading data, and it keeps listening
 * for session state changes. A locked, cooldown or unavailable state replaces the whole page
 * content with a message. Button and list clicks navigate through the shell navigation service to
 * create or edit evaluations.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class EvaluationPage : Page
{
    public EvaluationPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<EvaluationViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        _protectedSession = App.Services.GetRequiredService<IProtectedContentSessionService>();
        // The handler is attached in the constructor, so a lock that arrives after the page has
        // loaded still replaces what is shown.
        _protectedSession.StateChanged += ProtectedSession_StateChanged;
        DataContext = ViewModel;
        Loaded += EvaluationPage_Loaded;
    }

    public EvaluationViewModel ViewModel { get; }
    private readonly IProtectedContentSessionService _protectedSession;

    private ShellNavigationService NavigationService { get; }

    private void ProtectedSession_StateChanged(
        object? sender,
        ProtectedContentSessionChangedEventArgs e)
    {
        switch (e.State)
        {
            case ProtectedContentSessionState.Locked:
            case ProtectedContentSessionState.Cooldown:
            case ProtectedContentSessionState.Unavailable:
                // The content swap is queued on the page's DispatcherQueue so it runs on the UI
                // thread. It discards the whole page, not just the list, and any other state
                // leaves the page unchanged.
                DispatcherQueue.TryEnqueue(() =>
                    Content = new TextBlock
                    {
                        Text = "Protected Evaluation content is locked. Navigate back to unlock it.",
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                        Margin = new Microsoft.UI.Xaml.Thickness(24),
                    });
                break;
        }
    }

    private async void EvaluationPage_Loaded(object sender, RoutedEventArgs e)
    {
        var unlockService = App.Services.GetRequiredService<ProtectedContentUnlockDialogService>();
        // When the unlock returns false, only the status text is set and LoadAsync is never
        // called, so no evaluation data is loaded.
        if (!await unlockService.EnsureUnlockedAsync(XamlRoot, "Evaluation"))
        {
            ViewModel.SetStatusText("Encrypted Evaluation content remains locked.");
            return;
        }

        await ViewModel.LoadAsync();
    }

    /// <summary>
    /// The generic New button opens the same StudentWorkReview mode as the dedicated student-work
    /// button.
    /// </summary>
    private void NewEvaluation_Click(object sender, RoutedEventArgs e)
        => NavigateToNewEvaluation("StudentWorkReview");

    private void NewStudentWorkReview_Click(object sender, RoutedEventArgs e)
        => NavigateToNewEvaluation("StudentWorkReview");

    private void NewTeachingMaterialReview_Click(object sender, RoutedEventArgs e)
        => NavigateToNewEvaluation("TeachingMaterialReview");

    private void NavigateToNewEvaluation(string evaluationMode)
    {
        // The evaluation type is taken from the view model at click time, while the mode is the
        // fixed string each button passes in.
        NavigationService.NavigateToNewEvaluation(
            initialEvaluationType: ViewModel.ResolveNewEvaluationType(),
            initialEvaluationMode: evaluationMode);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RefreshAsync();

    private void EvaluationList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Only items of type EvaluationListItem navigate, and they open the editor by the item's
        // Id.
        if (e.ClickedItem is not EvaluationListItem item)
            return;

        NavigationService.NavigateToEditEvaluation(item.Id);
    }
}

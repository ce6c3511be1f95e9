/*
 * Hosts the report setup editor and drives saving and generation for the project that the
 * navigation parameter names. On Loaded the page asks for unlock, and only then initializes the
 * view model and sets _initialized, which the context and classroom handlers check. Edits restart
 * a two-second one-shot timer, so autosave happens once after activity pauses. Changing the
 * classroom or leaving the page cancels generation and saves unsaved edits. _classroomVersion lets
 * a generation that is still running see that the classroom changed, so it does not open review
 * for a stale classroom.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Reports;
using WinTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class NewReportPage : Page
{
    public NewReportViewModel ViewModel { get; }
    private readonly ShellNavigationService _navigation;
    private readonly ActiveTeachingContextService _teachingContext;
    /// <summary>
    /// Starts as an empty parameter, so Initialize never receives null, even when navigation passes
    /// no parameter or one of another type.
    /// </summary>
    private NewReportNavigationParameter _parameter = new();
    /// <summary>
    /// Set only after unlock succeeds and Initialize runs, and reset when navigating away, so
    /// classroom and context events are ignored until the view model is ready.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Incremented on each classroom change; Generate_Click compares a captured copy after awaiting
    /// to detect a switch during generation.
    /// </summary>
    private int _classroomVersion;
    private readonly IReportGenerationService _generation;
    private readonly WinTimer _autosaveTimer;

    public NewReportPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<NewReportViewModel>();
        _navigation = App.Services.GetRequiredService<ShellNavigationService>();
        _teachingContext = App.Services.GetRequiredService<ActiveTeachingContextService>();
        _generation = App.Services.GetRequiredService<IReportGenerationService>();
        _generation.ProgressChanged += Generation_ProgressChanged;
        // Non-repeating two-second timer; because AutosaveRequested stops and restarts it, a burst
        // of requests gives one save two seconds after the last.
        _autosaveTimer = DispatcherQueue.CreateTimer();
        _autosaveTimer.Interval = TimeSpan.FromSeconds(2);
        _autosaveTimer.IsRepeating = false;
        _autosaveTimer.Tick += AutosaveTimer_Tick;
        ViewModel.AutosaveRequested += ViewModel_AutosaveRequested;
        DataContext = ViewModel;
        Loaded += NewReportPage_Loaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _parameter = e.Parameter as NewReportNavigationParameter ?? new NewReportNavigationParameter();
        // Removing before adding leaves exactly one subscription, even after repeated navigations
        // to the same page instance.
        _teachingContext.ContextChanged -= TeachingContext_Changed;
        _teachingContext.ContextChanged += TeachingContext_Changed;
        ViewModel.ClassroomChanging -= ClassroomChanging;
        ViewModel.ClassroomChanging += ClassroomChanging;
        // The constructor already subscribed this handler, so the removal here prevents a second
        // copy that would post each progress update twice.
        _generation.ProgressChanged -= Generation_ProgressChanged;
        _generation.ProgressChanged += Generation_ProgressChanged;
        base.OnNavigatedTo(e);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _teachingContext.ContextChanged -= TeachingContext_Changed;
        ViewModel.ClassroomChanging -= ClassroomChanging;
        _generation.ProgressChanged -= Generation_ProgressChanged;
        // Generation is cancelled and the timer stopped before the final save, so no pending
        // autosave fires after the page is left.
        _generation.Cancel();
        _initialized = false;
        _autosaveTimer.Stop();
        if (ViewModel.IsDirty) ViewModel.TrySave(out _);
        base.OnNavigatedFrom(e);
    }

    private void ViewModel_AutosaveRequested(object? sender, EventArgs e)
    {
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }

    private void AutosaveTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        if (ViewModel.IsDirty) ViewModel.TrySave(out _);
    }

    private async void NewReportPage_Loaded(object sender, RoutedEventArgs e)
    {
        // If unlock fails, the page content becomes a message, and Initialize and _initialized are
        // skipped.
        var unlock = await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Report");
        if (!unlock) { Content = new TextBlock { Text = "Protected Report content is locked. Navigate back to unlock it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) }; return; }
        ViewModel.Initialize(_parameter);
        _initialized = true;
    }

    private void TeachingContext_Changed(object? sender, EventArgs e)
    {
        // Re-runs itself on the UI thread when raised from another thread, because it touches view
        // model state and a text block.
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(() => TeachingContext_Changed(sender, e)); return; }
        // The ordinal Id match counts two nulls as equal, so no refresh happens when neither side
        // has a classroom.
        if (!_initialized || string.Equals(ViewModel.SelectedClassroom?.Id, _teachingContext.ActiveClassroomId, StringComparison.Ordinal)) return;
        ViewModel.RefreshEffectiveClassroom(_teachingContext.ActiveClassroomId);
        GenerationProgressText.Text = ViewModel.ValidationMessage;
    }

    private void ClassroomChanging(object? sender, EventArgs e)
    {
        if (!_initialized) return;
        // Any generation that has already started sees the higher version and will not navigate to
        // review.
        _classroomVersion++;
        _generation.Cancel();
        _autosaveTimer.Stop();
        if (ViewModel.IsDirty) ViewModel.TrySave(out _);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _navigation.NavigateTo("report", false);
    private void SelectAll_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAll();
    private void SelectNone_Click(object sender, RoutedEventArgs e) => ViewModel.SelectNone();

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Generation runs only after a successful save, and then uses the project as last saved,
        // not the unsaved form.
        if (!ViewModel.TrySave(out _)) return;
        var project = ViewModel.LastSavedProject;
        if (project is null) return;
        // Example: the captured value is 3; if a classroom change raises it to 4 during the await,
        // the result message is still shown but review is not opened.
        var expectedVersion = _classroomVersion;
        CancelGenerationButton.Visibility = Visibility.Visible;
        try
        {
            // Cancellation uses _generation.Cancel() from the cancel button, navigation or a
            // classroom change, not this default token.
            var result = await _generation.GenerateAsync(project, null, default);
            GenerationProgressText.Text = result.SafeMessage;
            if (expectedVersion == _classroomVersion && !result.IsCanceled) _navigation.NavigateToReportReview(project.Id);
        }
        finally { CancelGenerationButton.Visibility = Visibility.Collapsed; }
    }

    private void CancelGeneration_Click(object sender, RoutedEventArgs e) => _generation.Cancel();

    private void Generation_ProgressChanged(object? sender, ReportGenerationProgress progress)
    {
        // Progress can be reported from a background thread, so the text update is queued to the
        // page's dispatcher.
        DispatcherQueue.TryEnqueue(() => GenerationProgressText.Text = $"Generating Reports: {progress.Completed} of {progress.Total} completed. Ready: {progress.Ready}; warnings: {progress.Warnings}; failed: {progress.Failed}.");
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation dialog appears only when the save succeeds; a failed save shows nothing
        // from here.
        if (ViewModel.TrySave(out _)) await new ContentDialog { Title = "Report setup saved", Content = ViewModel.ValidationMessage, CloseButtonText = "OK", XamlRoot = XamlRoot }.ShowAsync();
    }
}

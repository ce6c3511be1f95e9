/*
 * Edits a combined-feedback report: the page resolves its view model, navigation and generation
 * services from the app container, waits for protected content to be unlocked, then initializes
 * the view model from the navigation parameter. Edits raise autosave requests that restart a
 * two-second one-shot timer, and leaving the page stops that timer and saves any unsaved changes.
 * Importing lets the user pick .xlsx or .docx files, asks for a column mapping in a built dialog
 * when the reader needs one, and re-reads the file with it before adding the result. Generation
 * saves first, reports progress on the UI thread, then opens the review.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Reports;
using NorraVio.WinUI.ViewModels;
using Windows.Storage.Pickers;
using Windows.Foundation;
using WinRT.Interop;

namespace NorraVio.WinUI.Views;

public sealed partial class CombineFeedbackPage : Page
{
    private readonly ShellNavigationService _navigation;
    private readonly IReportGenerationService _generation;
    private readonly DispatcherQueueTimer _autosaveTimer;
    /// <summary>
    /// Default for navigation that carries no parameter; OnNavigatedTo replaces it before Loaded
    /// runs Initialize.
    /// </summary>
    private NewReportNavigationParameter _parameter = new() { ReportType = ReportType.CombineFeedback };

    public CombineFeedbackViewModel ViewModel { get; }

    public CombineFeedbackPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<CombineFeedbackViewModel>();
        _navigation = App.Services.GetRequiredService<ShellNavigationService>();
        _generation = App.Services.GetRequiredService<IReportGenerationService>();
        // Progress updates arrive through this event, and the handler routes them through the
        // dispatcher queue before touching controls.
        _generation.ProgressChanged += Generation_ProgressChanged;
        // Created from this page's dispatcher queue, so Tick runs on the UI thread where the view
        // model can be saved.
        _autosaveTimer = DispatcherQueue.CreateTimer();
        _autosaveTimer.Interval = TimeSpan.FromSeconds(2);
        // One-shot, so together with the restart in ViewModel_AutosaveRequested a burst of edits
        // produces a single save two seconds after the last one.
        _autosaveTimer.IsRepeating = false;
        _autosaveTimer.Tick += AutosaveTimer_Tick;
        ViewModel.AutosaveRequested += ViewModel_AutosaveRequested;
        DataContext = ViewModel;
        Loaded += Page_Loaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _parameter = e.Parameter as NewReportNavigationParameter ?? new NewReportNavigationParameter { ReportType = ReportType.CombineFeedback };
        base.OnNavigatedTo(e);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Stopped first so a pending tick cannot save again after the page is left; the save
        // result is discarded.
        _autosaveTimer.Stop();
        if (ViewModel.IsDirty)
        {
            ViewModel.TrySave(out _);
        }

        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Initialize is only reached once the unlock service reports success, so a locked report never
    /// loads into the view model.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        var unlockService = App.Services.GetRequiredService<ProtectedContentUnlockDialogService>();
        if (!await unlockService.EnsureUnlockedAsync(XamlRoot, "Combine Feedback"))
        {
            // Replaces the whole page content, so none of the editor controls stay reachable while
            // content is locked.
            Content = new TextBlock
            {
                Text = "Protected report content is locked. Navigate back to unlock it.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24)
            };
            return;
        }

        ViewModel.Initialize(_parameter);
    }

    private void ViewModel_AutosaveRequested(object? sender, EventArgs e)
    {
        // Stop then Start restarts the countdown: requests at 0 s and 1.5 s give one tick at 3.5
        // s.
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }

    private void AutosaveTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        if (ViewModel.IsDirty)
        {
            ViewModel.TrySave(out _);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _navigation.NavigateTo("report");

    private void AddManualSource_Click(object sender, RoutedEventArgs e) => ViewModel.AddManualSource();

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's source; clicks from buttons with any other Tag do
        // nothing.
        if (sender is Button { Tag: FeedbackSourceViewModel source })
        {
            ViewModel.RemoveSource(source);
        }
    }

    private void RerunMatching_Click(object sender, RoutedEventArgs e) => ViewModel.RerunMatching();
    private void SelectAll_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAllWithFeedback();
    private void SelectNone_Click(object sender, RoutedEventArgs e) => ViewModel.SelectNone();

    private async void ImportFiles_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            picker.FileTypeFilter.Add(".xlsx");
            picker.FileTypeFilter.Add(".docx");
            // A desktop app's picker needs the owning window handle; when no window is known, that
            // step is skipped.
            if (App.CurrentWindow is not null)
            {
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentWindow));
            }

            var files = await picker.PickMultipleFilesAsync();
            foreach (var file in files)
            {
                // First read uses no mappings; the result says whether the file's columns could
                // not be mapped on their own.
                var result = ViewModel.ReadImport(file.Path);
                if (result.RequiresMapping)
                {
                    // Keyed by each request's locator with ordinal comparison; the second read
                    // gets one mapping for each request the user confirmed.
                    var mappings = new Dictionary<string, FeedbackColumnMapping>(StringComparer.Ordinal);
                    foreach (var request in result.MappingRequests)
                    {
                        var mapping = await PromptMappingAsync(request);
                        // A skipped or invalid dialog yields null, leaving that locator unmapped.
                        if (mapping is not null) mappings[request.Locator] = mapping;
                    }

                    // If every dialog was skipped, the first result is added unchanged.
                    if (mappings.Count > 0)
                    {
                        result = ViewModel.ReadImport(file.Path, mappings);
                    }
                }

                ViewModel.AddImportResult(result);
            }
        }
        catch
        {
            // Any exception from the picker, the reads or the dialogs ends up here as a message,
            // so the async void handler does not throw.
            await ShowMessageAsync("Import Feedback", "The selected feedback file could not be imported. Existing sources were not changed.");
        }
    }

    private async Task<FeedbackColumnMapping?> PromptMappingAsync(FeedbackImportMappingRequest request)
    {
        // Entry 0 has a null Index and means "no column"; every picker falls back to it.
        var headers = new List<ColumnOption> { new() { DisplayName = "None" } };
        // Labels combine the spreadsheet letter and header, e.g. index 27 with header "Notes"
        // gives "Column AB · Notes"; blank headers show "(no header)".
        headers.AddRange(request.ColumnHeaders.Select((header, index) => new ColumnOption
        {
            Index = index,
            DisplayName = "Column " + ColumnName(index) + " · " + (string.IsNullOrWhiteSpace(header) ? "(no header)" : header)
        }));

        const int previewLimit = 5;
        // Shows at most the first five rows, cells separated by " | ".
        var preview = string.Join(Environment.NewLine, request.PreviewRows.Take(previewLimit).Select(row => string.Join("  |  ", row)));

        var panel = new StackPanel { Spacing = 9, MinWidth = 520 };
        panel.Children.Add(new TextBlock { Text = request.DisplayName, FontWeight = FontWeights.SemiBold });

        // Shown one-based; a suggested zero-based index of 0 appears as 1 and is converted back
        // when the mapping is built.
        var headerRow = new NumberBox
        {
            Header = "Header row",
            Minimum = 1,
            Maximum = 100,
            Value = request.SuggestedHeaderRowIndex + 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };

        // Each picker preselects the first column whose header the catalog recognizes for that
        // role, otherwise "None".
        var nameColumn = CreateColumnPicker("Student name", headers, option =>
            option.Index is int index && FeedbackHeaderCatalog.IsFullName(GetHeader(request, index)));
        var firstNameColumn = CreateColumnPicker("First name", headers, option =>
            option.Index is int index && FeedbackHeaderCatalog.IsFirstName(GetHeader(request, index)));
        var lastNameColumn = CreateColumnPicker("Last name", headers, option =>
            option.Index is int index && FeedbackHeaderCatalog.IsLastName(GetHeader(request, index)));
        var feedbackColumn = CreateColumnPicker("Feedback", headers, option =>
            option.Index is int index && FeedbackHeaderCatalog.IsFeedback(GetHeader(request, index)));

        panel.Children.Add(headerRow);
        panel.Children.Add(nameColumn);
        panel.Children.Add(firstNameColumn);
        panel.Children.Add(lastNameColumn);
        panel.Children.Add(feedbackColumn);
        panel.Children.Add(new TextBlock { Text = "Preview", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new ScrollViewer { MaxHeight = 180, Content = new TextBlock { Text = preview, TextWrapping = TextWrapping.Wrap, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas") } });

        var result = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Import Feedback",
            Content = panel,
            PrimaryButtonText = "Import",
            CloseButtonText = "Skip",
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();

        if (result != ContentDialogResult.Primary) return null;

        var nameIndex = (nameColumn.SelectedItem as ColumnOption)?.Index;
        var firstNameIndex = (firstNameColumn.SelectedItem as ColumnOption)?.Index;
        var lastNameIndex = (lastNameColumn.SelectedItem as ColumnOption)?.Index;
        var feedbackIndex = (feedbackColumn.SelectedItem as ColumnOption)?.Index;
        // Accepted when a feedback column is set and either a full-name column or both first and
        // last names are; e.g. first name plus feedback alone is rejected and treated like Skip.
        if ((nameIndex is null && !(firstNameIndex is not null && lastNameIndex is not null)) || feedbackIndex is null)
        {
            await ShowMessageAsync("Import Feedback", "Select either a student-name column or both first- and last-name columns, plus a feedback column.");
            return null;
        }

        return new FeedbackColumnMapping
        {
            HeaderRowIndex = Math.Max(0, (int)headerRow.Value - 1),
            NameColumnIndex = nameIndex,
            FirstNameColumnIndex = firstNameIndex,
            LastNameColumnIndex = lastNameIndex,
            FeedbackColumnIndices = new() { feedbackIndex.Value }
        };
    }

    /// <summary>
    /// Falls back to options[0], so the list must not be empty; here it always starts with "None".
    /// </summary>
    private static ComboBox CreateColumnPicker(string header, IReadOnlyList<ColumnOption> options, Func<ColumnOption, bool> preferred) => new()
    {
        Header = header,
        ItemsSource = options,
        DisplayMemberPath = nameof(ColumnOption.DisplayName),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        SelectedItem = options.FirstOrDefault(preferred) ?? options[0]
    };

    private static string GetHeader(FeedbackImportMappingRequest request, int index)
        => index >= 0 && index < request.ColumnHeaders.Count ? request.ColumnHeaders[index] : string.Empty;

    /// <summary>
    /// Builds spreadsheet-style letters from a zero-based index: 0 gives "A", 25 "Z", 26 "AA".
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        for (var value = index + 1; value > 0; value /= 26)
        {
            // Decrementing before the modulo makes the numbering base-26 with no zero digit: for
            // index 27, value 28 becomes 27 giving 'B', then 1 becomes 0 giving 'A', so "AB".
            value--;
            name = (char)('A' + value % 26) + name;
        }

        return name;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A failed save returns without a dialog; on success the dialog shows the view model's
        // ValidationMessage rather than the out message.
        if (!ViewModel.TrySave(out string message))
        {
            return;
        }

        await ShowMessageAsync("Combine Feedback saved", ViewModel.ValidationMessage);
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Short-circuits in order: the save runs only when CanGenerate passes, and generation
        // needs the saved project to be a ReportProject.
        if (!ViewModel.CanGenerate() || !ViewModel.TrySave(out _) || ViewModel.LastSavedProject is not ReportProject project)
        {
            return;
        }

        // The cancel button is visible only while GenerateAsync runs; the finally hides it again
        // even if generation throws.
        CancelButton.Visibility = Visibility.Visible;
        try
        {
            var result = await _generation.GenerateAsync(project);
            ProgressText.Text = result.SafeMessage;
            // Navigation to the review follows whatever result the service returns.
            _navigation.NavigateToReportReview(project.Id);
        }
        finally
        {
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Cancellation is left to the generation service; the awaiting Generate_Click then continues
    /// with whatever GenerateAsync returns or throws.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _generation.Cancel();

    private void Generation_ProgressChanged(object? sender, ReportGenerationProgress progress)
    {
        // Example text: "Generating combined assessments: 3 of 10 completed. Ready: 2; warnings:
        // 1; failed: 0."
        DispatcherQueue.TryEnqueue(() => ProgressText.Text =
            $"Generating combined assessments: {progress.Completed} of {progress.Total} completed. Ready: {progress.Ready}; warnings: {progress.Warnings}; failed: {progress.Failed}.");
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "OK"
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Item type for the column pickers; a null Index stands for "None".
    /// </summary>
    private sealed class ColumnOption
    {
        public int? Index { get; init; }
        public string DisplayName { get; init; } = string.Empty;
    }
}

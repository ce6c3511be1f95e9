/*
 * A report review page that resolves its view model and services from App.Services, loads a report
 * on navigation and saves it when the user leaves. While shown, it listens for teaching-context
 * changes and moves to a new report if the active classroom differs from the report's. Save,
 * retry, regenerate, export and print buttons forward straight to the view model. AI edits take
 * two paths, a selected-text transform or a whole-text transform, and both run through one
 * execution boundary. Each shows the suggestion for confirmation before the boundary writes it
 * into the TextBox, and the boundary can later undo the change from a key press.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Reports;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class ReportReviewPage : Page
{
    /// <summary>
    /// One boundary, created with the "Reports" label, is shared by every AI handler on the page
    /// and is cancelled on navigation away or when the classroom changes.
    /// </summary>
    private readonly AiMicrointeractionExecutionBoundary _aiBoundary;
    private readonly ActiveTeachingContextService _teachingContext;
    private readonly IReportGenerationService _generation;
    public ReportReviewViewModel ViewModel { get; }
    public ReportReviewPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<ReportReviewViewModel>();
        _teachingContext = App.Services.GetRequiredService<ActiveTeachingContextService>();
        _generation = App.Services.GetRequiredService<IReportGenerationService>();
        _aiBoundary = new AiMicrointeractionExecutionBoundary(App.Services.GetRequiredService<IAppStatusMessageService>(), "Reports");
        DataContext = ViewModel;
    }
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // The report is loaded only when the parameter is a ReportReviewNavigationParameter; any
        // other parameter leaves the view model as it was.
        if (e.Parameter is ReportReviewNavigationParameter parameter) ViewModel.Load(parameter.ReportProjectId);
        // This subscription is paired with the removal in OnNavigatedFrom, so the handler runs
        // only while the page is shown.
        _teachingContext.ContextChanged += TeachingContext_Changed;
        base.OnNavigatedTo(e);
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Pending AI and generation work is cancelled and the context handler removed before the
        // view model is saved and the base navigation runs.
        _aiBoundary.Cancel();
        _generation.Cancel();
        _teachingContext.ContextChanged -= TeachingContext_Changed;
        ViewModel.Save();
        base.OnNavigatedFrom(e);
    }
    private void TeachingContext_Changed(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the handler re-queues itself on the
        // dispatcher before touching the view model or navigating.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => TeachingContext_Changed(sender, e));
            return;
        }

        // An ordinal match means the report already belongs to the active classroom, so nothing
        // happens; a null id on both sides also counts as a match.
        if (string.Equals(ViewModel.ClassroomId, _teachingContext.ActiveClassroomId, StringComparison.Ordinal))
            return;

        // For a different classroom, running work is stopped and the current report saved first,
        // then a new report is opened for that classroom with the same report type.
        _aiBoundary.Cancel();
        _generation.Cancel();
        ViewModel.Save();
        App.Services.GetRequiredService<ShellNavigationService>().NavigateToNewReport(new NewReportNavigationParameter
        {
            ClassroomId = _teachingContext.ActiveClassroomId,
            ReportType = ViewModel.ReportType
        });
    }
    private void Save_Click(object sender, RoutedEventArgs e) => ViewModel.Save();
    /// <summary>
    /// These async handlers only await the matching view model operation and add no logic of their
    /// own.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e) => await ViewModel.RetryFailedAsync();
    private async void Regenerate_Click(object sender, RoutedEventArgs e) => await ViewModel.RegenerateSelectedAsync();
    private async void ExportClassroomDocx_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportClassroomTableDocxAsync();
    private async void ExportClassroomPdf_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportClassroomTablePdfAsync();
    private async void ExportStudentsDocx_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportSelectedStudentReportsDocxAsync();
    private async void ExportStudentsPdf_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportSelectedStudentReportsPdfAsync();
    private async void PrintStudents_Click(object sender, RoutedEventArgs e) => await ViewModel.PrintSelectedStudentReportsAsync();

    private void ReportContent_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // This works only when the TextBox sits directly in a Grid that also holds an
        // AiAssistButton; any other layout is ignored.
        if (sender is not TextBox textBox || textBox.Parent is not Grid host) return;
        var assistButton = host.Children.OfType<AiAssistButton>().FirstOrDefault();
        if (assistButton is not null)
            assistButton.Visibility = textBox.SelectionLength > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ImproveReportSelectionWithAi_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must be the target TextBox with a non-empty selection; each
        // flyout item carries its transform in Tag and the TextBox in CommandParameter.
        if (sender is not FrameworkElement owner || owner.Tag is not TextBox target || target.SelectionLength == 0) return;
        var menu = new MenuFlyout();
        foreach (var transform in SelectionTransformCatalog.CanonicalTransforms)
        {
            var item = new MenuFlyoutItem { Text = SelectionTransformCatalog.Get(transform).Label, Tag = transform, CommandParameter = target };
            item.Click += ReportSelectionTransform_Click;
            menu.Items.Add(item);
        }
        menu.ShowAt(owner);
    }

    private async void ReportSelectionTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: TextBox target } item || target.SelectionLength <= 0) return;
        // Selection text, full text, start and length are captured before any await, so the
        // replacement refers to the text as it was when the request was made.
        var selected = target.SelectedText; var original = target.Text; var start = target.SelectionStart; var length = target.SelectionLength;
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        // Dismissing the language picker returns null and ends the request before any AI call is
        // made.
        if (transform == AiTextTransform.Translate && targetLanguage is null) return;
        // The orchestrator is resolved for each call, and the boundary supplies the cancellation
        // token it runs the request under.
        var result = await _aiBoundary.ExecuteForPreviewAsync(item, token => App.Services.GetRequiredService<AiAssistOrchestrator>()
            .SelectionAssistAsync(new AiSelectionAssistRequest(
                selected,
                transform,
                ResolveInlineLanguage(selected),
                targetLanguage,
                null,
                null,
                "ReportReview",
                "SelectedReportText",
                AiAssistFieldType.TeacherReportComment), token));
        // The selection is replaced only on success and only when the user presses Apply;
        // otherwise the text is left unchanged.
        if (result is { Success: true } && await ConfirmReportSuggestionAsync("Review selected-text suggestion", result.Text))
            _aiBoundary.ApplyAcceptedReplacement(target, original, result.Text, start, length);
    }

    private void ReportArtifactTransformFlyout_Click(object sender, RoutedEventArgs e)
    {
        // Whole-text transforms need non-blank text; the menu lists the transforms allowed for
        // report text, labelled by GetTransformLabel.
        if (sender is not FrameworkElement { Tag: TextBox target } || string.IsNullOrWhiteSpace(target.Text)) return;
        var menu = new MenuFlyout();
        foreach (var transform in ArtifactSemanticCatalog.Get(AiArtifactSemanticType.ReportText).AllowedTransforms)
        {
            var item = new MenuFlyoutItem { Text = GetTransformLabel(transform), Tag = transform, CommandParameter = target };
            item.Click += ReportArtifactTransform_Click;
            menu.Items.Add(item);
        }
        menu.ShowAt((FrameworkElement)sender);
    }

    private async void ReportArtifactTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not AiTextTransform transform || item.CommandParameter is not TextBox target) return;
        string? targetLanguage = transform == AiTextTransform.Translate
            ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot)
            : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null) return;
        var original = target.Text;
        var result = await _aiBoundary.ExecuteForPreviewAsync(item, token => App.Services.GetRequiredService<AiAssistOrchestrator>()
            .ArtifactTransformAsync(new AiArtifactTransformRequest(
                AiArtifactSemanticType.ReportText,
                target.Text,
                transform,
                ResolveInlineLanguage(target.Text),
                targetLanguage,
                ViewModel.ClassroomId,
                null,
                null,
                null,
                null,
                "ReportReview",
                "StudentReport",
                new SparkleTeachingContext
                {
                    ClassroomName = ViewModel.Title,
                    MaterialTitle = ViewModel.Title,
                    MaterialType = "Report"
                }), token));
        // A successful result that must not replace the original, such as an evaluation, is shown
        // read-only in a dialog and never applied.
        if (result is { Success: true, ShouldReplaceOriginal: false })
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Report evaluation",
                Content = new TextBlock { Text = result.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "Close"
            }.ShowAsync();
            return;
        }
        // Unlike the selection path, no start or length is passed, so the whole captured text is
        // the replacement target.
        if (result is { Success: true } && await ConfirmReportSuggestionAsync("Review report transformation", result.Text))
            _aiBoundary.ApplyAcceptedReplacement(target, original, result.Text);
    }

    /// <summary>
    /// Returns true only when Apply is pressed; Keep original or closing the dialog gives false.
    /// Long suggestions scroll within 480 pixels.
    /// </summary>
    private async Task<bool> ConfirmReportSuggestionAsync(string title, string suggestion)
    {
        var diff = new TextBlock { Text = suggestion, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var result = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new ScrollViewer { MaxHeight = 480, Content = diff },
            PrimaryButtonText = "Apply",
            CloseButtonText = "Keep original",
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    private void InlineAssistUndo_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Key presses are handed to the boundary, which decides whether they undo a previously
        // applied AI replacement.
        if (sender is TextBox textBox) _aiBoundary.TryUndo(textBox, e);
    }

    /// <summary>
    /// Transforms not listed here fall back to the label "Improve".
    /// </summary>
    private static string GetTransformLabel(AiTextTransform transform) => transform switch
    {
        AiTextTransform.GrammarSpelling => "Grammar & Spelling",
        AiTextTransform.Rephrase => "Rephrase",
        AiTextTransform.Shorten => "Shorten",
        AiTextTransform.Expand => "Expand",
        AiTextTransform.MakeEasier => "Make easier",
        AiTextTransform.MakeHarder => "Make harder",
        AiTextTransform.Translate => "Translate into…",
        AiTextTransform.Evaluate => "Evaluate",
        _ => "Improve"
    };

    /// <summary>
    /// Guesses the source language: "Grüße" contains ü and gives German; "Hello" gives German under
    /// a de UI culture and English otherwise. Only lowercase umlauts and ß are checked, so text
    /// whose only such letter is "Ä" does not match.
    /// </summary>
    private static string ResolveInlineLanguage(string text)
    {
        if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
            return "German";

        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("de", StringComparison.OrdinalIgnoreCase)
            ? "German"
            : "English";
    }
}

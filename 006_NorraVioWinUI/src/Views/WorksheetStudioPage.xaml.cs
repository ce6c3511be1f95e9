/*
 * Code-behind for the worksheet editor page: it resolves its view model and services from
 * App.Services, binds the view model as DataContext, and passes almost every button, menu and
 * dialog result on to view-model methods. AI help on text fields follows one path: a control's
 * string Tag is mapped by TryResolveInlineTarget to a TextBox and field type, a request is built
 * from that text plus view-model context, and the shared _aiBoundary runs it against that TextBox.
 * Navigation brackets the page's life: OnNavigatedTo starts source synchronization and initializes
 * the view model, and OnNavigatedFrom cancels pending AI work, stops synchronization and keeps any
 * unsaved draft. Replacing, clearing, deleting and section edits go through ContentDialogs first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using System;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Views.Windows;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class WorksheetStudioPage : Page
{
    /// <summary>
    /// Resolved once in the constructor and set as DataContext, so bindings and handlers use this
    /// same instance.
    /// </summary>
    public WorksheetStudioViewModel ViewModel { get; }
    private NorraVio.WinUI.Services.ShellNavigationService NavigationService { get; }
    /// <summary>
    /// One boundary for every AI action on the page, created with the "Worksheets" label and the
    /// app status message service; its Cancel call in OnNavigatedFrom and its TryUndo call on key
    /// presses work on the same instance.
    /// </summary>
    private readonly AiMicrointeractionExecutionBoundary _aiBoundary;
    /// <summary>
    /// Holds the open preview windows; each one removes itself from the list when it closes.
    /// </summary>
    private readonly System.Collections.Generic.List<WorksheetPreviewWindow> _previewWindows = new();

    public WorksheetStudioPage()
    {
        // InitializeComponent has to run first, because the Attach calls and BuildExportMenu below
        // use the named controls it creates.
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<WorksheetStudioViewModel>();
        NavigationService = App.Services.GetRequiredService<NorraVio.WinUI.Services.ShellNavigationService>();
        _aiBoundary = new AiMicrointeractionExecutionBoundary(App.Services.GetRequiredService<NorraVio.WinUI.Services.IAppStatusMessageService>(), "Worksheets");
        DataContext = ViewModel;
        // Runs on every Loaded event, so the debug flag is checked again each time the page is
        // loaded; the result is written after the await completes.
        Loaded += async (_, _) => ViewModel.DeveloperDebugAuthorized = await AiDebugPreviewAccess.IsAuthorizedAsync(App.Services.GetRequiredService<IEffectiveEntitlementService>());
        // The selection toolbar on these two boxes goes through RunSelectionAssistAsync with a
        // fixed field id and field type, apart from the flyout path that AiSelectionFlyout_Click
        // uses.
        SelectionAssistToolbar.Attach(WorksheetLearningObjectives, transform => RunSelectionAssistAsync(WorksheetLearningObjectives, "WorksheetObjectives", AiAssistFieldType.LearningObjective, transform));
        SelectionAssistToolbar.Attach(WorksheetEvaluationObjectivesBox, transform => RunSelectionAssistAsync(WorksheetEvaluationObjectivesBox, "WorksheetEvaluationObjectives", AiAssistFieldType.EvaluationObjective, transform));
        BuildExportMenu();
    }

    /// <summary>
    /// Fills the export flyout from the catalog's visible commands in the order the catalog returns
    /// them. A separator goes in whenever the group number changes from the previous command, never
    /// before the first one. Example: groups 0, 0, 1, 2 give item, item, separator, item,
    /// separator, item. Each item's Tag holds the command id that ExportCommand_Click switches on.
    /// </summary>
    private void BuildExportMenu()
    {
        var catalog = App.Services.GetRequiredService<WorksheetExportCommandCatalog>();
        // -1 marks that no item has been added yet, so the first command gets no separator; this
        // assumes real group numbers are zero or more.
        var lastGroup = -1;
        foreach (var command in catalog.GetVisible())
        {
            if (lastGroup >= 0 && lastGroup != command.Group)
                WorksheetExportFlyout.Items.Add(new MenuFlyoutSeparator());
            var menuItem = new MenuFlyoutItem { Text = command.DisplayName, Tag = command.Id };
            menuItem.Click += ExportCommand_Click;
            WorksheetExportFlyout.Items.Add(menuItem);
            lastGroup = command.Group;
        }
    }

    private void WorksheetLearningObjectives_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Builds a one-line summary of an element's layout widths, alignment, margin and its visual
    /// parent's actual width, with numbers written to at most two decimals; parentActual is empty
    /// when the parent is not a FrameworkElement.
    /// </summary>
    private static string DescribeLayout(string name, FrameworkElement element)
    {
        var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element) as FrameworkElement;
        return $"{name}[actual={element.ActualWidth:0.##},desired={element.DesiredSize.Width:0.##},min={element.MinWidth:0.##},max={element.MaxWidth:0.##},align={element.HorizontalAlignment},margin={element.Margin},parentActual={parent?.ActualWidth:0.##}]";
    }

    /// <summary>
    /// Same kind of summary for a ScrollViewer, adding its horizontal viewport, extent, offset,
    /// scroll mode and scroll bar visibility.
    /// </summary>
    private static string DescribeScrollViewer(ScrollViewer viewer)
    {
        return $"scroll[actual={viewer.ActualWidth:0.##},desired={viewer.DesiredSize.Width:0.##},min={viewer.MinWidth:0.##},max={viewer.MaxWidth:0.##},align={viewer.HorizontalAlignment},margin={viewer.Margin},viewport={viewer.ViewportWidth:0.##},extent={viewer.ExtentWidth:0.##},offset={viewer.HorizontalOffset:0.##},mode={viewer.HorizontalScrollMode},bar={viewer.HorizontalScrollBarVisibility}]";
    }

    /// <summary>
    /// Plain assist with no transform: the button's Tag names the field, and a Tag that is not a
    /// string or names no known field does nothing.
    /// </summary>
    private async void AiAssist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string targetName }) return;
        if (!TryResolveInlineTarget(targetName, out var target, out var fieldType)) return;
        await RunInlineAsync(sender as Button, target, fieldType, null);
    }

    /// <summary>
    /// Builds a new flyout on every click, listing the transforms allowed for the field's artifact
    /// type. Planning-note fields use the lesson-planning-note semantics and every other field uses
    /// worksheet-section semantics. Each item carries the transform in Tag and the field name in
    /// CommandParameter for AiTransform_Click.
    /// </summary>
    private void AiTransformFlyout_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string targetName }) return;
        var fieldType = AiAssistFieldType.Title;
        if (!TryResolveInlineTarget(targetName, out var target, out fieldType)) return;
        var fieldArtifactType = fieldType == AiAssistFieldType.PlanningNote ? AiArtifactSemanticType.LessonPlanningNote : AiArtifactSemanticType.WorksheetSection;
        var menu = new MenuFlyout();
        foreach (var transform in ArtifactSemanticCatalog.Get(fieldArtifactType).AllowedTransforms)
        {
            var item = new MenuFlyoutItem { Text = GetTransformLabel(transform), Tag = transform, CommandParameter = targetName };
            item.Click += AiTransform_Click;
            menu.Items.Add(item);
        }
        menu.ShowAt(sender as FrameworkElement);
    }

    private async void AiTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: string targetName }) return;
        if (!TryResolveInlineTarget(targetName, out var target, out var fieldType)) return;
        await RunArtifactTransformAsync(sender as Control, target, fieldType, transform);
    }

    /// <summary>
    /// The text is captured before the await, so the request carries the field's content as it was
    /// when the action started. The context string combines the title, learning objectives and
    /// generation instructions from the view model, not from the TextBoxes.
    /// </summary>
    private async Task RunInlineAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType, AiTextTransform? transform)
    {
        var original = target.Text;
        await _aiBoundary.ExecuteAndApplyAsync(
            trigger,
            target,
            token => App.Services.GetRequiredService<NorraVio.WinUI.Services.Ai.AiAssistOrchestrator>().FieldAssistAsync(
                new AiInlineAssistRequest(fieldType, original, ResolveInlineLanguage(ViewModel.InstructionLanguage, original),
                    ViewModel.ClassroomId, ViewModel.SequenceId, ViewModel.LessonId, ViewModel.Subject, ViewModel.GradeLevel,
                    $"Worksheet title: {ViewModel.Title}; learning objectives: {ViewModel.LearningObjectives}; current generation instructions: {ViewModel.GenerationInstructions}",
                    transform, false, "WorksheetStudio", GetFieldId(fieldType, target), "Worksheet", ViewModel.BuildSparkleTeachingContext()),
                token));
    }

    /// <summary>
    /// A Translate transform first asks for a target language; closing that prompt without a choice
    /// ends the call before any request is sent. All other transforms send a null target language.
    /// </summary>
    private async Task RunArtifactTransformAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType, AiTextTransform transform)
    {
        var artifactType = fieldType == AiAssistFieldType.PlanningNote ? AiArtifactSemanticType.LessonPlanningNote : AiArtifactSemanticType.WorksheetSection;
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null) return;
        var result = await _aiBoundary.ExecuteAndApplyAsync(trigger, target, token => App.Services.GetRequiredService<NorraVio.WinUI.Services.Ai.AiAssistOrchestrator>().ArtifactTransformAsync(new AiArtifactTransformRequest(
            artifactType,
            target.Text,
            transform,
            ResolveInlineLanguage(ViewModel.InstructionLanguage, target.Text),
            targetLanguage,
            ViewModel.ClassroomId,
            ViewModel.SequenceId,
            ViewModel.LessonId,
            ViewModel.Subject,
            ViewModel.GradeLevel,
            "WorksheetStudio",
            GetFieldId(fieldType, target),
            ViewModel.BuildSparkleTeachingContext()), token));
        // A successful result that is not meant to replace the original is treated as an
        // evaluation and shown read-only in a dialog, with selectable text so it can be copied.
        if (result is { Success: true, ShouldReplaceOriginal: false } evaluation)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Artifact evaluation",
                Content = new TextBlock { Text = evaluation.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "Close"
            };
            await dialog.ShowAsync();
        }
    }

    /// <summary>
    /// The field id is chosen by which TextBox it is, so the two planning-note boxes get different
    /// ids even though they share a field type. Any other box falls back to the field type's name,
    /// for example the title box gives "Title".
    /// </summary>
    private string GetFieldId(AiAssistFieldType fieldType, TextBox target)
    {
        if (target == WorksheetInstructionsBox)
            return "Instructions";

        if (target == WorksheetLearningObjectives)
            return "LearningObjectives";

        if (target == WorksheetEvaluationObjectivesBox)
            return "EvaluationObjectives";

        if (target == WorksheetNotesBox)
            return "Notes";

        if (target == WorksheetSectionPlanningNotesBox)
            return "SectionPlanningNotes";

        return fieldType.ToString();
    }
    /// <summary>
    /// Shows the last AiAssistButton in the box's action panel only while text is selected. Panels
    /// with zero or one such button are left alone, and boxes without a panel, such as the title
    /// box, are ignored.
    /// </summary>
    private void WorksheetTextSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox target) return;
        var panel = target == WorksheetLearningObjectives ? WorksheetObjectivesAiActions
            : target == WorksheetEvaluationObjectivesBox ? WorksheetEvaluationActions
            : target == WorksheetNotesBox ? WorksheetNotesActions
            : target == WorksheetInstructionsBox ? WorksheetInstructionsAiActions
            : target == WorksheetSectionPlanningNotesBox ? WorksheetSectionNotesActions : null;
        if (panel is null) return;
        var actions = panel.Children.OfType<AiAssistButton>().ToList();
        if (actions.Count > 1) actions[^1].Visibility = target.SelectionLength > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Opens only when the named field has a non-empty selection, and lists the canonical selection
    /// transforms with their catalog labels.
    /// </summary>
    private void AiSelectionFlyout_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string targetName }) return;
        if (!TryResolveInlineTarget(targetName, out var target, out _) || target.SelectionLength <= 0) return;
        var menu = new MenuFlyout();
        foreach (var transform in SelectionTransformCatalog.CanonicalTransforms)
        {
            var item = new MenuFlyoutItem { Text = SelectionTransformCatalog.Get(transform).Label, Tag = transform, CommandParameter = targetName };
            item.Click += AiSelectionTransform_Click;
            menu.Items.Add(item);
        }
        menu.ShowAt(sender as FrameworkElement);
    }
    /// <summary>
    /// The selection text, start and length are read before the language prompt is awaited, so the
    /// request and the range passed to the boundary describe the selection as it was when the item
    /// was clicked. The field id sent is the Tag name, such as "WorksheetNotes", not the id
    /// GetFieldId would give.
    /// </summary>
    private async void AiSelectionTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: string targetName }
            || !TryResolveInlineTarget(targetName, out var target, out var fieldType)
            || target.SelectionLength <= 0) return;
        var selected = target.SelectedText;
        var start = target.SelectionStart;
        var length = target.SelectionLength;
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null) return;
        await _aiBoundary.ExecuteAndApplyAsync(sender as MenuFlyoutItem, target, token => App.Services.GetRequiredService<NorraVio.WinUI.Services.Ai.AiAssistOrchestrator>().SelectionAssistAsync(new AiSelectionAssistRequest(selected, transform, ResolveInlineLanguage(ViewModel.InstructionLanguage, selected), targetLanguage, ViewModel.GradeLevel, "Teacher", "WorksheetStudio", targetName, fieldType), token), start, length);
    }
    /// <summary>
    /// Toolbar path for selection transforms. It works like AiSelectionTransform_Click but uses the
    /// TextBox itself as the trigger control and the fixed fieldId given in the constructor.
    /// </summary>
    private async Task RunSelectionAssistAsync(TextBox target, string fieldId, AiAssistFieldType fieldType, AiTextTransform transform)
    {
        if (target.SelectionLength <= 0) return;
        var selected = target.SelectedText;
        var start = target.SelectionStart;
        var length = target.SelectionLength;
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null) return;
        await _aiBoundary.ExecuteAndApplyAsync(target, target, token => App.Services.GetRequiredService<NorraVio.WinUI.Services.Ai.AiAssistOrchestrator>().SelectionAssistAsync(new AiSelectionAssistRequest(selected, transform, ResolveInlineLanguage(ViewModel.InstructionLanguage, selected), targetLanguage, ViewModel.GradeLevel, "Teacher", "WorksheetStudio", fieldId, fieldType), token), start, length);
    }

    /// <summary>
    /// Menu labels for the field transform flyout; any transform not listed here is shown as
    /// "Improve".
    /// </summary>
    private static string GetTransformLabel(AiTextTransform transform) => transform switch
    {
        AiTextTransform.Rephrase => "Rephrase",
        AiTextTransform.GrammarSpelling => "Grammar & Spelling",
        AiTextTransform.Simplify => "Simplify",
        AiTextTransform.Shorten => "Shorten",
        AiTextTransform.Expand => "Expand",
        AiTextTransform.MakeEasier => "Make easier",
        AiTextTransform.MakeHarder => "Make harder",
        AiTextTransform.Translate => "Translate into…",
        AiTextTransform.Evaluate => "Evaluate",
        AiTextTransform.Vary => "Vary",
        AiTextTransform.Differentiate => "Differentiate",
        AiTextTransform.AdaptToLearningLevel => "Adapt to learning level",
        _ => "Improve"
    };

    /// <summary>
    /// Maps the Tag or CommandParameter strings used in the markup to their TextBoxes and field
    /// types. Both notes boxes map to PlanningNote. On an unknown name, target is null and the
    /// method returns false, so callers must check the result before using target.
    /// </summary>
    private bool TryResolveInlineTarget(string? targetName, out TextBox target, out AiAssistFieldType fieldType)
    {
        switch (targetName)
        {
            case "WorksheetTitle":
                target = WorksheetTitleBox;
                fieldType = AiAssistFieldType.Title;
                return true;
            case "WorksheetObjectives":
                target = WorksheetLearningObjectives;
                fieldType = AiAssistFieldType.LearningObjective;
                return true;
            case "WorksheetInstructions":
                target = WorksheetInstructionsBox;
                fieldType = AiAssistFieldType.GenerationBrief;
                return true;
            case "WorksheetEvaluationObjectives":
                target = WorksheetEvaluationObjectivesBox;
                fieldType = AiAssistFieldType.EvaluationObjective;
                return true;
            case "WorksheetNotes":
                target = WorksheetNotesBox;
                fieldType = AiAssistFieldType.PlanningNote;
                return true;
            case "WorksheetSectionNotes":
                target = WorksheetSectionPlanningNotesBox;
                fieldType = AiAssistFieldType.PlanningNote;
                return true;
            default:
                target = null!;
                fieldType = AiAssistFieldType.Title;
                return false;
        }
    }

    /// <summary>
    /// Every key press in a box with inline assist is handed to the boundary, which decides whether
    /// it is an undo of an applied AI result.
    /// </summary>
    private void InlineAssistUndo_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (sender is TextBox textBox) _aiBoundary.TryUndo(textBox, e);
    }

    /// <summary>
    /// Chooses the language for an AI request. A configured language is used unless it is blank or
    /// contains "same as" in any letter case. After that, text with ä, ö, ü or ß counts as German,
    /// and otherwise the current UI culture decides. Examples: configured "French" gives French;
    /// "Same as source" with text "schön" gives German; a blank setting, plain ASCII text and an
    /// "en" UI culture give English. Only those four lowercase characters are checked.
    /// </summary>
    private static string ResolveInlineLanguage(string configuredLanguage, string text)
    {
        if (!string.IsNullOrWhiteSpace(configuredLanguage) && !configuredLanguage.Contains("same as", StringComparison.OrdinalIgnoreCase))
            return configuredLanguage;

        if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
            return "German";

        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase)
            ? "German"
            : "English";
    }

    /// <summary>
    /// The Tag is the command id set in BuildExportMenu; a sender without such a Tag, or an id not
    /// listed here, does nothing.
    /// </summary>
    private async void ExportCommand_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not WorksheetExportCommandId id) return;
        switch (id)
        {
            case WorksheetExportCommandId.PreviewStudentAndTeacher:
                await ViewModel.OpenPackagePreviewAsync();
                break;
            case WorksheetExportCommandId.CopyStudent:
                ViewModel.CopyStudentVersionToClipboard();
                break;
            case WorksheetExportCommandId.CopyTeacher:
                ViewModel.CopyTeacherVersionToClipboard();
                break;
            case WorksheetExportCommandId.ExportStudentDocx:
                await ViewModel.ExportStudentVersionDocxAsync();
                break;
            case WorksheetExportCommandId.ExportTeacherDocx:
                await ViewModel.ExportTeacherVersionDocxAsync();
                break;
            case WorksheetExportCommandId.ExportStudentPdf:
                await ViewModel.ExportStudentVersionPdfAsync();
                break;
            case WorksheetExportCommandId.ExportTeacherPdf:
                await ViewModel.ExportTeacherVersionPdfAsync();
                break;
            case WorksheetExportCommandId.PrintStudentPdfBridge:
                await ViewModel.PrintStudentVersionAsync();
                break;
            case WorksheetExportCommandId.PrintTeacherPdfBridge:
                await ViewModel.PrintTeacherVersionAsync();
                break;
        }
    }

    /// <summary>
    /// Synchronization is switched on before InitializeAsync runs. A missing or differently typed
    /// navigation parameter is replaced by a new default parameter.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        ViewModel.ActivateSourceSynchronization();
        var parameter = e.Parameter as WorksheetStudioNavigationParameter ?? new WorksheetStudioNavigationParameter();
        await ViewModel.InitializeAsync(parameter);
    }

    /// <summary>
    /// Pending AI work is cancelled first, then synchronization stops, then any unsaved draft is
    /// kept, all before the base call.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _aiBoundary.Cancel();
        ViewModel.DeactivateSourceSynchronization();
        ViewModel.PreserveDraftIfUnsaved();
        base.OnNavigatedFrom(e);
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await ViewModel.SaveAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private void ContextSlotPlaceholder_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ContextSlotPlaceholder((sender as Button)?.Content?.ToString() ?? "");

    private void GenerateWorksheet_Click(object sender, RoutedEventArgs e) =>
        ViewModel.GenerateWorksheetPlaceholder();

    /// <summary>
    /// When the view model says the current sections would be replaced, the user must confirm.
    /// Cancel is the default button, so pressing Enter does not replace anything. The draft is kept
    /// only after confirmation, before generation starts.
    /// </summary>
    private async void GenerateWithEldeNor_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.RequiresReplaceWorksheetConfirmation)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Replace current worksheet sections?",
                Content = "This generation mode replaces the current sections. Your current worksheet draft will be preserved for recovery, but the editor will show the newly generated sections.",
                PrimaryButtonText = "Replace sections",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
            ViewModel.PreserveDraftIfUnsaved();
        }

        await ViewModel.GenerateWorksheetWithEldeNorAsync();
    }

    private async void CreateLessonPlan_Click(object sender, RoutedEventArgs e) =>
        await StartCreateLessonPlanAsync(false);

    /// <summary>
    /// The options flyout is closed before the longer create call starts, and its use is reported
    /// to the view model as flyInUsed = true.
    /// </summary>
    private async void CreateLessonPlanOptionsCreate_Click(object sender, RoutedEventArgs e)
    {
        CreateLessonPlanOptionsFlyout.Hide();
        await StartCreateLessonPlanAsync(true);
    }

    private void CreateLessonPlanOptionsCancel_Click(object sender, RoutedEventArgs e) =>
        CreateLessonPlanOptionsFlyout.Hide();

    /// <summary>
    /// While the AI is busy, the same command becomes a stop request and no lesson plan is created.
    /// </summary>
    private async Task StartCreateLessonPlanAsync(bool flyInUsed)
    {
        if (ViewModel.IsAiBusy)
        {
            ViewModel.RequestStopGeneration();
            return;
        }

        var mode = await ResolveLessonPlanCreationModeAsync();
        await ViewModel.CreateLessonPlanFromWorksheetAsync(mode, flyInUsed);
    }

    /// <summary>
    /// Checked in order: no sections, or no linked lesson id, gives a new draft; a linked lesson
    /// with no plan rows is used as it is; only a linked lesson that already has plan rows asks the
    /// user. Closing that dialog gives Cancelled, which is still passed to
    /// CreateLessonPlanFromWorksheetAsync.
    /// </summary>
    private async Task<WorksheetToLessonPlanCreationMode> ResolveLessonPlanCreationModeAsync()
    {
        if (ViewModel.WorksheetSections.Count == 0)
            return WorksheetToLessonPlanCreationMode.NewDraft;
        if (string.IsNullOrWhiteSpace(ViewModel.LessonId))
            return WorksheetToLessonPlanCreationMode.NewDraft;
        if (!ViewModel.LinkedLessonHasPlanRows())
            return WorksheetToLessonPlanCreationMode.UseLinkedEmptyLesson;

        var dialog = new ContentDialog
        {
            Title = "Lesson already has a plan",
            Content = "The linked lesson already has lesson plan rows. Create a new lesson draft, replace the linked lesson plan, or cancel.",
            PrimaryButtonText = "Create New Draft",
            SecondaryButtonText = "Replace Plan",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        var result = await dialog.ShowAsync();
        return result switch
        {
            ContentDialogResult.Primary => WorksheetToLessonPlanCreationMode.NewDraft,
            ContentDialogResult.Secondary => WorksheetToLessonPlanCreationMode.ReplaceLinkedLessonPlan,
            _ => WorksheetToLessonPlanCreationMode.Cancelled
        };
    }

    private void AddSection_Click(object sender, RoutedEventArgs e) =>
        ViewModel.AddSection();

    private void RemoveSection_Click(object sender, RoutedEventArgs e) =>
        ViewModel.RemoveSelectedSection();

    /// <summary>
    /// With no sections there is nothing to lose, so the clear runs without asking; otherwise it
    /// runs only after confirmation, and Cancel is the default button.
    /// </summary>
    private async void ClearAllSections_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.WorksheetSections.Count == 0)
        {
            ViewModel.ClearAllSections();
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Remove all worksheet sections?",
            Content = "Remove all worksheet sections? Referenced materials will not be deleted.",
            PrimaryButtonText = "Clear Sections",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.ClearAllSections();
    }

    private void SaveGeneratedSectionAsMaterial_Click(object sender, RoutedEventArgs e) =>
        ViewModel.SaveSelectedGeneratedSectionAsMaterial();

    private void MoveSectionUp_Click(object sender, RoutedEventArgs e) =>
        ViewModel.MoveSelectedSectionUp();

    private void MoveSectionDown_Click(object sender, RoutedEventArgs e) =>
        ViewModel.MoveSelectedSectionDown();

    /// <summary>
    /// The label comes from an AppBarButton's Label or a Button's Content, otherwise it is empty.
    /// "Edit" in any letter case opens the section dialog; every other label is passed to the view
    /// model.
    /// </summary>
    private async void StudioToolbarPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        var label = sender is AppBarButton appButton
            ? appButton.Label
            : sender is Button button
                ? button.Content?.ToString() ?? ""
                : "";

        if (string.Equals(label, "Edit", StringComparison.OrdinalIgnoreCase))
        {
            await ShowSectionEditDialogAsync();
            return;
        }

        ViewModel.StudioToolbarPlaceholder(label);
    }

    /// <summary>
    /// The inline handlers first make the clicked row's section the selected one, because the
    /// view-model methods they call act on the selected section.
    /// </summary>
    private async void InlineEditSection_Click(object sender, RoutedEventArgs e)
    {
        SelectInlineSection(sender);
        await ShowSectionEditDialogAsync();
    }

    private void InlineMoveSectionUp_Click(object sender, RoutedEventArgs e)
    {
        SelectInlineSection(sender);
        ViewModel.MoveSelectedSectionUp();
    }

    private void InlineMoveSectionDown_Click(object sender, RoutedEventArgs e)
    {
        SelectInlineSection(sender);
        ViewModel.MoveSelectedSectionDown();
    }

    private void InlineRemoveSection_Click(object sender, RoutedEventArgs e)
    {
        SelectInlineSection(sender);
        ViewModel.RemoveSelectedSection();
    }

    /// <summary>
    /// Skips events raised before the box is loaded or when its DataContext is not a section. When
    /// the view model returns a different, cleaned text, that text is written back and the caret
    /// moves to the end. The write raises TextChanged again, which stops once the returned text
    /// matches the box.
    /// </summary>
    private void InlinePoints_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox || !textBox.IsLoaded || textBox.DataContext is not WorksheetSection section)
            return;

        var sanitized = ViewModel.ApplyInlineSectionPointsText(section, textBox.Text);
        if (!string.Equals(textBox.Text, sanitized, StringComparison.Ordinal))
        {
            textBox.Text = sanitized;
            textBox.SelectionStart = textBox.Text.Length;
        }
    }

    /// <summary>
    /// If the sender's DataContext is not a WorksheetSection, the selection stays as it was and the
    /// following action uses the current selection.
    /// </summary>
    private void SelectInlineSection(object sender)
    {
        if (sender is FrameworkElement element && element.DataContext is WorksheetSection section)
            ViewModel.SelectedWorksheetSection = section;
    }

    /// <summary>
    /// The section is captured when the dialog opens, so Save applies to that section even if the
    /// selection changes meanwhile. With no selected section, "Edit" goes to the view model's
    /// placeholder handler. An empty section type is shown as "Exercise".
    /// </summary>
    private async Task ShowSectionEditDialogAsync()
    {
        var section = ViewModel.SelectedWorksheetSection;
        if (section is null)
        {
            ViewModel.StudioToolbarPlaceholder("Edit");
            return;
        }

        var sectionTypeBox = new ComboBox
        {
            Header = "Section type",
            ItemsSource = ViewModel.SectionTypeOptions,
            SelectedItem = string.IsNullOrWhiteSpace(section.SectionType) ? "Exercise" : section.SectionType,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var titleBox = new TextBox { Header = "Title", Text = section.Title ?? "", IsSpellCheckEnabled = false };
        var instructionsBox = new TextBox { Header = "Instructions", Text = section.Instructions ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
        var pointsBox = new TextBox { Header = "Points", Text = section.Points?.ToString() ?? "", IsSpellCheckEnabled = false };
        var itemLimitBox = new TextBox { Header = "Material item count", Text = section.ItemLimit?.ToString() ?? "", IsSpellCheckEnabled = false, PlaceholderText = "First N items" };
        var itemSelectionBox = new TextBox { Header = "Material item selection", Text = section.ItemSelection ?? "", IsSpellCheckEnabled = false, PlaceholderText = "1-3,5" };
        var validationText = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.Colors.DarkRed), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
        panel.Children.Add(sectionTypeBox);
        panel.Children.Add(titleBox);
        panel.Children.Add(instructionsBox);
        panel.Children.Add(pointsBox);
        panel.Children.Add(itemLimitBox);
        panel.Children.Add(itemSelectionBox);
        panel.Children.Add(validationText);

        var dialog = new ContentDialog
        {
            Title = "Edit worksheet section",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // An invalid entry sets args.Cancel, which keeps the dialog open and shows the message
        // under the fields; the edit is applied only when all three values pass. If no type is
        // selected, the section's current type is kept.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!TryReadSectionEditValues(pointsBox.Text, itemLimitBox.Text, itemSelectionBox.Text, out var points, out var itemLimit, out var itemSelection, out var validationMessage))
            {
                validationText.Text = validationMessage;
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            ViewModel.ApplySectionEdit(
                section,
                sectionTypeBox.SelectedItem?.ToString() ?? section.SectionType,
                titleBox.Text,
                instructionsBox.Text,
                points,
                itemLimit,
                itemSelection);
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Blank points and item count become null, and the item selection is trimmed or null when
    /// blank. Points must parse as zero or more and are capped at 999, so "1200" gives 999 and "-1"
    /// fails. The item count must be above zero, so "0" fails and " 4 " gives 4. The selection
    /// syntax is checked last, so the first failure found sets the message.
    /// </summary>
    private static bool TryReadSectionEditValues(
        string pointsText,
        string itemLimitText,
        string itemSelectionText,
        out int? points,
        out int? itemLimit,
        out string? itemSelection,
        out string validationMessage)
    {
        points = null;
        itemLimit = null;
        itemSelection = string.IsNullOrWhiteSpace(itemSelectionText) ? null : itemSelectionText.Trim();
        validationMessage = "";

        if (!string.IsNullOrWhiteSpace(pointsText))
        {
            if (!int.TryParse(pointsText.Trim(), out var parsedPoints) || parsedPoints < 0)
            {
                validationMessage = "Points must be empty or a non-negative whole number.";
                return false;
            }
            points = parsedPoints > 999 ? 999 : parsedPoints;
        }

        if (!string.IsNullOrWhiteSpace(itemLimitText))
        {
            if (!int.TryParse(itemLimitText.Trim(), out var parsedLimit) || parsedLimit <= 0)
            {
                validationMessage = "Material item count must be empty or a positive whole number.";
                return false;
            }
            itemLimit = parsedLimit;
        }

        if (!MaterialItemSelectionService.IsValidSelectionSyntax(itemSelection))
        {
            validationMessage = "Material item selection must use numbers, ranges, and commas, for example 1-3,5.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each click opens a new independent preview window built from a fresh parameter taken from
    /// the view model.
    /// </summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        var previewWindow = new WorksheetPreviewWindow(ViewModel.CreatePreviewNavigationParameter());
        _previewWindows.Add(previewWindow);
        previewWindow.Closed += (_, _) => _previewWindows.Remove(previewWindow);
        previewWindow.Activate();
    }

    /// <summary>
    /// Navigation happens only when the view model prepares the worksheet for review and returns
    /// its url.
    /// </summary>
    private void ReviewWorksheet_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.TryPrepareCurrentWorksheetForReview(out var url))
            NavigationService.NavigateToTeachingMaterialReviewForWorksheet(url);
    }

    private void AddMaterialToWorksheet_Click(object sender, RoutedEventArgs e) =>
        ViewModel.AddSelectedMaterialToWorksheet();

    private void OpenMaterial_Click(object sender, RoutedEventArgs e) =>
        ViewModel.OpenSelectedMaterialAsCopy();

    private void NewMaterial_Click(object sender, RoutedEventArgs e) =>
        ViewModel.CreateMaterialForWorksheet();

    private void OpenSectionMaterial_Click(object sender, RoutedEventArgs e) =>
        ViewModel.OpenSelectedSectionMaterialAsCopy();

    private async void CreateSolution_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CreateSolutionAsync();
    }

    private async void ExportStudentDocx_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ExportStudentVersionDocxAsync();
    }

    private async void ExportTeacherDocx_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ExportTeacherVersionDocxAsync();
    }

    private async void PackagePreview_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.OpenPackagePreviewAsync();
    }

    private async void PrintStudentVersion_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.PrintStudentVersionAsync();
    }

    private async void PrintTeacherVersion_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.PrintTeacherVersionAsync();
    }

    private void CopyStudentVersion_Click(object sender, RoutedEventArgs e) =>
        ViewModel.CopyStudentVersionToClipboard();

    private void CopyTeacherVersion_Click(object sender, RoutedEventArgs e) =>
        ViewModel.CopyTeacherVersionToClipboard();

    private void Clone_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ClonePlaceholder();

    /// <summary>
    /// Cancel is the default button, so pressing Enter does not delete; the view model's
    /// DeleteAsync runs only on the Delete button.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Delete worksheet?",
            Content = $"Delete \"{ViewModel.Title}\" from the database?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await ViewModel.DeleteAsync();
    }
}

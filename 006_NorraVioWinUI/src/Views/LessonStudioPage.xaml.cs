/*
 * Code-behind for a lesson editing page. It resolves its view model and services from
 * App.Services, sets the view model as DataContext, and hands most button clicks straight to view
 * model methods. AI help starts from a string target name, which TryResolveInlineTarget turns into
 * one of five text boxes plus a field type. The request then goes through one of three runners
 * (whole field, artifact transform, or selected range), and every runner uses the shared
 * _aiBoundary to run the orchestrator call and write the result back. Save-gated actions check
 * IsDirty after SaveAsync, and the attachment dialog is built in code.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class LessonStudioPage : Page
{
    /// <summary>
    /// One boundary per page, labelled "Lessons" and shared by every AI run. OnNavigatedFrom calls
    /// its Cancel, and InlineAssistUndo_KeyDown passes key events to its TryUndo.
    /// </summary>
    private readonly AiMicrointeractionExecutionBoundary _aiBoundary;

    public LessonStudioPage()
    {
        // InitializeComponent must run first so that named elements such as
        // LessonLearningObjectives exist before the toolbar Attach calls below use them.
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<LessonStudioViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        _aiBoundary = new AiMicrointeractionExecutionBoundary(App.Services.GetRequiredService<IAppStatusMessageService>(), "Lessons");
        DataContext = ViewModel;
        // The handler re-checks access on every Loaded event and writes the awaited result to the
        // view model's debug flag.
        Loaded += async (_, _) => ViewModel.DeveloperDebugAuthorized = await AiDebugPreviewAccess.IsAuthorizedAsync(App.Services.GetRequiredService<IEffectiveEntitlementService>());
        // Only the objectives and success-criteria boxes get the selection toolbar. The field ids
        // passed here ("LessonObjectives", "LessonSuccessCriteria") are the target names, not the
        // values GetFieldId returns.
        SelectionAssistToolbar.Attach(LessonLearningObjectives, transform => RunSelectionAssistAsync(LessonLearningObjectives, "LessonObjectives", AiAssistFieldType.LearningObjective, transform));
        SelectionAssistToolbar.Attach(LessonSuccessCriteriaBox, transform => RunSelectionAssistAsync(LessonSuccessCriteriaBox, "LessonSuccessCriteria", AiAssistFieldType.SuccessCriteria, transform));
    }

    public LessonStudioViewModel ViewModel { get; }

    private ShellNavigationService NavigationService { get; }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing parameter, or one of another type, becomes a default parameter object, so
        // InitializeAsync always receives a non-null argument.
        var parameter = e.Parameter as LessonStudioNavigationParameter ?? new LessonStudioNavigationParameter();
        await ViewModel.InitializeAsync(parameter);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // AI work is cancelled first, then the draft is preserved, and only then does the base
        // handler run.
        _aiBoundary.Cancel();
        ViewModel.PreserveDraftIfUnsaved();
        base.OnNavigatedFrom(e);
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await ViewModel.SaveAsync();

    private async void AiAssist_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string naming the target box; any other sender or Tag is
        // ignored.
        if (sender is not Button { Tag: string target })
        {
            return;
        }

        if (!TryResolveInlineTarget(target, out var targetTextBox, out var fieldType))
        {
            return;
        }

        // The sender already matched the Button pattern above, so the cast here yields a non-null
        // trigger.
        await RunFieldAssistAsync(sender as Button, targetTextBox, fieldType);
    }

    private void AiTransformFlyout_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string target })
        {
            return;
        }

        if (!TryResolveInlineTarget(target, out var targetTextBox, out var fieldType))
        {
            return;
        }

        var flyout = new MenuFlyout();
        // The notes box (DidacticRemark) is treated as a didactic remark and every other field as
        // a lesson plan element. That type decides which transforms the catalog offers in the
        // menu.
        var artifactType = fieldType == AiAssistFieldType.DidacticRemark
            ? AiArtifactSemanticType.DidacticRemark
            : AiArtifactSemanticType.LessonPlanElement;
        var transforms = ArtifactSemanticCatalog.Get(artifactType).AllowedTransforms;
        foreach (var transform in transforms)
        {
            // A fresh flyout is built on every click. The item's Tag carries the transform and
            // CommandParameter carries the target name, so AiTransform_Click can rebuild both from
            // the sender alone.
            var item = new MenuFlyoutItem
            {
                Text = GetTransformLabel(transform),
                Tag = transform,
                CommandParameter = target
            };
            item.Click += AiTransform_Click;
            flyout.Items.Add(item);
        }

        flyout.ShowAt(sender as FrameworkElement);
    }

    private async void AiTransform_Click(object sender, RoutedEventArgs e)
    {
        // Both the transform Tag and the string target must match, otherwise the click is ignored.
        if (sender is not MenuFlyoutItem
            {
                Tag: AiTextTransform transform,
                CommandParameter: string target
            })
        {
            return;
        }

        if (!TryResolveInlineTarget(target, out var targetTextBox, out var fieldType))
        {
            return;
        }

        // The menu item is passed as the trigger, not the text box.
        await RunArtifactTransformAsync(sender as MenuFlyoutItem, targetTextBox, fieldType, transform);
    }

    private void LessonLearningObjectives_SelectionChanged(object sender, RoutedEventArgs e) => LessonTextSelectionChanged(sender, e);

    private void LessonTextSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Maps four of the five boxes to their action panels. The title box has no panel here, so
        // it falls through to null and nothing changes.
        var actions = textBox == LessonLearningObjectives ? LessonObjectivesAiActions
            : textBox == LessonSuccessCriteriaBox ? LessonSuccessCriteriaActions
            : textBox == LessonNotesBox ? LessonNotesActions
            : textBox == LessonIdeasBox ? LessonIdeasActions : null;
        if (actions is null)
        {
            return;
        }

        var buttons = actions.Children.OfType<AiAssistButton>().ToList();
        // The last AiAssistButton in a panel is treated as the selection button and is shown only
        // while text is selected. For example, a panel holding two buttons with SelectionLength 5
        // shows the second one; at length 0 it collapses. A panel with one button or none is left
        // alone.
        if (buttons.Count > 1)
        {
            buttons[^1].Visibility = textBox.SelectionLength > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ImproveSelectionWithAi_Click(object sender, RoutedEventArgs e)
    {
        // Evaluation short-circuits, so textBox is only read after a successful resolve, and the
        // menu is offered only while there is a selection.
        if (sender is not FrameworkElement { Tag: string target }
            || !TryResolveInlineTarget(target, out var textBox, out _)
            || textBox.SelectionLength == 0)
        {
            return;
        }

        var flyout = new MenuFlyout();
        // Labels come from SelectionTransformCatalog, not from GetTransformLabel, so the two menus
        // may word the same transform differently.
        foreach (var transform in SelectionTransformCatalog.CanonicalTransforms)
        {
            var item = new MenuFlyoutItem
            {
                Text = SelectionTransformCatalog.Get(transform).Label,
                Tag = transform,
                CommandParameter = target
            };
            item.Click += LessonSelectionTransform_Click;
            flyout.Items.Add(item);
        }

        flyout.ShowAt(sender as FrameworkElement);
    }

    private async void LessonSelectionTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: string targetName }
            || !TryResolveInlineTarget(targetName, out var target, out var fieldType)
            || target.SelectionLength <= 0)
        {
            return;
        }

        // The text, start and length are captured before any await, so the request and the range
        // to replace reflect the selection at click time even if it changes while the language
        // dialog is open.
        var selected = target.SelectedText;
        var start = target.SelectionStart;
        var length = target.SelectionLength;
        // Only Translate asks for a target language; a null choice aborts the whole action.
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null)
        {
            return;
        }
        // The boundary gets the captured start and length so it can apply the result to that
        // range. The field id is the target name plus "Selection", for example
        // "LessonNotesSelection".
        await _aiBoundary.ExecuteAndApplyAsync(sender as MenuFlyoutItem, target, token => App.Services.GetRequiredService<AiAssistOrchestrator>().SelectionAssistAsync(
            new AiSelectionAssistRequest(
                selected,
                transform,
                ResolveInlineLanguage(ViewModel.InstructionLanguage, selected),
                targetLanguage,
                ViewModel.GradeLevel,
                "Teacher",
                "LessonStudio",
                targetName + "Selection",
                fieldType), token), start, length);
    }

    /// <summary>
    /// Called by the attached selection toolbar. The text box acts as both trigger and target, and
    /// the caller supplies the field id.
    /// </summary>
    private async Task RunSelectionAssistAsync(TextBox target, string fieldId, AiAssistFieldType fieldType, AiTextTransform transform)
    {
        if (target.SelectionLength <= 0)
        {
            return;
        }

        var selected = target.SelectedText;
        var start = target.SelectionStart;
        var length = target.SelectionLength;
        var targetLanguage = transform == AiTextTransform.Translate ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null)
        {
            return;
        }
        await _aiBoundary.ExecuteAndApplyAsync(target, target, token => App.Services.GetRequiredService<AiAssistOrchestrator>().SelectionAssistAsync(
            new AiSelectionAssistRequest(
                selected,
                transform,
                ResolveInlineLanguage(ViewModel.InstructionLanguage, selected),
                targetLanguage,
                ViewModel.GradeLevel,
                "Teacher",
                "LessonStudio",
                fieldId,
                fieldType), token), start, length);
    }

    private async Task RunFieldAssistAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType)
    {
        // The text is read once before the call and used both as the request content and for
        // language detection. No range is passed, unlike in the selection paths.
        var currentText = target.Text;
        await _aiBoundary.ExecuteAndApplyAsync(trigger, target, token => App.Services.GetRequiredService<AiAssistOrchestrator>().FieldAssistAsync(
            ViewModel.BuildSingleSparkleRequest(fieldType, currentText, ResolveInlineLanguage(ViewModel.InstructionLanguage, currentText), GetFieldId(fieldType)), token));
    }

    private async Task RunArtifactTransformAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType, AiTextTransform transform)
    {
        var targetLanguage = transform == AiTextTransform.Translate
            ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot)
            : null;
        if (transform == AiTextTransform.Translate && targetLanguage is null)
        {
            return;
        }
        // Same mapping as in AiTransformFlyout_Click, so the artifact type sent here matches the
        // catalog used to build the menu.
        var artifactType = fieldType == AiAssistFieldType.DidacticRemark
            ? AiArtifactSemanticType.DidacticRemark
            : AiArtifactSemanticType.LessonPlanElement;
        // Here target.Text is read inside the lambda, when the boundary invokes it, rather than
        // captured beforehand. The returned result is kept for the check below.
        var result = await _aiBoundary.ExecuteAndApplyAsync(trigger, target, token => App.Services.GetRequiredService<AiAssistOrchestrator>().ArtifactTransformAsync(
            new AiArtifactTransformRequest(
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
                "LessonStudio",
                GetFieldId(fieldType),
                BuildTeachingContext()), token));
        // A successful result that is not meant to replace the field text is shown in a read-only
        // dialog instead, with selectable, wrapping text.
        if (result is { Success: true, ShouldReplaceOriginal: false })
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Artifact evaluation",
                Content = new TextBlock { Text = result.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "Close"
            }.ShowAsync();
        }
    }

    /// <summary>
    /// Snapshot of the view model's classroom, sequence and lesson state, including child artifact
    /// digests. Only the artifact transform request uses it.
    /// </summary>
    private SparkleTeachingContext BuildTeachingContext() => new()
    {
        ClassroomName = ViewModel.ClassroomName,
        Subject = ViewModel.Subject,
        Grade = ViewModel.GradeLevel,
        SequenceTitle = ViewModel.SequenceName,
        SequenceDescription = ViewModel.SequenceContextText,
        LessonTitle = ViewModel.Title,
        LessonDescription = ViewModel.Notes,
        LessonLearningObjectives = ViewModel.LearningObjectives,
        ChildArtifacts = ViewModel.BuildChildArtifactDigests()
    };

    /// <summary>
    /// Title, objectives, success criteria and ideas get their own ids. DidacticRemark, and any
    /// other value, falls to "TeacherNotes"; for example, GenerationBrief gives "LessonIdeas".
    /// </summary>
    private static string GetFieldId(AiAssistFieldType fieldType) => fieldType switch
    {
        AiAssistFieldType.Title => "Title",
        AiAssistFieldType.LearningObjective => "LearningObjectives",
        AiAssistFieldType.SuccessCriteria => "SuccessCriteria",
        AiAssistFieldType.GenerationBrief => "LessonIdeas",
        _ => "TeacherNotes"
    };

    /// <summary>
    /// Menu text for artifact transforms. Any transform not listed is shown as "Improve".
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
    /// Names are matched exactly and case-sensitively against the five known targets. An unknown
    /// name returns false with a null box and Title as a placeholder field type, so callers must
    /// check the return value before using either out value.
    /// </summary>
    private bool TryResolveInlineTarget(string targetName, out TextBox? target, out AiAssistFieldType fieldType)
    {
        switch (targetName)
        {
            case "LessonTitle":
                target = LessonTitleBox;
                fieldType = AiAssistFieldType.Title;
                return true;
            case "LessonObjectives":
                target = LessonLearningObjectives;
                fieldType = AiAssistFieldType.LearningObjective;
                return true;
            case "LessonNotes":
                target = LessonNotesBox;
                fieldType = AiAssistFieldType.DidacticRemark;
                return true;
            case "LessonSuccessCriteria":
                target = LessonSuccessCriteriaBox;
                fieldType = AiAssistFieldType.SuccessCriteria;
                return true;
            case "LessonIdeas":
                target = LessonIdeasBox;
                fieldType = AiAssistFieldType.GenerationBrief;
                return true;
            default:
                target = null;
                fieldType = AiAssistFieldType.Title;
                return false;
        }
    }

    private void InlineAssistUndo_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // The key event is passed along with the box, so the boundary decides whether this key
            // press undoes the last applied AI edit.
            _aiBoundary.TryUndo(textBox, e);
        }
    }

    /// <summary>
    /// A configured language wins unless it is blank or contains "same as" (in any case). Otherwise
    /// any lowercase ä, ö, ü or ß in the text selects German, and failing that the UI culture
    /// decides. For example, a null setting with text "Größe" gives German, while "Same as input"
    /// with plain text on a "de" UI also gives German.
    /// </summary>
    private static string ResolveInlineLanguage(string? configuredLanguage, string text)
    {
        if (!string.IsNullOrWhiteSpace(configuredLanguage) &&
            !configuredLanguage.Contains("same as", StringComparison.OrdinalIgnoreCase))
        {
            return configuredLanguage;
        }

        if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
        {
            return "German";
        }

        var uiLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return uiLanguage.Equals("de", StringComparison.OrdinalIgnoreCase) ? "German" : "English";
    }

    private async void SaveAndContinue_Click(object sender, RoutedEventArgs e)
    {
        // If the lesson is still dirty after saving, the save did not complete, so nothing further
        // happens.
        await ViewModel.SaveAsync();
        if (ViewModel.IsDirty)
        {
            return;
        }

        var activeContext = App.Services.GetRequiredService<ActiveTeachingContextService>();
        // The continuation prompt appears only when this lesson has an id that matches, ignoring
        // case, the lesson in the active teaching context.
        if (!string.IsNullOrWhiteSpace(ViewModel.LessonId) &&
            string.Equals(activeContext.ActiveLessonId, ViewModel.LessonId, StringComparison.OrdinalIgnoreCase))
        {
            await App.Services.GetRequiredService<TeachingWorkContinuationService>().ShowAsync(XamlRoot);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private async void Export_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportLessonPlanPdfAsync();

    private async void ExportLessonPlanDocx_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportLessonPlanDocxAsync();

    private async void PreviewLessonPlan_Click(object sender, RoutedEventArgs e) => await ViewModel.PreviewLessonPlanAsync();

    private async void ReviewLessonPlan_Click(object sender, RoutedEventArgs e)
    {
        // Same save gate as SaveAndContinue_Click. A lesson that is clean but still has no id
        // cannot be reviewed and gets a status message instead.
        await ViewModel.SaveAsync();
        if (ViewModel.IsDirty)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ViewModel.LessonId))
        {
            ViewModel.StatusText = "Save the lesson before review.";
            return;
        }

        NavigationService.NavigateToTeachingMaterialReviewForLesson(ViewModel.LessonId);
    }

    private async void CopyLessonPlan_Click(object sender, RoutedEventArgs e) => await ViewModel.CopyLessonPlanToClipboardAsync();

    private void Clone_Click(object sender, RoutedEventArgs e) => ViewModel.ClonePlaceholder();

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes. Deletion
        // runs only on the primary result.
        var dialog = new ContentDialog
        {
            Title = "Delete lesson?",
            Content = $"Delete \"{ViewModel.Title}\" from the database?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteAsync();
        }
    }

    private void ContextSlotPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // The button's visible content text is the action name; a non-button sender or null
        // content gives "" and falls to the default branch.
        var action = (sender as Button)?.Content?.ToString() ?? "";
        ApplyContextAction("lesson", action);
    }

    private void ApplyContextAction(string pageTag, string action)
    {
        var contextViewModel = App.Services.GetRequiredService<ContextManagerViewModel>();
        // The active page is set before acting, so each action below applies to the "lesson" area
        // of the context manager.
        contextViewModel.SetActivePage(pageTag);

        switch (action)
        {
            // "New" and "Generate" both add a placeholder item and differ only in status text. Any
            // unrecognised action opens the context panel, just like "Open".
            case "New":
                contextViewModel.AddPlaceholderItem();
                ViewModel.StatusText = "New lesson context item created.";
                break;
            case "Open":
                contextViewModel.IsOpen = true;
                ViewModel.StatusText = "Lesson context opened.";
                break;
            case "Generate":
                contextViewModel.AddPlaceholderItem();
                ViewModel.StatusText = "Generated a lesson context placeholder for review.";
                break;
            case "Eject":
                contextViewModel.EjectSelectedItem();
                ViewModel.StatusText = "Selected context item ejected from the current area.";
                break;
            default:
                contextViewModel.IsOpen = true;
                ViewModel.StatusText = "Lesson context opened.";
                break;
        }
    }

    private void GenerateLessonPlan_Click(object sender, RoutedEventArgs e) => ViewModel.GenerateLessonPlanPlaceholder();

    private async void GenerateWithEldeNor_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when phases already exist and the view model is neither
        // AI-busy nor in review-guided revision. In every other case generation starts directly.
        if (ViewModel.LessonPlanItems.Count > 0 && !ViewModel.IsAiBusy && !ViewModel.IsReviewGuidedRevision)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Add generated phases?",
                Content = "Existing lesson phases are kept. This action adds newly generated phases to the current plan.",
                PrimaryButtonText = "Add phases",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        await ViewModel.GenerateLessonPlanWithEldeNorAsync();
    }

    private void UseSequenceObjectives_Click(object sender, RoutedEventArgs e) => ViewModel.UseSelectedSequenceObjectives();

    private void AddPlanItem_Click(object sender, RoutedEventArgs e) => ViewModel.AddPlanItem();

    private void CreateMaterial_Click(object sender, RoutedEventArgs e) => ViewModel.CreateMaterialForLesson();

    private void OpenMaterial_Click(object sender, RoutedEventArgs e) => ViewModel.OpenSelectedMaterialAsCopy();

    private void AddMaterialToPlan_Click(object sender, RoutedEventArgs e) => ViewModel.AddSelectedMaterialToPlanRow();

    private void LessonPlanToolPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // As with context actions, the button's content text is passed as the action name.
        var action = (sender as Button)?.Content?.ToString() ?? "";
        ViewModel.LessonPlanToolbarPlaceholder(action);
    }

    private void LessonPlanOpen_Click(object sender, RoutedEventArgs e) => ViewModel.OpenSelectedPlanItem();

    private void LessonPlanEdit_Click(object sender, RoutedEventArgs e) => ViewModel.EditSelectedPlanItem();

    private async void LessonPlanWizard_Click(object sender, RoutedEventArgs e) => await ViewModel.RunLessonPlanWizardAsync();

    private void LessonPlanTrash_Click(object sender, RoutedEventArgs e) => ViewModel.TrashSelectedPlanItem();

    private void MovePlanItemUp_Click(object sender, RoutedEventArgs e) => ViewModel.MoveSelectedPlanItemUp();

    private void MovePlanItemDown_Click(object sender, RoutedEventArgs e) => ViewModel.MoveSelectedPlanItemDown();

    private async void ClearPlan_Click(object sender, RoutedEventArgs e)
    {
        // An empty plan is cleared without asking, since there is nothing to lose.
        if (ViewModel.LessonPlanItems.Count == 0)
        {
            ViewModel.ClearPlan();
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Remove all lesson plan phases?",
            Content = "Remove all lesson plan phases? Referenced materials will not be deleted.",
            PrimaryButtonText = "Clear Plan",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            ViewModel.ClearPlan();
        }
    }

    private void RemovePlanItem_Click(object sender, RoutedEventArgs e)
    {
        // The row item comes from the DataContext of the clicked element inside a plan row; it may
        // be null and is passed on as is.
        var item = (sender as FrameworkElement)?.DataContext as NorraVio.Models.LessonPlanItem;
        ViewModel.RemovePlanItem(item);
    }

    private void GenerateMaterialForPlanItem_Click(object sender, RoutedEventArgs e)
    {
        var item = (sender as FrameworkElement)?.DataContext as NorraVio.Models.LessonPlanItem;
        ViewModel.CreateMaterialForPlanRow(item);
    }

    private async void ManageRowAttachments_Click(object sender, RoutedEventArgs e)
    {
        var item = (sender as FrameworkElement)?.DataContext as NorraVio.Models.LessonPlanItem;
        // Unlike the remove and generate handlers, a missing row is caught here and reported
        // through the status text.
        if (item is null)
        {
            ViewModel.StatusText = "Select a lesson phase first.";
            return;
        }

        // The row is selected in the view model before the dialog opens.
        ViewModel.SelectedLessonPlanItem = item;
        await ShowAttachmentDialogAsync(item);
    }

    private async void CreateWorksheetFromLessonPlan_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CreateWorksheetFromLessonPlanAsync();
        // The dialog is shown only when creation left a non-blank message behind.
        if (string.IsNullOrWhiteSpace(ViewModel.PendingWorksheetCreationDialogMessage))
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Create worksheet",
            Content = ViewModel.PendingWorksheetCreationDialogMessage,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Builds the attachment dialog in code. Each button changes the row through the view model and
    /// then rebuilds the list from row.AttachedMaterials, so the list always shows the row's
    /// current state rather than tracking edits itself.
    /// </summary>
    private async Task ShowAttachmentDialogAsync(NorraVio.Models.LessonPlanItem row)
    {
        var materialOptions = ViewModel.GetAttachmentMaterialOptions();
        var materialPicker = new ComboBox
        {
            Header = "Existing material",
            ItemsSource = materialOptions,
            DisplayMemberPath = nameof(LessonMaterialAttachmentOption.DisplayName),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = materialOptions.FirstOrDefault()
        };

        var currentList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 220
        };

        var attachButton = new Button { Content = "Attach" };
        var removeButton = new Button { Content = "Remove" };
        var upButton = new Button { Content = "Up" };
        var downButton = new Button { Content = "Down" };
        var openButton = new Button { Content = "Open Copy" };

        // Declared before the handlers so the Open Copy handler can hide the dialog. It is
        // assigned before ShowAsync, so it is set by the time any click can happen.
        ContentDialog? dialog = null;

        void RefreshAttachments()
        {
            currentList.Items.Clear();
            // Items are ordered by SortOrder, so moves appear once the list is refreshed.
            foreach (var attachment in row.AttachedMaterials.OrderBy(attachment => attachment.SortOrder))
            {
                // A blank role shows as "Linked", and a missing material shows "missing" instead
                // of its kind. For example: "Worksheet A | Linked | missing".
                var roleText = string.IsNullOrWhiteSpace(attachment.Role) ? "Linked" : attachment.Role;
                var stateText = attachment.IsMissing ? "missing" : attachment.MaterialKind;
                currentList.Items.Add(new ListViewItem
                {
                    Content = $"{attachment.MaterialTitle} | {roleText} | {stateText}",
                    Tag = attachment
                });
            }
        }

        NorraVio.Models.LessonPlanItemMaterialAttachment? GetSelectedAttachment()
        {
            return currentList.SelectedItem is ListViewItem { Tag: NorraVio.Models.LessonPlanItemMaterialAttachment attachment }
                ? attachment
                : null;
        }

        attachButton.Click += (_, _) =>
        {
            if (materialPicker.SelectedItem is not LessonMaterialAttachmentOption option)
            {
                return;
            }

            // The option's material id is attached with a null role, so it is listed as "Linked"
            // unless the view model sets a role.
            ViewModel.AttachMaterialToPlanItem(row, option.MaterialId, null);
            RefreshAttachments();
        };
        removeButton.Click += (_, _) =>
        {
            var selected = GetSelectedAttachment();
            // A null selection is passed straight to the view model; the list is refreshed either
            // way.
            ViewModel.RemoveAttachmentFromPlanItem(row, selected);
            RefreshAttachments();
        };
        upButton.Click += (_, _) =>
        {
            var selected = GetSelectedAttachment();
            // -1 moves the selected attachment up one place, and the Down handler passes +1.
            ViewModel.MoveAttachment(row, selected, -1);
            RefreshAttachments();
        };
        downButton.Click += (_, _) =>
        {
            var selected = GetSelectedAttachment();
            ViewModel.MoveAttachment(row, selected, 1);
            RefreshAttachments();
        };
        openButton.Click += (_, _) =>
        {
            var selected = GetSelectedAttachment();
            // The dialog is hidden before the copy opens, and the list is not refreshed
            // afterwards.
            dialog?.Hide();
            ViewModel.OpenAttachmentAsCopy(selected);
        };

        // Fills the list once before the dialog is first shown.
        RefreshAttachments();

        var content = new StackPanel
        {
            Spacing = 12,
            MinWidth = 520
        };
        content.Children.Add(materialPicker);
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                attachButton,
                removeButton,
                upButton,
                downButton,
                openButton
            }
        });
        content.Children.Add(currentList);

        dialog = new ContentDialog
        {
            Title = "Material attachments",
            Content = content,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Awaits until the dialog closes; every change has already been made through the view
        // model by then.
        await dialog.ShowAsync();
    }
}

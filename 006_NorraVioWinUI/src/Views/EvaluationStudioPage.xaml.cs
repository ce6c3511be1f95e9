/*
 * Code-behind for the evaluation editing page. It resolves its view model and services from
 * `App.Services` and makes the view model the `DataContext`. Most button handlers forward straight
 * to the view model; the page itself handles slot lookup, picker and note windows, inline AI
 * assist, and drops onto the review-target card. Navigating to the page waits for the
 * protected-content unlock before initializing the view model, and leaving it cancels inline AI
 * work. The protected-session subscription starts in the constructor and is toggled by Loaded and
 * Unloaded, while the drag subscription exists only between Loaded and Unloaded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Views;

public sealed partial class EvaluationStudioPage : Page
{
    /// <summary>
    /// Subscribed in Loaded and unsubscribed in Unloaded, so drops are only handled while the page
    /// is in the visual tree.
    /// </summary>
    private readonly ContextItemDragService _contextItemDragService;
    private readonly IProtectedContentSessionService _protectedSession;
    /// <summary>
    /// Runs inline AI assists on text boxes, supports undoing them from the keyboard, and is
    /// cancelled in `OnNavigatedFrom`.
    /// </summary>
    private readonly AiMicrointeractionExecutionBoundary _aiBoundary;

    public EvaluationStudioPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<EvaluationStudioViewModel>();
        _contextItemDragService = App.Services.GetRequiredService<ContextItemDragService>();
        _protectedSession = App.Services.GetRequiredService<IProtectedContentSessionService>();
        // Constructed directly rather than resolved from the container, so each page instance gets
        // its own boundary, labelled "Evaluation".
        _aiBoundary = new AiMicrointeractionExecutionBoundary(
            App.Services.GetRequiredService<IAppStatusMessageService>(),
            "Evaluation");
        // The page subscribes here in the constructor, unsubscribes in Unloaded, and re-subscribes
        // in Loaded. A page that is unloaded and then loaded again keeps reacting to
        // lock changes.
        _protectedSession.StateChanged += ProtectedSession_StateChanged;
        // Bindings in the page resolve against the view model; slot buttons are an exception,
        // since `ResolveSlot` expects their `DataContext` to be an `EvaluationContextSlot`.
        DataContext = ViewModel;
        Loaded += EvaluationStudioPage_Loaded;
        Unloaded += EvaluationStudioPage_Unloaded;
    }

    public EvaluationStudioViewModel ViewModel { get; }

    /// <summary>
    /// Holds a reference to each open note window; the window's Closed handler removes it again.
    /// </summary>
    private readonly List<TeacherNoteWindow> _teacherNoteWindows = [];

    /// <summary>
    /// For a Locked, Cooldown or Unavailable state, the whole page content is swapped for a plain
    /// message, queued on the page's dispatcher. Any other state is ignored, and nothing in this
    /// handler puts the original content back.
    /// </summary>
    private void ProtectedSession_StateChanged(object? sender, ProtectedContentSessionChangedEventArgs e)
    {
        if (e.State is ProtectedContentSessionState.Locked
            or ProtectedContentSessionState.Cooldown
            or ProtectedContentSessionState.Unavailable)
        {
            DispatcherQueue.TryEnqueue(() => Content = new TextBlock
            {
                Text = "Protected Evaluation content is locked. Return to Evaluation to unlock it.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24)
            });
        }
    }

    private void EvaluationStudioPage_Loaded(object sender, RoutedEventArgs e)
    {
        _contextItemDragService.DragCompleted += ContextItemDragService_DragCompleted;
        // Removing before adding keeps exactly one subscription. The constructor has already
        // subscribed before the first Loaded, and removing a handler that is not attached does
        // nothing, so without this line the handler would run twice.
        _protectedSession.StateChanged -= ProtectedSession_StateChanged;
        _protectedSession.StateChanged += ProtectedSession_StateChanged;
    }

    private void EvaluationStudioPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _contextItemDragService.DragCompleted -= ContextItemDragService_DragCompleted;
        _protectedSession.StateChanged -= ProtectedSession_StateChanged;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing parameter, or one of another type, falls back to a default parameter object,
        // so `InitializeAsync` always receives a non-null value.
        var parameter = e.Parameter as EvaluationStudioNavigationParameter ?? new EvaluationStudioNavigationParameter();
        // Shows the unlock dialog on this page's `XamlRoot` if needed. When unlocking fails, only
        // the status text changes and `InitializeAsync` never runs, so the view model stays
        // uninitialized.
        if (!await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Evaluation"))
        {
            ViewModel.StatusText = "Encrypted Evaluation content remains locked.";
            return;
        }
        await ViewModel.InitializeAsync(parameter);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancels any inline AI request still running before the page is left.
        _aiBoundary.Cancel();
        base.OnNavigatedFrom(e);
    }

    private async void AiFeedbackAssist_Click(object sender, RoutedEventArgs e)
    {
        // The target text box travels in the button's `Tag`; a click from anything else, or with a
        // different tag, is ignored.
        if (sender is not Button button || button.Tag is not TextBox box)
        {
            return;
        }

        // The text is captured at click time, so the request, and the language detection that
        // reads it, use what was in the box when the button was pressed.
        var original = box.Text;
        // The boundary receives the button and the text box together with a factory that takes a
        // cancellation token, and the request is built only inside that factory. The context
        // string tells the model to return a reviewer note and no grades, scores or decisions.
        await _aiBoundary.ExecuteAndApplyAsync(
            button,
            box,
            cancellationToken => App.Services.GetRequiredService<AiAssistOrchestrator>().FieldAssistAsync(
                new AiInlineAssistRequest(
                    AiAssistFieldType.ReviewerNotes,
                    original,
                    ResolveInlineLanguage(ViewModel.InstructionLanguage, original),
                    ViewModel.ClassroomId,
                    ViewModel.SequenceId,
                    ViewModel.LessonId,
                    ViewModel.Subject,
                    ViewModel.GradeLevel,
                    $"Evaluation title: {ViewModel.Title}; classroom context: {ViewModel.ClassroomContextText}. Provide a concise reviewer note only; do not assign grades, scores, or decisions.",
                    null,
                    false,
                    "EvaluationStudio",
                    "TeacherFeedbackNote",
                    "Evaluation",
                    new SparkleTeachingContext
                    {
                        ClassroomName = ViewModel.ClassroomContextText,
                        Subject = ViewModel.Subject,
                        Grade = ViewModel.GradeLevel,
                        MaterialTitle = ViewModel.Title,
                        MaterialType = "Evaluation"
                    }),
                cancellationToken));
    }

    private void InlineAssistUndo_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            // The boundary decides from the key event whether to restore the text that was there
            // before the last applied assist.
            _aiBoundary.TryUndo(box, e);
        }
    }

    /// <summary>
    /// A configured language wins unless it is blank or contains "same as" in any casing. Otherwise
    /// the text decides: any ä, ö, ü or ß gives German. Failing that, a UI culture with two-letter
    /// code "de" gives German, and every other culture gives English. For example, "Same as input"
    /// with text "Schüler" returns German, while a blank setting with text "hello" under en-US
    /// returns English.
    /// </summary>
    private static string ResolveInlineLanguage(string configuredLanguage, string text)
    {
        if (!string.IsNullOrWhiteSpace(configuredLanguage)
            && !configuredLanguage.Contains("same as", StringComparison.OrdinalIgnoreCase))
            return configuredLanguage;

        if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
            return "German";

        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals(
            "de",
            StringComparison.OrdinalIgnoreCase)
            ? "German"
            : "English";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SaveAsync();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }

    private void OpenSlot_Click(object sender, RoutedEventArgs e)
    {
        // `ResolveSlot` returns null when the sender is not a `FrameworkElement` bound to a slot,
        // and the click then does nothing.
        var slot = ResolveSlot(sender);
        if (slot is null)
        {
            return;
        }

        // Only reports status; the slot's item is not opened.
        ViewModel.StatusText = slot.HasItem
            ? $"{slot.DisplayName} is assigned. Open from Context Manager preview will be added later."
            : $"{slot.DisplayName} has no assigned item.";
    }

    private async void ImportSlot_Click(object sender, RoutedEventArgs e)
    {
        var slot = ResolveSlot(sender);
        if (slot is null)
        {
            return;
        }

        await ImportSlotAsync(slot);
    }

    private async Task ImportSlotAsync(EvaluationContextSlot slot)
    {
        // The slot key picks the import; "StudentWork" and any unrecognized key fall through to
        // the student-work import.
        switch (slot.SlotKey)
        {
            case "Assignment":
                await ViewModel.ImportAssignmentAsync();
                break;
            case "Solution":
                await ViewModel.ImportSolutionAsync();
                break;
            case "EvaluationStandards":
                await ViewModel.ImportStandardsAsync();
                break;
            case "TeachingMaterial":
                await ViewModel.ImportTeachingMaterialAsync();
                break;
            default:
                await ViewModel.ImportStudentWorkAsync();
                break;
        }
    }

    private void NewNoteSlot_Click(object sender, RoutedEventArgs e)
    {
        var slot = ResolveSlot(sender);
        if (slot is null)
        {
            return;
        }

        // The note is created against the target for this slot, and the save handler captures the
        // same slot, so a saved note is assigned back to the slot it was opened from.
        var noteWindow = new TeacherNoteWindow(ViewModel.CreateContextTargetForSlot(slot.SlotKey));
        _teacherNoteWindows.Add(noteWindow);

        noteWindow.NoteSaved += (_, item) =>
        {
            ViewModel.AssignContextItemToSlot(slot.SlotKey, item);
            ViewModel.StatusText = $"Note assigned to {slot.DisplayName}.";
        };

        noteWindow.Closed += (_, _) => _teacherNoteWindows.Remove(noteWindow);

        noteWindow.Activate();
    }

    private async void UseFromContextSlot_Click(object sender, RoutedEventArgs e)
    {
        var slot = ResolveSlot(sender);
        if (slot is null)
        {
            return;
        }

        // The picker lists the view model's context items under the slot's display name. A null
        // result means nothing was chosen; the slot is left unchanged and a status message is
        // shown.
        var picker = new ContextItemPickerWindow(slot.DisplayName, ViewModel.GetContextItemsForPicker());
        var selected = await picker.ShowForSelectionAsync();
        if (selected is null)
        {
            ViewModel.StatusText = "No context item selected.";
            return;
        }

        ViewModel.AssignContextItemToSlot(slot.SlotKey, selected);
    }

    private void UseSelectedContextForReviewTarget_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UseSelectedContextAsReviewTarget();
    }

    private async void BrowseReviewTarget_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ContextItemPickerWindow("Review Target", ViewModel.GetContextItemsForPicker());
        var selected = await picker.ShowForSelectionAsync();
        if (selected is null)
        {
            ViewModel.StatusText = "No review target selected.";
            return;
        }

        // "ManualPicker" records how the target was chosen; the drag-and-drop path passes
        // "DropZone" instead.
        ViewModel.AssignContextItemToReviewTarget(selected, "ManualPicker");
    }

    private void OpenReviewTarget_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.OpenReviewTarget();
    }

    private void ClearReviewTarget_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClearReviewTarget();
    }

    private void ClearSlot_Click(object sender, RoutedEventArgs e)
    {
        var slot = ResolveSlot(sender);
        if (slot is not null)
        {
            ViewModel.ClearSlot(slot.SlotKey);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Cancel is the default button, so the delete runs only when the dialog returns Primary.
        var dialog = new ContentDialog
        {
            Title = "Delete evaluation?",
            Content = $"Delete \"{ViewModel.Title}\" from the database?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteAsync();
        }
    }

    private void SelectMaterial_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectCurrentMaterialForTeachingReview();
    }

    private void SelectWorksheet_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectCurrentWorksheetForTeachingReview();
    }

    private void SelectLessonPlan_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectCurrentLessonForTeachingReview();
    }

    private async void GenerateDidacticFeedback_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.GenerateTeachingMaterialFeedbackWithEldeNorAsync();
    }

    private void ApplyTeachingMaterialFeedback_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyTeachingMaterialFeedback();
    }

    private async void CopyTeachingMaterialReview_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CopyTeachingMaterialReviewAsync();
    }

    private async void RunPrivacyPass_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RunPrivacyPassAsync();
    }

    private async void ExtractText_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ExtractTextForSelectedStudentWorkAsync();
    }

    private void ClearFilteredText_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClearFilteredStudentText();
    }

    private void ViewFilteredText_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ViewFilteredTextForSelectedStudentWork();
    }

    private async void ImportStudentWork_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ImportStudentWorkAsync();
    }

    private void NewStudentWorkNote_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as `NewNoteSlot_Click`, but always bound to the fixed "StudentWork" slot key.
        var noteWindow = new TeacherNoteWindow(ViewModel.CreateContextTargetForSlot("StudentWork"));
        _teacherNoteWindows.Add(noteWindow);
        noteWindow.NoteSaved += (_, item) =>
        {
            ViewModel.AssignContextItemToSlot("StudentWork", item);
            ViewModel.StatusText = "Student work note added to this evaluation.";
        };
        noteWindow.Closed += (_, _) => _teacherNoteWindows.Remove(noteWindow);
        noteWindow.Activate();
    }

    private void RemoveStudentWork_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.RemoveSelectedStudentWorkItem();
    }

    private async void GenerateStudentFeedbackDraft_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.GenerateStudentFeedbackDraftWithEldeNorAsync();
    }

    private async void CopyStudentFeedbackDraft_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CopyStudentFeedbackDraftAsync();
    }

    /// <summary>
    /// This handler and `AcceptStudentFeedback_Click` both call `AcceptStudentFeedbackDraft`.
    /// </summary>
    private void UseDraftAsReviewedFeedback_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AcceptStudentFeedbackDraft();
    }

    private void AcceptStudentFeedback_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AcceptStudentFeedbackDraft();
    }

    private void RejectStudentFeedback_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.RejectStudentFeedbackDraft();
    }

    private async void CopyReviewedStudentFeedback_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CopyReviewedFeedbackToClipboardAsync();
    }

    private async void PreviewReviewedFeedback_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.PreviewReviewedFeedbackAsync();
    }

    private async void ExportReviewedFeedbackDocx_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ExportReviewedFeedbackDocxAsync();
    }

    private async void ResetReviewedFeedback_Click(object sender, RoutedEventArgs e)
    {
        // Cancel is the default button; the reset runs only on the Primary result.
        var dialog = new ContentDialog
        {
            Title = "Reset reviewed feedback?",
            Content = "Clear the teacher-reviewed feedback and reviewer note? The AI draft will be kept.",
            PrimaryButtonText = "Reset reviewed feedback",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            ViewModel.ResetReviewedFeedback();
        }
    }

    /// <summary>
    /// The event does not identify the item, so the item comes from the Context Manager view
    /// model's current selection. The drop counts only in "TeachingMaterialReview" mode and only
    /// when the pointer lands inside the review-target card.
    /// </summary>
    private void ContextItemDragService_DragCompleted(object? sender, ContextItemDragCompletedEventArgs e)
    {
        if (ViewModel.EvaluationMode != "TeachingMaterialReview")
            return;

        if (!IsPointInsideReviewTarget(e.PointerPosition))
            return;

        var contextManager = App.Services.GetRequiredService<ContextManagerViewModel>();
        if (contextManager.SelectedItem is null)
        {
            ViewModel.StatusText = "No Context Manager item was selected for review.";
            return;
        }

        ViewModel.AssignContextItemIdToReviewTarget(contextManager.SelectedItem.Id, "DropZone");
    }

    /// <summary>
    /// Maps the card's top-left corner into root coordinates through `TransformToVisual(null)`,
    /// builds a rectangle of the card's actual size, and tests the pointer against it. For example,
    /// a corner at (300,120) with size 400×200 contains (350,150) but not (750,150), because the
    /// right edge is at x = 700.
    /// </summary>
    private bool IsPointInsideReviewTarget(global::Windows.Foundation.Point windowPoint)
    {
        try
        {
            // If the transform or layout query throws, for example when the card is not in a live
            // visual tree, the catch below reports the point as outside.
            var transform = ReviewTargetCard.TransformToVisual(null);
            var topLeft = transform.TransformPoint(new global::Windows.Foundation.Point(0, 0));
            var bounds = new global::Windows.Foundation.Rect(
                topLeft.X,
                topLeft.Y,
                ReviewTargetCard.ActualWidth,
                ReviewTargetCard.ActualHeight);
            return bounds.Contains(windowPoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Slot buttons are expected to carry their slot as `DataContext`, and any other sender yields
    /// null.
    /// </summary>
    private static EvaluationContextSlot? ResolveSlot(object sender) =>
        (sender as FrameworkElement)?.DataContext as EvaluationContextSlot;
}

/*
 * Maps import placements and requested targets to view-model add targets, guesses default resource
 * types and segment roles from keywords, builds review text for material-projection results, and
 * turns context-menu clicks into view-model actions on the current selection. Scan targets are
 * pulled back to the default target when they point at evaluation, student work, or a classroom,
 * sequence or lesson scope with no active id. Delete and reprocess each ask for confirmation
 * through a ContentDialog before the view model acts. Audio items pass a candidate check, a file
 * check and a pipeline readiness check before the processing dialog opens, and each failure is
 * reported through the status text, a diagnostics entry and a fallback dialog. Most handlers read
 * ViewModel.SelectedItem at click time, so the outcome depends on what is selected when the menu
 * item fires.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Windows.Storage;
using Windows.System;
using Windows.UI.Text;
using ModelContextType = NorraVio.WinUI.Models.ContextSourceKind;
using ModelContextScopeKind = NorraVio.WinUI.Models.ContextScopeKind;
using ModelContextProcessingState = NorraVio.WinUI.Models.ContextProcessingState;
using UiColor = Windows.UI.Color;
using UiBrush = Microsoft.UI.Xaml.Media.Brush;
using NorraVio.WinUI.Services.Import;
using WinRT.Interop;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    /// <summary>
    /// Workspace uses the view model's default target, and each section placement looks its target
    /// up by a fixed lowercase section key. Any other placement value returns the caller's fallback
    /// unchanged.
    /// </summary>
    private ContextAddTarget ResolveTargetForPlacement(ImportedResourcePlacement placement, ContextAddTarget fallback)
        => placement switch
        {
            ImportedResourcePlacement.Workspace => ViewModel.GetDefaultAddTarget(),
            ImportedResourcePlacement.Classroom => ViewModel.GetAddTargetForSection("classroom"),
            ImportedResourcePlacement.Sequence => ViewModel.GetAddTargetForSection("sequence"),
            ImportedResourcePlacement.Lesson => ViewModel.GetAddTargetForSection("lesson"),
            ImportedResourcePlacement.Materials => ViewModel.GetAddTargetForSection("materials"),
            ImportedResourcePlacement.Evaluation => ViewModel.GetAddTargetForSection("evaluation"),
            _ => fallback
        };

    /// <summary>
    /// Returns the default add target instead of the requested one when the request cannot be
    /// honoured. That is the case for any evaluation scope, any target whose text looks like a
    /// student-work route, and a classroom, sequence or lesson scope whose matching active id is
    /// blank. For example, a Lesson-scope target while ActiveLessonId is empty falls back to the
    /// default.
    /// </summary>
    private ContextAddTarget ResolveSafeScanTarget(ContextAddTarget requestedTarget)
    {
        // Because && binds tighter than ||, each scope test here is paired only with its own
        // active-id check.
        if (requestedTarget.ScopeKind == ContextScopeKind.Evaluation ||
            ContainsStudentWorkRoute(requestedTarget) ||
            requestedTarget.ScopeKind == ContextScopeKind.Classroom && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId) ||
            requestedTarget.ScopeKind == ContextScopeKind.Sequence && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId) ||
            requestedTarget.ScopeKind == ContextScopeKind.Lesson && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId))
        {
            return ViewModel.GetDefaultAddTarget();
        }

        return requestedTarget;
    }

    /// <summary>
    /// Case-insensitive substring test over the key, display name and rubric key joined with
    /// spaces. "Student-Work Samples" matches, but "studentwork" matches neither form.
    /// </summary>
    private static bool ContainsStudentWorkRoute(ContextAddTarget target)
    {
        var value = $"{target.Key} {target.DisplayName} {target.RubricKey}";
        return value.Contains("student work", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("student-work", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Roughly the reverse of ResolveTargetForPlacement. Material scope maps to the Materials
    /// placement, and any scope not listed becomes Workspace.
    /// </summary>
    private static ImportedResourcePlacement GetDefaultPlacement(ContextAddTarget target)
        => target.ScopeKind switch
        {
            ContextScopeKind.Classroom => ImportedResourcePlacement.Classroom,
            ContextScopeKind.Sequence => ImportedResourcePlacement.Sequence,
            ContextScopeKind.Lesson => ImportedResourcePlacement.Lesson,
            ContextScopeKind.Material => ImportedResourcePlacement.Materials,
            ContextScopeKind.Evaluation => ImportedResourcePlacement.Evaluation,
            _ => ImportedResourcePlacement.Workspace
        };

    /// <summary>
    /// The first keyword found decides the type, so the order of checks matters. "rubric standards"
    /// gives Rubric because rubric is tested before standard, and "assessment standard" gives
    /// AssessmentStandard because standard is tested before assessment. Text with no keyword gives
    /// Source.
    /// </summary>
    private static ImportedResourceType GetDefaultResourceType(ContextAddTarget target)
    {
        // The text is lower-cased here and every comparison below also ignores case, so either one
        // alone would give the same matches.
        var value = $"{target.Key} {target.DisplayName} {target.RubricKey}".ToLowerInvariant();
        if (value.Contains("student work", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("student-work", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.StudentWork;
        }

        if (value.Contains("rubric", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Rubric;
        }

        if (value.Contains("standard", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.AssessmentStandard;
        }

        if (value.Contains("solution", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("expectation", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.SolutionOrExpectation;
        }

        if (value.Contains("assessment", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("assignment", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.AssessmentTemplate;
        }

        if (value.Contains("curriculum", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("curricula", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Curriculum;
        }

        if (value.Contains("activity", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Activity;
        }

        if (value.Contains("background", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("general notes", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.BackgroundInformation;
        }

        return ImportedResourceType.Source;
    }

    /// <summary>
    /// Adds TextBlocks to the review panel in one of three shapes. A privacy skip shows only the
    /// result message. When nothing was attempted and neither a student page nor solutions were
    /// detected, a fixed notice is shown. Otherwise it shows the message, then a preview for each
    /// part that was found, then the confidence with two decimals in invariant culture (0.8 becomes
    /// "0.80").
    /// </summary>
    private static void AddProjectionReview(
        StackPanel content,
        ImportedActivityMaterialProjectionResult projectionResult)
    {
        if (projectionResult.SkippedForPrivacy)
        {
            content.Children.Add(CreateReviewLine("Material projection", projectionResult.Message));
            return;
        }

        if (!projectionResult.ProjectionAttempted &&
            !projectionResult.Detection.HasStudentPage &&
            !projectionResult.Detection.HasSolutions)
        {
            content.Children.Add(CreateReviewLine("Material projection", "No activity/solution structure detected."));
            return;
        }

        content.Children.Add(CreateReviewLine("Material projection", projectionResult.Message));

        if (projectionResult.Detection.HasStudentPage)
        {
            content.Children.Add(CreateReviewLine("Student Page preview", CreateReviewPreview(projectionResult.Detection.StudentPageText)));
        }

        if (projectionResult.Detection.HasSolutions)
        {
            content.Children.Add(CreateReviewLine("Solutions preview", CreateReviewPreview(projectionResult.Detection.SolutionText)));
        }

        content.Children.Add(CreateReviewLine(
            "Detection confidence",
            projectionResult.Detection.Confidence.ToString("0.00", CultureInfo.InvariantCulture)));
    }

    private static TextBlock CreateReviewLine(string label, string value)
        => new()
        {
            Text = $"{label}: {value}",
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// Splitting on null separators breaks on any whitespace, so runs of spaces and newlines
    /// collapse to single spaces. Text of exactly 700 characters is kept whole, while 1000
    /// characters become 700 plus "...", 703 in all.
    /// </summary>
    private static string CreateReviewPreview(string text)
    {
        var normalized = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= 700 ? normalized : normalized[..700] + "...";
    }

    /// <summary>
    /// Only the multi-word types get spaced labels; every other type shows its enum name as it
    /// stands.
    /// </summary>
    private static string FormatType(ImportedResourceType type)
        => type switch
        {
            ImportedResourceType.BackgroundInformation => "Background information",
            ImportedResourceType.StudentWork => "Student work",
            ImportedResourceType.AssessmentTemplate => "Assessment template",
            ImportedResourceType.SolutionOrExpectation => "Solution or expectation",
            ImportedResourceType.AssessmentStandard => "Assessment standard",
            _ => type.ToString()
        };

    private static string FormatPlacement(ImportedResourcePlacement placement)
        => placement == ImportedResourcePlacement.Materials
            ? "Materials"
            : placement.ToString();

    /// <summary>
    /// The menu handlers below pass straight to view-model methods that act on the currently
    /// selected item.
    /// </summary>
    private void IncludeContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IncludeSelectedItem();
    }

    private void UseOnlyContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UseOnlySelectedItem();
    }

    private void IgnoreContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IgnoreSelectedItem();
    }

    private async void PauseResumeContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.TogglePauseOrResumeSelectedItemAsync();
    }

    private void CreateMaterialsFromSourceContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CreateMaterialsFromSelectedSource();
    }

    /// <summary>
    /// Maps a segment role to the teacher picker index. Metadata and Exclude both become 3, and 3
    /// maps back to Exclude, so Metadata comes back as Exclude after a round trip. Roles that map
    /// to 0 come back as ContentSource.
    /// </summary>
    private static int ToTeacherRoleIndex(PreparedSegmentRole role)
        => role switch
        {
            PreparedSegmentRole.ExistingExercise => 1,
            PreparedSegmentRole.Solution => 2,
            PreparedSegmentRole.Metadata or PreparedSegmentRole.Exclude => 3,
            _ => 0
        };

    private static PreparedSegmentRole FromTeacherRoleIndex(int index)
        => index switch
        {
            1 => PreparedSegmentRole.ExistingExercise,
            2 => PreparedSegmentRole.Solution,
            3 => PreparedSegmentRole.Exclude,
            _ => PreparedSegmentRole.ContentSource
        };

    /// <summary>
    /// English and German keywords are matched as case-insensitive substrings, and the first match
    /// wins. "Exercise 3 solution" is proposed as Solution because solution keywords are checked
    /// first, and "examples" still matches "example".
    /// </summary>
    private static PreparedSegmentRole ProposePreparedSegmentRole(string text)
    {
        if (text.Contains("solution", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("lösung", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("answer key", StringComparison.OrdinalIgnoreCase))
        {
            return PreparedSegmentRole.Solution;
        }

        if (text.Contains("exercise", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("aufgabe", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("questions", StringComparison.OrdinalIgnoreCase))
        {
            return PreparedSegmentRole.ExistingExercise;
        }

        if (text.Contains("method", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("methode", StringComparison.OrdinalIgnoreCase))
        {
            return PreparedSegmentRole.MethodGuidance;
        }

        if (text.Contains("example", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("beispiel", StringComparison.OrdinalIgnoreCase))
        {
            return PreparedSegmentRole.Example;
        }

        return PreparedSegmentRole.ContentSource;
    }

    private void AddToWorksheetContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AddSelectedItemToCurrentWorksheet();
    }

    private void AttachToLessonPhaseContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AttachSelectedItemToCurrentLessonPhase();
    }

    private void CopyToContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Only updates the status text; nothing is copied or moved.
        ViewModel.StatusText = "Copy to another lesson/sequence is planned. Original items are not moved.";
    }

    private void RemoveContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.EjectSelectedItem();
    }

    private void UndoPendingRemoval_Click(object sender, RoutedEventArgs e)
    {
        // The item comes from the clicked Button's DataContext. Any other sender is ignored.
        if (sender is Button { DataContext: ContextItem item })
        {
            ViewModel.UndoPendingRemoval(item.Id);
        }
    }

    private async void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // A "Preserved audit" choice has already been applied inside the confirmation and returns
        // false, so it never reaches DeleteSelectedItem.
        if (await ConfirmDeleteSelectedItemAsync())
        {
            ViewModel.DeleteSelectedItem();
        }
    }

    private void RenameContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = ViewModel.SelectedItem;
        // Rename is only attempted when an item is selected; otherwise a localized status tells
        // the user to select one first.
        if (selectedItem is null)
        {
            ViewModel.StatusText = AppLocalizationService.Current.GetString("ContextManager.Status.SelectImageFirst");
            return;
        }

        RenameSelectedMaterialAsync();
    }

    private void DetailsContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedContextItemDetails("Details");
    }

    private async void ProcessContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Processing needs a selected item. OpenCropSelectionWindowAsync then routes audio
        // candidates to the audio dialog and everything else to image area selection.
        var item = ViewModel.SelectedItem;
        if (item is null)
        {
            ViewModel.StatusText = "Select an image first.";
            return;
        }

        await OpenCropSelectionWindowAsync(item);
    }

    private async void ReprocessContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ReprocessSelectedItemWithConfirmationAsync();
    }

    private async Task ReprocessSelectedItemWithConfirmationAsync()
    {
        // Order matters here: check the selection, then confirm, then reprocess. The confirmation
        // reads the same selected item.
        if (ViewModel.SelectedItem is null)
        {
            ViewModel.StatusText = AppLocalizationService.Current.GetString("ContextManager.Status.SelectItemFirst");
            return;
        }

        if (!await ConfirmTeacherReviewedReprocessAsync())
        {
            return;
        }

        await ViewModel.ReprocessSelectedItemAsync();
    }

    /// <summary>
    /// Opens Details only when the processed item is still the selected one (ids compared
    /// case-insensitively), is in the Processed state and has a non-blank transcript. If a
    /// transcript already existed before processing, the item opens only when the caller forces it.
    /// For example, hadTranscriptBeforeProcessing true with the flag left false returns without
    /// opening.
    /// </summary>
    private void OpenDetailsAfterSuccessfulTranscriptProcessing(
        ContextItem? item,
        bool hadTranscriptBeforeProcessing,
        bool openEvenIfTranscriptAlreadyExisted = false)
    {
        if (item is null ||
            ViewModel.SelectedItem is not { } selectedItem ||
            !string.Equals(item.Id, selectedItem.Id, StringComparison.OrdinalIgnoreCase) ||
            selectedItem.ProcessingState != ModelContextProcessingState.Processed ||
            string.IsNullOrWhiteSpace(selectedItem.TranscriptText) ||
            !openEvenIfTranscriptAlreadyExisted && hadTranscriptBeforeProcessing)
        {
            return;
        }

        OpenSelectedContextItemDetails("Details");
    }

    /// <summary>
    /// Audio candidates go to the audio dialog; everything else goes to the image area selection,
    /// which reports in the status when the item is no teacher-context image.
    /// </summary>
    private async Task OpenCropSelectionWindowAsync(ContextItem item)
    {
        if (NorraVio.WinUI.ViewModels.ContextManagerViewModel.IsTeacherContextAudioCandidate(item))
        {
            await OpenAudioProcessingDialogAsync(item, "ContextMenu:Details");
            return;
        }

        await OpenSelectedImageAreaProcessingAsync(item);
    }

    private async Task OpenAudioProcessingDialogAsync(ContextItem item, string commandSource)
    {
        // The checks run in order: audio candidate, file path present and existing on disk, then
        // pipeline readiness. Each failure ends the method before the dialog is created.
        if (!NorraVio.WinUI.ViewModels.ContextManagerViewModel.IsTeacherContextAudioCandidate(item))
        {
            await ShowAudioProcessingOpenFailureAsync(
                "Audio processing is available only for teacher-side WAV, MP3, M4A, FLAC, OGG, or WebM audio files.",
                item,
                commandSource,
                null,
                false);
            return;
        }

        if (string.IsNullOrWhiteSpace(item.FilePath) || !File.Exists(item.FilePath))
        {
            await ShowAudioProcessingOpenFailureAsync(
                "Audio processing could not be opened. Please check that the audio file still exists and try again.",
                item,
                commandSource,
                null,
                false);
            return;
        }

        // When the pipeline is not ready the method just returns; no further failure message is
        // shown from here.
        if (!await EnsureAudioPipelineReadyAsync())
        {
            return;
        }

        try
        {
            var dialog = new Views.Windows.AudioProcessingDialog(item.Id, item.FilePath, item.DisplayName, App.CurrentWindow);
            // The dialog calls this callback to run the actual processing with its status reporter
            // and cancellation token. The callback's return value tells the dialog whether
            // processing succeeded.
            var result = await dialog.ShowForProcessingAsync(async (processingResult, reportStatus, cancellationToken) =>
            {
                // Taken before processing, because ProcessTeacherAudioAsync may fill in
                // TranscriptText.
                var hadTranscriptBeforeProcessing = !string.IsNullOrWhiteSpace(item.TranscriptText);
                var succeeded = await ViewModel.ProcessTeacherAudioAsync(item, processingResult, reportStatus, cancellationToken);
                if (succeeded)
                {
                    try
                    {
                        OpenDetailsAfterSuccessfulTranscriptProcessing(
                            item,
                            hadTranscriptBeforeProcessing,
                            openEvenIfTranscriptAlreadyExisted: true);
                    }
                    catch (InvalidOperationException)
                    {
                        // A failure to open Details is reported but does not turn a successful
                        // transcription into a failure; the callback still returns true.
                        const string detailsRecovery = "Audio transcript was saved. Details could not be opened automatically; open Details manually from the item menu.";
                        ViewModel.StatusText = detailsRecovery;
                        reportStatus(detailsRecovery);
                    }
                }

                return succeeded;
            });

            // A null dialog result is treated as the user cancelling.
            if (result is null)
            {
                ViewModel.StatusText = "Audio processing canceled.";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            // Only the listed exception types get this fallback; any other exception propagates
            // out of the async method.
            await ShowAudioProcessingOpenFailureAsync(
                "Audio processing could not be opened. Please check that the file still exists and try again.",
                item,
                commandSource,
                ex,
                true);
        }
    }

    private async Task ShowAudioProcessingOpenFailureAsync(
        string message,
        ContextItem item,
        string commandSource,
        Exception? exception,
        bool fileExists)
    {
        // The status text and diagnostics entry are written before the dialog is attempted, so the
        // failure is recorded even if the dialog cannot be shown. The diagnostics entry carries a
        // new InvalidOperationException built from the message, not the exception that was passed
        // in.
        ViewModel.StatusText = message;
        ApplicationLifecycleDiagnostics.Write(
            "audio-processing-open-failed",
            details: $"[{nameof(ContextManagerPanel)}] item={item.Id}; type={item.SourceKind}",
            exception: new InvalidOperationException(message));

        try
        {
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.WrapWholeWords
            });
            content.Children.Add(new TextBlock
            {
                Text = "Expected text may still be saved later if a transcription backend is enabled.",
                TextWrapping = TextWrapping.WrapWholeWords,
                Opacity = 0.72
            });

            var dialog = new ContentDialog
            {
                Title = "Audio processing unavailable",
                Content = content,
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch
        {
            // Any failure while showing the dialog is swallowed, so reporting a failure never
            // throws to the caller.
            return;
        }
    }

    private async Task<bool> ConfirmTeacherReviewedReprocessAsync()
    {
        // No confirmation is needed unless the item is Processed and has a transcript that would
        // be replaced. With no selection the null-conditional comparison is not equal to
        // Processed, so this returns true.
        if (ViewModel.SelectedItem?.ProcessingState != ModelContextProcessingState.Processed ||
            string.IsNullOrWhiteSpace(ViewModel.SelectedItem.TranscriptText))
        {
            return true;
        }

        var dialog = new ContentDialog
        {
            Title = "Reprocess transcript?",
            Content = "Reprocessing will replace the existing transcript with a new one from the original file. Generated Context Explanation, generated method analysis, generated misconceptions, generated safety/scaffolding decision notes, and generated linked segment-tag suggestions linked to the replaced transcript will be marked historical and hidden from default active LLM/bundle use. Manual teacher/source findings and integrity-protected source facts will not be replaced. Previous transcript attempts are preserved.",
            PrimaryButtonText = "Reprocess",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Only the Primary "Reprocess" button confirms; Cancel or any other dismissal returns
        // false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Only Primary leads to a delete. The Secondary "Preserved audit" button, which is offered
    /// only for student work (direct evidence examples), keeps the item's row but ignores it for
    /// normal use, and returns false, so the caller does not delete it.
    /// </summary>
    private async Task<bool> ConfirmDeleteSelectedItemAsync()
    {
        // With no selection there is nothing to confirm, so the caller does not delete.
        if (ViewModel.SelectedItem is not { } item)
        {
            return false;
        }

        // Only student-work items get the three-line explanation and the extra Secondary button;
        // every other kind gets the localized prompt and no Secondary button.
        var isDirectEvidenceExample = item.SourceKind == ModelContextType.StudentWork;
        var dialog = new ContentDialog
        {
            Title = AppLocalizationService.Current.GetString("ContextManager.Delete.Title"),
            Content = isDirectEvidenceExample
                ? new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Delete will use the normal removal path and remove this direct evidence example from active context.",
                            TextWrapping = TextWrapping.WrapWholeWords
                        },
                        new TextBlock
                        {
                            Text = "Preserved audit will hide it from normal use while keeping the row with an audit reason. Restore may return it to review when its source binding is still healthy."
                        },
                        new TextBlock
                        {
                            Text = "Original source file: protected and not deleted."
                        }
                    }
                }
                : new TextBlock
                {
                    Text = AppLocalizationService.Current.Format("ContextManager.Delete.Prompt", item.DisplayName),
                    TextWrapping = TextWrapping.WrapWholeWords
                },
            PrimaryButtonText = isDirectEvidenceExample
                ? "Delete Normally"
                : AppLocalizationService.Current.GetString("ContextManager.Action.Delete"),
            SecondaryButtonText = isDirectEvidenceExample ? "Preserved audit" : null,
            CloseButtonText = AppLocalizationService.Current.GetString("ContextManager.Action.Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            // Ignoring the item here is the whole "Preserved audit" action. Returning false stops
            // the caller from also deleting it.
            ViewModel.IgnoreSelectedItem();
            return false;
        }

        return result == ContentDialogResult.Primary;
    }

    private void HideActiveDetailFlyout()
    {
        // The field is cleared after hiding, so a second call does nothing until another element
        // is tracked.
        if (_activeDetailFlyoutElement is null)
        {
            return;
        }

        FlyoutBase.GetAttachedFlyout(_activeDetailFlyoutElement)?.Hide();
        _activeDetailFlyoutElement = null;
    }

    private static T? ResolveCommandParameter<T>(object sender) where T : class
    {
        // DataContext is checked first, so a MenuFlyoutItem, which is also a FrameworkElement,
        // yields its DataContext when that is a T and falls back to CommandParameter only when it
        // is not.
        return sender switch
        {
            FrameworkElement { DataContext: T parameter } => parameter,
            MenuFlyoutItem { CommandParameter: T parameter } => parameter,
            _ => null
        };
    }

    /// <summary>
    /// Tag takes precedence over DataContext when both hold a SessionDraftItem.
    /// </summary>
    private static SessionDraftItem? ResolveDraftFromSender(object sender)
        => sender switch
        {
            FrameworkElement { Tag: SessionDraftItem draft } => draft,
            FrameworkElement { DataContext: SessionDraftItem draft } => draft,
            _ => null
        };
}

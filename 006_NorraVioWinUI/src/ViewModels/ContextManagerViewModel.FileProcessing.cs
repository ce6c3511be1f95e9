/*
 * Copies a selected context item into the open worksheet or lesson phase, and brings teacher
 * context files to a state where their text can be used in an AI prompt. Adding to a worksheet
 * appends a section, and attaching to a phase appends an attachment; in both cases the whole list
 * is written back through its repository. TryProcessItemForPromptAsync decides whether an item can
 * join the prompt and returns a user-facing reason when it cannot, running file processing only as
 * a last step. ProcessFileItemAsync wraps the core work so that the listed exception types leave
 * the item failed, saved and logged. The core routes audio to a dialog, images to media
 * transcription, .docx files with pending embedded images to image analysis, and everything else
 * to the file processing service, discarding results if the item changed while work was awaited.
 */
using System.Threading;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Each guard that fails sets StatusText and returns false before anything is written, so a
    /// false result means the worksheet is unchanged.
    /// </summary>
    public bool AddSelectedItemToCurrentWorksheet()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return false;
        }

        // The worksheet page must be active and an active worksheet id must be set; an id left
        // over while another page is open is refused.
        if (ActivePageTag != "worksheet"
            || string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveWorksheetId))
        {
            StatusText = "Open a worksheet first.";
            return false;
        }

        var worksheet = _worksheetRepository.GetById(_activeTeachingContextService.ActiveWorksheetId!);
        if (worksheet is null)
        {
            StatusText = "Open a worksheet first.";
            return false;
        }

        if (SelectedItem.IsMetadataOnly)
        {
            StatusText = "This item is metadata-only; contents are not available.";
            return false;
        }

        // The full list is loaded because ReplaceForWorksheet below rewrites every section of the
        // worksheet, not only the new one.
        var existingSections = _worksheetSectionRepository.GetByWorksheetId(worksheet.Id).ToList();
        var timestamp = DateTime.UtcNow;
        WorksheetSection section;

        // Teacher material becomes a section that points at the material by MaterialId and keeps
        // Content empty; other sources get their text copied into Content.
        if (SelectedItem.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            var materialId = ResolveMaterialId(SelectedItem);
            if (string.IsNullOrWhiteSpace(materialId))
            {
                StatusText = "Saved material could not be found.";
                return false;
            }

            var material = _materialRepository.GetById(materialId!);
            if (material is null)
            {
                StatusText = "Saved material could not be found.";
                return false;
            }

            // SortOrder is the count of sections already present, so with three existing sections
            // the new one gets 3 and is appended as the last entry of the list that is saved.
            section = new WorksheetSection
            {
                Id = Guid.NewGuid().ToString("N"),
                WorksheetId = worksheet.Id,
                SortOrder = existingSections.Count,
                SectionType = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Reference"),
                Title = FirstNonEmpty(material.Title, "Untitled material"),
                Content = string.Empty,
                MaterialId = material.Id,
                SolutionReferenceId = ResolveMaterialSolutionReferenceId(material.Id),
                CreatedAt = timestamp,
                UpdatedAt = timestamp
            };
        }
        else
        {
            // A transcript is used only when the item is not flagged for teacher review, and extracted
            // text takes priority over it. When every source here is blank, the add is refused.
            var content = FirstNonEmpty(
                SelectedItem.ExtractedText,
                !SelectedItem.RequiresTeacherReview ? SelectedItem.TranscriptText : null,
                SelectedItem.ExtractedPreview,
                SelectedItem.Summary);
            if (string.IsNullOrWhiteSpace(content))
            {
                StatusText = "This item is metadata-only; contents are not available.";
                return false;
            }

            section = new WorksheetSection
            {
                Id = Guid.NewGuid().ToString("N"),
                WorksheetId = worksheet.Id,
                SortOrder = existingSections.Count,
                SectionType = "Reference",
                Title = FirstNonEmpty(SelectedItem.DisplayName, "Context reference"),
                Content = content,
                CreatedAt = timestamp,
                UpdatedAt = timestamp
            };
        }

        // The new section is stored first and the context manager service is notified only after
        // the replace has run.
        existingSections.Add(section);
        _worksheetSectionRepository.ReplaceForWorksheet(worksheet.Id, existingSections);
        _contextManagerService.NotifyWorksheetSectionAdded(worksheet.Id, section);
        StatusText = "Added to current worksheet.";
        return true;
    }

    /// <summary>
    /// Needs the lesson page with an active lesson and phase, a teacher material whose id resolves,
    /// the phase among that lesson's plan items, and no existing attachment of the same material;
    /// each failed check sets StatusText and returns false.
    /// </summary>
    public bool AttachSelectedItemToCurrentLessonPhase()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return false;
        }

        if (ActivePageTag != "lesson"
            || string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId))
        {
            StatusText = "Open a lesson first.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonPlanItemId))
        {
            StatusText = "Select a lesson phase first.";
            return false;
        }

        if (SelectedItem.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            StatusText = "Only saved NorraVio materials can be attached in this pass.";
            return false;
        }

        var materialId = ResolveMaterialId(SelectedItem);
        if (string.IsNullOrWhiteSpace(materialId) || _materialRepository.GetById(materialId!) is null)
        {
            StatusText = "Saved material could not be found.";
            return false;
        }

        var phaseId = _activeTeachingContextService.ActiveLessonPlanItemId!;
        // The phase is looked up only among the active lesson's plan items, ignoring case, so a
        // phase id from another lesson counts as no phase selected.
        var lessonPlanItem = _lessonPlanItemRepository
            .GetByLessonId(_activeTeachingContextService.ActiveLessonId!)
            .FirstOrDefault(item => string.Equals(item.Id, phaseId, StringComparison.OrdinalIgnoreCase));
        if (lessonPlanItem is null)
        {
            StatusText = "Select a lesson phase first.";
            return false;
        }

        var attachments = _lessonPlanItemMaterialRepository.GetByLessonPlanItemId(lessonPlanItem.Id).ToList();
        // Material ids are compared ignoring case; attaching the same material twice is refused
        // instead of adding a second entry.
        if (attachments.Any(attachment => string.Equals(attachment.MaterialId, materialId, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText = "This material is already attached to the selected phase.";
            return false;
        }

        var timestamp = DateTime.UtcNow;
        // The initializer runs before Add, so SortOrder is the count before the new entry: with
        // two attachments it gets 2.
        attachments.Add(new LessonPlanItemMaterialAttachment
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonPlanItemId = lessonPlanItem.Id,
            MaterialId = materialId!,
            SortOrder = attachments.Count,
            CreatedAt = timestamp,
            UpdatedAt = timestamp
        });
        // The whole list, including the new attachment, replaces the phase's stored attachments.
        _lessonPlanItemMaterialRepository.ReplaceForLessonPlanItem(lessonPlanItem.Id, attachments);
        _contextManagerService.NotifyLessonPhaseMaterialAttached(lessonPlanItem.Id, materialId!);
        StatusText = "Material attached to lesson phase.";
        return true;
    }

    /// <summary>
    /// Returns null when the item needs nothing or must be skipped silently, and a message
    /// otherwise. Processing is attempted only when no earlier check applies, and the item is then
    /// checked again.
    /// </summary>
    public async Task<string?> TryProcessItemForPromptAsync(ContextItem item, CancellationToken cancellationToken = default)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return null;
        }

        // Paused, force-excluded, already readable items and items without a file path produce no
        // message.
        if (item.AvailabilityState == ContextAvailabilityState.Paused
            || item.UseMode == ContextUseMode.ForceExclude
            || IsPromptReadable(item)
            || string.IsNullOrWhiteSpace(item.FilePath))
        {
            return null;
        }

        // A transcript that is AI-generated or flagged for review but not yet prompt-ready is not
        // processed again; the message tells a rejected transcript apart from one still awaiting
        // review.
        if (!string.IsNullOrWhiteSpace(item.TranscriptText)
            && (item.RequiresTeacherReview || item.IsAiGeneratedTranscript)
            && !ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText))
        {
            return ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson)
                ? $"The transcript for \"{item.DisplayName}\" was rejected and was not included in classroom material generation."
                : $"This transcript has not been reviewed yet. Please review and accept it before using it for classroom material generation. Source: \"{item.DisplayName}\".";
        }

        // Images and audio are never processed from here, because their text has to come from a
        // reviewed transcript.
        if (IsTeacherContextMediaCandidate(item))
        {
            return $"The active context image \"{item.DisplayName}\" has not been processed yet. It was not included because no reviewed transcript is available.";
        }

        if (IsTeacherContextAudioCandidate(item))
        {
            return $"The active context audio \"{item.DisplayName}\" has not been processed yet. It was not included because no reviewed transcript is available.";
        }

        // A capability other than the default value for this path returns a message without
        // processing the file.
        var capability = _contextFileProcessingService.GetCapability(item.FilePath);
        if (capability != default)
        {
            return $"The active context file \"{item.DisplayName}\" has not been processed yet and was not included in the AI prompt.";
        }

        await ProcessFileItemAsync(item, cancellationToken);

        if (IsPromptReadable(item))
        {
            return null;
        }

        // When processing leaves the item unreadable, the item's own ProcessingMessage is given as
        // the reason, falling back to a fixed text.
        var reason = FirstNonEmpty(item.ProcessingMessage, "No usable text was extracted.");
        return $"The active context file \"{item.DisplayName}\" could not be processed and was excluded from the AI prompt. Reason: {reason}";
    }

    /// <summary>
    /// Checks run in this order: student work never counts, then deterministic document text, then
    /// a transcript. A non-blank transcript decides the result on its own, so summary and preview
    /// are not consulted even when the transcript is not ready. Finally, teacher material and notes
    /// pass with a summary or preview alone, while other kinds also need the Processed state: a
    /// file with only a Summary and state NotProcessed fails, but a Note with the same Summary
    /// passes.
    /// </summary>
    public static bool IsPromptReadable(ContextItem item)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(ContextDocumentText.DeterministicText(item)))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(item.TranscriptText))
        {
            return ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText)
                && !ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson);
        }

        return item.SourceKind is ContextSourceKind.TeacherMaterial or ContextSourceKind.Note
            ? !string.IsNullOrWhiteSpace(item.Summary) || !string.IsNullOrWhiteSpace(item.ExtractedPreview)
            : item.ProcessingState == ContextProcessingState.Processed
                && (!string.IsNullOrWhiteSpace(item.Summary) || !string.IsNullOrWhiteSpace(item.ExtractedPreview));
    }

    /// <summary>
    /// Excludes student work, metadata-only items, items LooksPrivateForImageTool flags, and items
    /// that are not prompt-readable.
    /// </summary>
    private static bool CanUseContextItemAsMaterialSource(ContextItem item)
        => item.SourceKind is not ContextSourceKind.StudentWork
            && !item.IsMetadataOnly
            && !LooksPrivateForImageTool(item)
            && IsPromptReadable(item);

    /// <summary>
    /// Uses the same four conditions as CanUseContextItemAsMaterialSource.
    /// </summary>
    private static bool CanPauseAsCompetingMaterialSource(ContextItem item)
        => item.SourceKind is not ContextSourceKind.StudentWork
            && !item.IsMetadataOnly
            && !LooksPrivateForImageTool(item)
            && IsPromptReadable(item);

    /// <summary>
    /// Items pending removal or excluded are skipped without logging. Only the listed exception
    /// types are caught; others propagate, while the finally block logs the final processing state
    /// in every case.
    /// </summary>
    private async Task ProcessFileItemAsync(ContextItem item, CancellationToken cancellationToken = default)
    {
        if (item.IsPendingRemoval || _contextManagerService.IsExcluded(item.Id))
        {
            return;
        }

        ApplicationLifecycleDiagnostics.Write("context-processing-started", item.Id);
        try
        {
            await ProcessFileItemCoreAsync(item, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException or OperationCanceledException)
        {
            // An exception can be thrown after the item already reached Processed, for example
            // when saving fails. The item goes back to Processing first so the failure transition
            // that follows starts from a state it can move out of.
            if (item.ProcessingState == ContextProcessingState.Processed)
            {
                ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Processing, "Completion persistence failed");
            }

            // ProcessedAt is cleared so a failed item does not keep the completion time of an
            // earlier run.
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            item.ProcessedAt = null;
            item.ProcessingMessage = ex is OperationCanceledException
                ? "Processing canceled. You can retry."
                : "Processing could not be completed or saved. Please retry.";
            StatusText = item.ProcessingMessage;
            ApplicationLifecycleDiagnostics.Write("context-processing-failed", item.Id, exception: ex);
            // Saving the failure state is best effort: a SqliteException here is only logged, so
            // the notifications that follow still run.
            try
            {
                _contextManagerService.PersistUpdatedItem(item);
            }
            catch (SqliteException persistenceException)
            {
                ApplicationLifecycleDiagnostics.Write("context-failure-state-save-failed", item.Id, exception: persistenceException);
            }

            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
        }
        finally
        {
            ApplicationLifecycleDiagnostics.Write(
                "context-processing-finished",
                item.Id,
                details: item.ProcessingState.ToString());
        }
    }

    /// <summary>
    /// StartProcessing must succeed before anything is changed. The in-progress message is saved
    /// and the view is notified before any slow work begins.
    /// </summary>
    private async Task ProcessFileItemCoreAsync(ContextItem item, CancellationToken cancellationToken = default)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            StatusText = "Student work is processed only inside Evaluation.";
            return;
        }

        var transcriptStart = ContextTranscriptTransitionService.StartProcessing(item);
        if (!transcriptStart.Success)
        {
            StatusText = transcriptStart.Message;
            return;
        }

        item.ProcessingMessage = "Processing file...";
        item.UpdatedAt = DateTime.UtcNow;
        _contextManagerService.PersistUpdatedItem(item);
        StatusText = "Processing file...";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();

        // Audio is not transcribed here. The item returns to NotProcessed with a message pointing
        // to the audio processing dialog, and the method stops.
        var isAudioCandidate = IsTeacherContextAudioCandidate(item);
        if (isAudioCandidate)
        {
            ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.NotProcessed, "Audio requires dedicated processing dialog");
            item.ProcessingMessage = "Open the audio processing dialog to transcribe this teacher-side audio material.";
            item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = item.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        // The item is already in Processing, so ProcessTeacherContextMediaItemAsync skips its own
        // start step. The request asks for detected text and a visual description, both marked as
        // AI-generated.
        if (IsTeacherContextMediaCandidate(item))
        {
            await ProcessTeacherContextMediaItemAsync(
                item,
                cancellationToken,
                request: new TeacherContextMediaTranscriptionRequest
                {
                    Mode = TeacherContextImageProcessingMode.Auto,
                    RequestedTeacherLanguage = ResolveTeacherContextImageLanguage(),
                    IncludeDetectedText = true,
                    IncludeVisualDescription = true,
                    MarkAsAiGenerated = true,
                    StrictVisualTranscription = true
                });
            return;
        }

        // This branch runs only for .docx files whose embedded-image metadata is pending or that
        // already have a transcript; other documents take the general path below.
        if (string.Equals(Path.GetExtension(item.FilePath), ".docx", StringComparison.OrdinalIgnoreCase)
            && (ContextDocumentMediaMetadata.IsPending(item.MetadataJson) || !string.IsNullOrWhiteSpace(item.TranscriptText)))
        {
            // The transcript and warnings on the resource are cleared so that only the output of
            // this analysis run is read afterwards.
            var resource = CreateImportedResourceFromContextItem(item);
            resource.TranscriptText = null;
            resource.Warnings.Clear();
            // UpdatedAt serves as a version stamp. If it changes while the analysis is awaited,
            // another update touched the item and this result is dropped.
            var mediaProcessingVersion = item.UpdatedAt;
            await DocxEmbeddedImageProcessingService.ProcessAsync(
                resource,
                _importedResourceStorageRouter,
                _teacherContextMediaTranscriptionService,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The result is also dropped if the item was removed or excluded, left Processing, or
            // now points at a different file path than the one analysed.
            if (item.IsPendingRemoval || _contextManagerService.IsExcluded(item.Id) || cancellationToken.IsCancellationRequested
                || item.ProcessingState != ContextProcessingState.Processing
                || item.UpdatedAt != mediaProcessingVersion
                || !string.Equals(item.FilePath, resource.OriginalFilePath, StringComparison.Ordinal))
            {
                return;
            }

            // Any transcript text is stored as a generated transcript tagged with its source
            // labels; an empty result marks the item Failed.
            if (!string.IsNullOrWhiteSpace(resource.TranscriptText))
            {
                ContextTranscriptTransitionService.CompleteGenerated(
                    item,
                    resource.TranscriptText,
                    DateTimeOffset.UtcNow,
                    "DocxEmbeddedImages",
                    "ImageAnalysis");
            }
            else
            {
                ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Failed, "Embedded image analysis returned no text");
            }

            // The pending flag stays set when there were warnings or no transcript, which lets the
            // .docx branch run again on the next attempt. The message lists the warnings joined by
            // spaces.
            item.MetadataJson = ContextDocumentMediaMetadata.SetPending(item.MetadataJson, resource.Warnings.Count > 0 || string.IsNullOrWhiteSpace(resource.TranscriptText));
            item.ProcessingMessage = "Document text remains available for generation. " + string.Join(" ", resource.Warnings);
            _contextManagerService.PersistUpdatedItemWithData(item);
            NotifyContextChanged();
            return;
        }

        // The service call can take a while, so the state checks below run only after it returns.
        var result = await _contextFileProcessingService.ProcessAsync(item.FilePath, cancellationToken);
        // The file can take a while to process. If the item left Processing or was removed or
        // excluded during that time, this result belongs to an older request and is discarded
        // without saving.
        if (item.ProcessingState != ContextProcessingState.Processing
            || item.IsPendingRemoval
            || _contextManagerService.IsExcluded(item.Id))
        {
            return;
        }

        item.ProcessingMessage = result.Message;
        item.UpdatedAt = DateTime.UtcNow;

        // Success alone is not enough: extracted text or a transcript must be non-blank.
        // Transcript fields are overwritten only when a new transcript arrives, so an earlier
        // transcript survives a text-only result.
        var hasContent = !string.IsNullOrWhiteSpace(result.ExtractedText)
            || !string.IsNullOrWhiteSpace(result.TranscriptText);
        if (result.Success && hasContent)
        {
            item.ExtractedText = result.ExtractedText;
            if (!string.IsNullOrWhiteSpace(result.TranscriptText))
            {
                item.TranscriptText = result.TranscriptText;
                item.IsAiGeneratedTranscript = result.IsAiGenerated;
                item.RequiresTeacherReview = result.RequiresTeacherReview;
            }
            item.ExtractedPreview = result.Preview;
            item.Summary = result.Preview;
            item.TokenEstimate = result.TokenEstimate;
            // DescriptionLine1 is changed only for a metadata-only result that has a type label;
            // otherwise it keeps its value.
            item.DescriptionLine1 = result.IsMetadataOnly && !string.IsNullOrWhiteSpace(result.FileTypeLabel)
                ? $"{result.FileTypeLabel} - Metadata only"
                : item.DescriptionLine1;
            // An OCR warning combined with no extracted text, meaning the content came only from a
            // transcript, labels the item as needing OCR.
            if (result.Warnings.Any(warning => warning.Contains("OCR", StringComparison.OrdinalIgnoreCase))
                && string.IsNullOrWhiteSpace(item.ExtractedText))
            {
                item.DescriptionLine1 = $"{GetFileTypeLabel(item)} - OCR required";
            }
        }
        else if (result.IsUnsupportedFileType)
        {
            // Unsupported types and files that need a vision provider go back to NotProcessed
            // instead of Failed.
            ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.NotProcessed, "Unsupported file type");
        }
        else if (result.RequiresVisionProvider)
        {
            item.DescriptionLine1 = $"{GetFileTypeLabel(item)} - Not processed";
            ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.NotProcessed, "Vision provider required");
        }
        else
        {
            if (result.Warnings.Any(warning => warning.Contains("OCR", StringComparison.OrdinalIgnoreCase)))
            {
                item.DescriptionLine1 = $"{GetFileTypeLabel(item)} - OCR required";
            }

            ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Failed, "File processing failed");
        }

        // Extracted data is saved first. If that save reports false, the item is marked failed and
        // never reaches Processed.
        if (!_contextManagerService.PersistUpdatedItemWithData(item))
        {
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            item.ProcessedAt = null;
            item.ProcessingMessage = "Extracted text could not be saved in full. This file is not ready for generation. Try a smaller document.";
        }
        else if (result.Success && IsPromptReadable(item) && item.ProcessingState == ContextProcessingState.Processing)
        {
            ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Processed, "Usable file text persisted");
            item.ProcessedAt = DateTime.UtcNow;
        }
        // A successful metadata-only result shows an info message; otherwise the item's message is
        // used, falling back to the result message.
        StatusText = result.Success && result.IsMetadataOnly ? "This file is available as info only." : item.ProcessingMessage ?? result.Message;
        // This second save stores the state and timestamps set after the data save above.
        _contextManagerService.PersistUpdatedItem(item);
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
    }

    /// <summary>
    /// Skips items pending removal or excluded, starts processing only when the item is not already
    /// in Processing, then runs the core work. Failure handling follows ProcessFileItemAsync with
    /// image-specific messages and log names, but there is no final log entry here.
    /// </summary>
    private async Task ProcessTeacherContextMediaItemAsync(
        ContextItem item,
        CancellationToken cancellationToken,
        TeacherContextMediaTranscriptionRequest? request = null,
        bool allowProjection = true,
        string? successStatus = null)
    {
        if (item.IsPendingRemoval || _contextManagerService.IsExcluded(item.Id))
        {
            return;
        }

        // Callers that already set the item to Processing, such as ProcessFileItemCoreAsync, skip the
        // second start so the transition runs only once.
        if (item.ProcessingState != ContextProcessingState.Processing)
        {
            var transcriptStart = ContextTranscriptTransitionService.StartProcessing(item);
            if (!transcriptStart.Success)
            {
                StatusText = transcriptStart.Message;
                return;
            }

            item.ProcessingMessage = "Processing image...";
            _contextManagerService.PersistUpdatedItem(item);
            RaiseSelectionPropertiesChanged();
        }

        try
        {
            await ProcessTeacherContextMediaCoreAsync(item, cancellationToken, request, allowProjection, successStatus);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException or OperationCanceledException)
        {
            // This follows the same rule as the file path above. A Processed state that could not
            // be saved is reset to Processing before the item is marked failed.
            if (item.ProcessingState == ContextProcessingState.Processed)
            {
                ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Processing, "Image completion failed");
            }

            // As in the file path, ProcessedAt is cleared and the failure state is saved on a
            // best-effort basis.
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            item.ProcessedAt = null;
            item.ProcessingMessage = ex is OperationCanceledException
                ? "Image processing canceled. You can retry Process."
                : "Image processing could not be completed or saved. Try Reprocess.";
            StatusText = item.ProcessingMessage;
            ApplicationLifecycleDiagnostics.Write("image-processing-failed", item.Id, exception: ex);
            try
            {
                _contextManagerService.PersistUpdatedItem(item);
            }
            catch (SqliteException persistenceException)
            {
                ApplicationLifecycleDiagnostics.Write("image-failure-state-save-failed", item.Id, exception: persistenceException);
            }

            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
        }
    }
}

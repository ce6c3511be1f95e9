/*
 * Runs per-item actions for a context manager. It turns a selected image area or an audio file
 * into an AI transcript, switches items between paused, active, included and excluded, opens
 * Materials with one chosen source, renames saved materials, and creates a material from a context
 * item. Most actions follow the same path: look the item up in `_items`, validate it, move it
 * through a transition service, persist it through `_contextManagerService`, set `StatusText`,
 * then raise the selection property changes and `NotifyContextChanged`. Processing actions call
 * `StartProcessing` before any other change. On failure they either restore a ready state or mark
 * the item failed.
 */
using System.Text.Json;
using NorraVio.Models;
using NorraVio.Repositories;
using Material = NorraVio.Models.Material;
using MaterialPart = NorraVio.Models.MaterialPart;
using NorraVio.Security.Entitlements;
using NorraVio.Services;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true only when a generated transcript for the cropped area was committed. Every
    /// false return first sets `StatusText`. Once processing has started, each false return also
    /// reverts or fails the item's state and persists it. When `appendToCurrentBatchTranscript` is
    /// set, the new section is appended to the current transcript, so several areas can be
    /// processed in a row into one transcript.
    /// </summary>
    private async Task<bool> ProcessTeacherImageAreaCoreAsync(
        ContextItem item,
        ImageCropSelectionResult selection,
        CancellationToken cancellationToken = default,
        bool appendToCurrentBatchTranscript = false)
    {
        // Prefers the instance held in `_items`, matched case-insensitively by id, so the changes
        // below land on the listed object. The passed item is used only when no match exists.
        var targetItem = _items.FirstOrDefault(existing => string.Equals(existing.Id, item.Id, StringComparison.OrdinalIgnoreCase)) ?? item;
        SelectItem(targetItem);
        if (!IsTeacherContextImageCropCandidate(targetItem))
        {
            // Student work and items that look private get a different message from items that
            // merely have the wrong format. Both cases are rejected before any state change.
            StatusText = targetItem.SourceKind == ContextSourceKind.StudentWork || LooksPrivateForImageTool(targetItem)
                ? "Process is not available for student work or private images."
                : "This action needs a PNG, JPEG, or WebP teacher-context image.";
            return false;
        }

        // Both sides must be at least 10 pixels. For example, a 9×400 selection is rejected and
        // the item's state is left untouched.
        if (selection.Width < 10u ||
            selection.Height < 10u)
        {
            StatusText = "Select a larger area before processing.";
            return false;
        }

        // The transcript transition service must allow processing to start. If it refuses, nothing
        // has been persisted and the item is returned as it was.
        var startTransition = ContextTranscriptTransitionService.StartProcessing(targetItem);
        if (!startTransition.Success)
        {
            StatusText = startTransition.Message;
            return false;
        }

        // The progress message is persisted and announced before the first await, so the UI shows
        // that work is in progress while the crop and transcription run.
        targetItem.ProcessingMessage = "Processing selected area...";
        targetItem.UpdatedAt = DateTime.UtcNow;
        _contextManagerService.PersistUpdatedItem(targetItem);
        StatusText = "Processing selected area...";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();

        // Treated as a failure both when the crop reports an error and when it reports success but
        // gives no file path.
        var crop = await _imageCropArtifactService.CreateCropAsync(selection, cancellationToken);
        if (!crop.Success || string.IsNullOrWhiteSpace(crop.FilePath))
        {
            // Reverts to `ReadyWithReviewedTranscript` when the item already has transcript text,
            // otherwise to `ReadyForWork`, so an earlier transcript is not lost by a failed crop.
            // The result of `TryTransition` is not checked.
            ContextProcessingTransitionService.TryTransition(
                targetItem,
                string.IsNullOrWhiteSpace(targetItem.TranscriptText)
                    ? ContextProcessingState.ReadyForWork
                    : ContextProcessingState.ReadyWithReviewedTranscript,
                "Selected-area crop preparation failed");
            targetItem.ProcessingMessage = crop.Message ?? "Selected area could not be prepared.";
            targetItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = targetItem.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }

        // Starts from a copy of the item's resource data, then points it at the crop file. The id
        // is made unique per call, for example "item42-crop-" followed by 32 hex digits. The
        // inherited text and warnings are cleared so the transcription sees only the cropped
        // image.
        var cropResource = CreateImportedResourceFromContextItem(targetItem);
        cropResource.Id = $"{targetItem.Id}-crop-{Guid.NewGuid():N}";
        cropResource.OriginalFileName = Path.GetFileName(crop.FilePath);
        cropResource.OriginalFilePath = crop.FilePath;
        cropResource.Kind = ImportedResourceKind.Image;
        cropResource.ExtractedText = null;
        cropResource.TranscriptText = null;
        cropResource.Warnings.Clear();

        // Passes both the crop size and the original image size, so the service knows the image is
        // a part of a larger picture. The review warning is attached to the result.
        var extraction = await _teacherContextMediaTranscriptionService.TranscribeAsync(
            cropResource,
            PrepareTeacherContextImageRequest(
                new TeacherContextMediaTranscriptionRequest
                {
                    Mode = TeacherContextImageProcessingMode.Auto,
                    Method = "TeacherContextImageCropAutoProcess",
                    RequestedTeacherLanguage = ResolveTeacherContextImageLanguage(),
                    IncludeDetectedText = true,
                    IncludeVisualDescription = true,
                    MarkAsAiGenerated = true,
                    StrictVisualTranscription = true,
                    IsSelectedCrop = true,
                    CropPixelWidth = selection.Width,
                    CropPixelHeight = selection.Height,
                    OriginalPixelWidth = selection.OriginalPixelWidth,
                    OriginalPixelHeight = selection.OriginalPixelHeight,
                    ReviewWarning = "This selected area was processed by AI and should be reviewed before classroom use."
                }),
            cancellationToken);
        // The extraction is tied to the context item's id rather than the temporary crop id before
        // it is stored on the crop resource.
        extraction.ResourceId = targetItem.Id;
        cropResource.Extractions.Add(extraction);
        // Raw warnings are mapped to teacher-facing text, and blanks are dropped. Case-insensitive
        // duplicates are removed, so "Text guessed" and "text guessed" appear once, in the
        // spelling that came first.
        var warnings = extraction.Warnings
            .Select(ToTeacherFacingImageWarning)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Empty or whitespace-only output counts as a failure. The item is restored to a ready
        // state in the same way as a crop failure, and the message is either the joined warnings
        // or a generic text.
        if (string.IsNullOrWhiteSpace(extraction.ResultText))
        {
            ContextProcessingTransitionService.TryTransition(
                targetItem,
                string.IsNullOrWhiteSpace(targetItem.TranscriptText)
                    ? ContextProcessingState.ReadyForWork
                    : ContextProcessingState.ReadyWithReviewedTranscript,
                "Selected-area processing returned no text");
            targetItem.ProcessingMessage = warnings.Count == 0
                ? "Selected area could not be processed."
                : string.Join(" ", warnings);
            targetItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = targetItem.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }

        // The previous review status is read before the transcript changes and is handed to
        // `CompleteGenerated` with the new text.
        var sectionText = BuildSelectedAreaTranscriptSection(selection, extraction.ResultText, warnings);
        var previousReviewStatus = ContextTranscriptReviewMetadata.GetReviewStatus(
            targetItem.MetadataJson,
            targetItem.TranscriptText);
        // This decision label is used only in the diagnostic text appended further down.
        var transcriptReplacementDecision = appendToCurrentBatchTranscript
            ? "AppendWithinCurrentProcessAreasBatch"
            : "ReplaceActiveTranscript";
        // Append mode adds the new section to the existing transcript. Otherwise the section is
        // passed through `ReplaceTranscriptWithGeneratedResult` and the result is handed to
        // `CompleteGenerated`.
        var combinedTranscript = appendToCurrentBatchTranscript
            ? AppendTranscriptSection(targetItem.TranscriptText, sectionText)
            : ReplaceTranscriptWithGeneratedResult(sectionText);
        var transition = ContextTranscriptTransitionService.CompleteGenerated(
            targetItem,
            combinedTranscript,
            DateTimeOffset.UtcNow,
            "Crop",
            "Auto",
            previousReviewStatus);
        // If the completion transition is refused, the item is marked as failed rather than
        // restored to a ready state, and the refusal message becomes its processing message.
        if (!transition.Success)
        {
            ContextTranscriptTransitionService.MarkProcessingFailed(targetItem, DateTimeOffset.UtcNow);
            targetItem.ProcessingMessage = transition.Message;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = transition.Message;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }

        // The preview and summary show only the new section, cut to 500 characters, even when the
        // full transcript holds earlier sections.
        targetItem.ExtractedPreview = CreatePreview(sectionText, 500);
        targetItem.Summary = targetItem.ExtractedPreview;
        // Roughly four characters per token, with a minimum of 1. The item's transcript length is
        // used when it is not null, otherwise the raw result length. For example, 2,000 characters
        // give 500 and 3 characters give 1.
        targetItem.TokenEstimate = Math.Max(1, (targetItem.TranscriptText?.Length ?? extraction.ResultText.Length) / 4);
        targetItem.DescriptionLine1 = $"{GetFileTypeLabel(targetItem)} - AI selected area";
        targetItem.ProcessingMessage = warnings.Count == 0
            ? "Selected area processed. Review required."
            : string.Join(" ", warnings);
        // Appends a diagnostic record of the replace-or-append decision, the previous review
        // status, the new transcript length and the selected area's metadata, label and order.
        targetItem.ProcessingMessage = AppendProcessingDiagnostic(
            targetItem.ProcessingMessage,
            $"TranscriptReplacementDecision={transcriptReplacementDecision}; " +
            $"PreviousReviewStatus={previousReviewStatus}; " +
            $"NewTranscriptLength={targetItem.TranscriptText?.Length ?? 0}; " +
            $"SelectedAreaMetadata={selection.ToMetadataText()}; " +
            "OcrMode=Auto; " +
            $"SelectedAreaLabel={selection.SegmentLabel}; " +
            $"SelectedAreaOrder={selection.AreaNumber}"
        );
        // Both the item's data and its updated item record are persisted.
        _contextManagerService.PersistContextItemData(targetItem);
        _contextManagerService.PersistUpdatedItem(targetItem);
        // A warning containing "guessed" takes priority over one containing "cropping". Without
        // either, the plain review-required message is shown.
        StatusText = warnings.Any(warning => warning.Contains("guessed", StringComparison.OrdinalIgnoreCase))
            ? "Selected area processed. Review required. Some parts may be guessed. Please check the image."
            : warnings.Any(warning => warning.Contains("cropping", StringComparison.OrdinalIgnoreCase))
                ? "Selected area processed. Review required. Tip: use Process to read one section or column at a time."
                : "Selected area processed. Review required.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
        return true;
    }

    /// <summary>
    /// Transcribes the item's audio file through the audio transcription service and stores the
    /// merged transcript on the item. Status text goes to `StatusText` and to the optional dialog
    /// callback, and each outcome is traced under one attempt id. Returns true only when the
    /// completion transition succeeds and the item is persisted.
    /// </summary>
    public async Task<bool> ProcessTeacherAudioAsync(
        ContextItem item,
        AudioProcessingDialogResult request,
        Action<string>? reportDialogStatus = null,
        CancellationToken cancellationToken = default)
    {
        // Reuses the caller's attempt id when one is given, otherwise creates a 32-hex-digit id.
        // This id is appended to status messages and used for every trace entry of this run.
        var attemptId = string.IsNullOrWhiteSpace(request.AttemptId) ? Guid.NewGuid().ToString("N") : request.AttemptId;
        var targetItem = _items.FirstOrDefault(existing => string.Equals(existing.Id, item.Id, StringComparison.OrdinalIgnoreCase)) ?? item;
        SelectItem(targetItem);
        // An item without a file path is rejected just like an unsupported or private item. Both
        // cases are traced with the reason "notTeacherAudioCandidate".
        if (!IsTeacherContextAudioCandidate(targetItem) || string.IsNullOrWhiteSpace(targetItem.FilePath))
        {
            StatusText = targetItem.SourceKind == ContextSourceKind.StudentWork || LooksPrivateForImageTool(targetItem)
                ? "Audio transcription is not available for student work or private audio in Context Manager."
                : "This action needs a supported teacher-side audio file.";
            // The attempt id is appended after the message is chosen, so both messages carry it.
            StatusText = $"{StatusText} Attempt id: {attemptId}";
            reportDialogStatus?.Invoke(StatusText);
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-dialog-processing-failed", new Dictionary<string, string?>
            {
                ["reason"] = "notTeacherAudioCandidate",
                ["contextItemId"] = targetItem.Id,
                ["sourceKind"] = targetItem.SourceKind.ToString()
            }, cancellationToken);
            return false;
        }

        // Only the exception types filtered below are turned into a canceled or failed state. Any
        // other exception propagates with the item left in its processing state.
        try
        {
            // A refused start returns before anything is persisted or traced as started.
            var startTransition = ContextTranscriptTransitionService.StartProcessing(targetItem);
            if (!startTransition.Success)
            {
                StatusText = startTransition.Message;
                reportDialogStatus?.Invoke(StatusText);
                return false;
            }

            targetItem.ProcessingMessage = $"Preparing audio... Attempt id: {attemptId}";
            targetItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = targetItem.ProcessingMessage;
            reportDialogStatus?.Invoke(StatusText);
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            // Traces whether the source file exists and its size before transcription begins, to
            // help match a later failure to a missing or empty file.
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-dialog-processing-started", new Dictionary<string, string?>
            {
                ["contextItemId"] = targetItem.Id,
                ["sourceFileName"] = Path.GetFileName(targetItem.FilePath),
                ["fileExists"] = File.Exists(targetItem.FilePath).ToString(),
                ["fileSizeBytes"] = TryGetFileSize(targetItem.FilePath)?.ToString()
            }, cancellationToken);
            // The progress callback appends the attempt id only when the message lacks one. It
            // updates the in-memory message and the status but does not persist them.
            var result = await _teacherContextAudioTranscriptionService.ProcessAsync(
                targetItem.Id,
                targetItem.FilePath,
                targetItem.DisplayName,
                request,
                message =>
                {
                    var statusMessage = message.Contains("Attempt id:", StringComparison.OrdinalIgnoreCase)
                        ? message
                        : $"{message} Attempt id: {attemptId}";
                    targetItem.ProcessingMessage = statusMessage;
                    StatusText = statusMessage;
                    reportDialogStatus?.Invoke(statusMessage);
                },
                cancellationToken);

            // Preview, summary and token estimate come from the merged transcript. The estimate is
            // about four characters per token with a minimum of 1, for example 10,000 characters
            // give 2,500.
            targetItem.ExtractedPreview = CreatePreview(result.MergedTranscript, 500);
            targetItem.Summary = targetItem.ExtractedPreview;
            targetItem.TokenEstimate = Math.Max(1, result.MergedTranscript.Length / 4);
            targetItem.DescriptionLine1 = $"{GetFileTypeLabel(targetItem)} - AI transcript";
            // A warning containing "incomplete" switches both the stored message and the final
            // status to the partial-success wording. Warnings are deduplicated case-insensitively
            // before they are joined.
            var hasIncompleteWarning = result.Warnings.Any(warning => warning.Contains("incomplete", StringComparison.OrdinalIgnoreCase));
            targetItem.ProcessingMessage = result.Warnings.Count == 0
                ? "Audio transcription complete. Review required."
                : hasIncompleteWarning
                    ? $"Audio transcription incomplete. Some chunks failed. {string.Join(" ", result.Warnings.Distinct(StringComparer.OrdinalIgnoreCase))}"
                    : $"Audio transcription complete. {string.Join(" ", result.Warnings.Distinct(StringComparer.OrdinalIgnoreCase))}";
            // Replaces the item's whole `MetadataJson` with a single transcription record,
            // including chunk and segment counts and the attempt id.
            targetItem.MetadataJson = JsonSerializer.Serialize(new
            {
                transcription = new
                {
                    sourceContextItemId = result.SourceContextItemId,
                    sourceAudioFileName = result.SourceAudioFileName,
                    createdAt = result.CreatedAt,
                    language = result.Language,
                    autoChunked = result.WasAutoChunked,
                    segmentCount = result.Segments.Count,
                    chunkCount = result.Chunks.Count,
                    attemptId,
                    merged = true,
                    sourceContextPreserved = true
                }
            });
            // A refused completion is thrown as `InvalidOperationException`, so it reaches the
            // catch below and marks the item failed.
            var completeTransition = ContextTranscriptTransitionService.CompleteGenerated(
                targetItem,
                result.MergedTranscript,
                DateTimeOffset.UtcNow,
                "Audio",
                "Transcribe");
            if (!completeTransition.Success)
            {
                throw new InvalidOperationException(completeTransition.Message);
            }
            _contextManagerService.PersistContextItemData(targetItem);
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = hasIncompleteWarning
                ? $"Audio transcription incomplete. Some chunks failed. Attempt id: {attemptId}"
                : $"Audio transcription complete. Review required. Attempt id: {attemptId}";
            reportDialogStatus?.Invoke(StatusText);
            await AudioProcessTraceLogger.TraceAsync(attemptId, hasIncompleteWarning ? "audio-transcription-partial-success" : "audio-dialog-processing-completed", new Dictionary<string, string?>
            {
                ["contextItemId"] = targetItem.Id,
                ["chunkCount"] = result.Chunks.Count.ToString(),
                ["transcriptCharCount"] = result.MergedTranscript.Length.ToString(),
                ["warningCount"] = result.Warnings.Count.ToString()
            }, cancellationToken);
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return true;
        }
        catch (OperationCanceledException)
        {
            ContextProcessingTransitionService.TryTransition(
                targetItem,
                string.IsNullOrWhiteSpace(targetItem.TranscriptText)
                    ? ContextProcessingState.ReadyForWork
                    : ContextProcessingState.ReadyWithReviewedTranscript,
                "Audio processing canceled");
            targetItem.ProcessingMessage = $"Audio transcription canceled. Attempt id: {attemptId}";
            targetItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = targetItem.ProcessingMessage;
            reportDialogStatus?.Invoke(StatusText);
            // Traces with `CancellationToken.None`, because the original token is already canceled
            // and the cancellation would otherwise not be recorded.
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-dialog-processing-canceled", new Dictionary<string, string?>
            {
                ["contextItemId"] = targetItem.Id
            }, CancellationToken.None);
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ContextTranscriptTransitionService.MarkProcessingFailed(targetItem, DateTimeOffset.UtcNow);
            targetItem.ProcessingMessage = $"{ex.Message} Attempt id: {attemptId}";
            targetItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(targetItem);
            StatusText = targetItem.ProcessingMessage;
            reportDialogStatus?.Invoke(StatusText);
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-dialog-processing-failed", new Dictionary<string, string?>
            {
                ["contextItemId"] = targetItem.Id,
                ["exceptionType"] = ex.GetType().Name,
                ["message"] = ex.Message
            }, CancellationToken.None);
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }
    }

    /// <summary>
    /// A paused item goes through the activate-or-process path, which may start processing. Any
    /// other item is paused.
    /// </summary>
    public async Task TogglePauseOrResumeSelectedItemAsync()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        if (SelectedItem.AvailabilityState == ContextAvailabilityState.Paused)
        {
            await ActivateOrProcessSelectedItemAsync();
            return;
        }

        PauseSelectedItem();
    }

    /// <summary>
    /// Both of these methods only set `SelectedUseMode`. Applying and persisting the change is left
    /// to that property.
    /// </summary>
    public void IncludeSelectedItem()
    {
        if (!HasSelectedItem)
        {
            StatusText = "Select an item first.";
            return;
        }

        SelectedUseMode = ContextUseMode.ForceInclude;
    }

    public void IgnoreSelectedItem()
    {
        if (!HasSelectedItem)
        {
            StatusText = "Select an item first.";
            return;
        }

        SelectedUseMode = ContextUseMode.ForceExclude;
    }

    /// <summary>
    /// Forces the selected item in and every other visible item out. The selected item is also made
    /// active. Each visible item is persisted and its state is recorded with a reason.
    /// </summary>
    public void UseOnlySelectedItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        var selectedItem = SelectedItem;
        var changed = 0;
        foreach (var item in GetVisibleItems())
        {
            // Compared with exact ordinal equality of ids.
            if (item.Id == selectedItem.Id)
            {
                item.AvailabilityState = ContextAvailabilityState.Active;
                item.UseMode = ContextUseMode.ForceInclude;
            }
            else
            {
                item.UseMode = ContextUseMode.ForceExclude;
            }

            item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(item);
            StoreContextItemState(item, item.Id == selectedItem.Id ? "UseOnlySelected" : "UseOnlyIgnored");
            changed++;
        }

        SelectItem(selectedItem);
        // `changed` counts the selected item too, so the number of ignored items is one less. For
        // example, 5 visible items give 4 ignored. `Math.Max` keeps the count at 0 when no items
        // are visible.
        StatusText = $"Only \"{selectedItem.DisplayName}\" is forced for context. {Math.Max(0, changed - 1)} other visible item(s) were ignored.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
    }

    /// <summary>
    /// Makes the selected source active, pauses competing active sources among the visible items,
    /// and navigates to Materials. Returns whether navigation succeeded; the state changes stay in
    /// place even when it fails.
    /// </summary>
    public bool CreateMaterialsFromSelectedSource()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select a source first.";
            return false;
        }

        var selectedId = SelectedItem.Id;
        var selectedItem = SelectedItem;
        // Only an item that passes the material-source check, such as one with an accepted
        // transcript, can be used. Otherwise nothing changes.
        if (!CanUseContextItemAsMaterialSource(selectedItem))
        {
            StatusText = "Review and accept this transcript before using it as a material source.";
            return false;
        }

        var pausedCompetingSources = 0;
        foreach (var item in GetVisibleItems())
        {
            // The selected item is persisted only when it was not already active, so a repeated
            // call writes nothing for it.
            if (string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase))
            {
                if (item.AvailabilityState != ContextAvailabilityState.Active)
                {
                    item.AvailabilityState = ContextAvailabilityState.Active;
                    item.UpdatedAt = DateTime.UtcNow;
                    _contextManagerService.PersistUpdatedItem(item);
                    StoreContextItemState(item, "CreateMaterialsSourceSelected");
                }

                continue;
            }

            // Only visible items that are active and that `CanPauseAsCompetingMaterialSource`
            // allows are paused. Items that are not visible are left as they are.
            if (item.AvailabilityState != ContextAvailabilityState.Active || !CanPauseAsCompetingMaterialSource(item))
            {
                continue;
            }

            item.AvailabilityState = ContextAvailabilityState.Paused;
            item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(item);
            StoreContextItemState(item, "CreateMaterialsSourcePauseCompeting");
            pausedCompetingSources++;
        }

        SelectItem(selectedItem);
        IsOpen = true;
        var opened = _navigationService.NavigateTo("material", forceReload: false);
        // The message reports the number of paused competing sources only when navigation
        // succeeded.
        StatusText = opened
            ? pausedCompetingSources == 0
                ? "Materials opened. This source is active for material creation."
                : $"Materials opened. This source is active; {pausedCompetingSources} competing source(s) paused for this session."
            : "This source is active, but Materials could not be opened.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
        return opened;
    }

    /// <summary>
    /// Renames the saved material behind the selected item. It rejects items that are not teacher
    /// materials, blank titles, materials that cannot be resolved, and titles already used by
    /// another material. On success it writes through the repository and then refreshes the context
    /// item.
    /// </summary>
    public bool RenameSelectedMaterial(string newTitle)
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select a material first.";
            return false;
        }

        if (SelectedItem.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            StatusText = "Only saved materials can be renamed here.";
            return false;
        }

        // Surrounding whitespace is trimmed before the blank and duplicate checks, so "  Unit 3 "
        // is checked and stored as "Unit 3".
        var normalizedTitle = newTitle.Trim();
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            StatusText = "Enter a material title.";
            return false;
        }

        var materialId = ResolveMaterialId(SelectedItem);
        if (string.IsNullOrWhiteSpace(materialId))
        {
            StatusText = "Saved material could not be found.";
            return false;
        }

        var material = _materialRepository.GetById(materialId);
        if (material is null)
        {
            StatusText = "Saved material could not be found.";
            return false;
        }

        // The material being renamed is passed along with the candidate title to the duplicate
        // lookup.
        if (FindDuplicateMaterialTitle(normalizedTitle, material) is not null)
        {
            StatusText = $"A material named \"{normalizedTitle}\" already exists in this scope. Choose a different name.";
            return false;
        }

        material.Title = normalizedTitle;
        material.UpdatedAt = DateTime.UtcNow;
        _materialRepository.Update(material);

        var renamedItem = SelectedItem;
        // The context item is refreshed from the saved material and persisted, and the rubrics are
        // rebuilt before the item is reselected.
        RefreshTeacherMaterialContextItem(renamedItem, material);
        _contextManagerService.PersistUpdatedItem(renamedItem);
        RebuildRubrics();
        SelectItem(renamedItem);
        StatusText = "Material renamed.";
        NotifyContextChanged();
        return true;
    }

    public bool CreateMaterialFromSelectedItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return false;
        }

        return CreateMaterialFromContextItem(SelectedItem.Id);
    }

    /// <summary>
    /// Copies a context item into a new text material with one student-page part, saves it, and
    /// registers a matching teacher-material context item. Returns false for an unknown id, an item
    /// that is already a material, or a missing user profile.
    /// </summary>
    public bool CreateMaterialFromContextItem(string itemId)
    {
        var sourceItem = _items.FirstOrDefault(existing => string.Equals(existing.Id, itemId, StringComparison.OrdinalIgnoreCase));
        if (sourceItem is null)
        {
            StatusText = "This context item is no longer available.";
            return false;
        }

        // An item that is already a material is selected rather than copied, and the method still
        // returns false.
        if (sourceItem.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            SelectItem(sourceItem);
            StatusText = "This item is already a material.";
            return false;
        }

        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            StatusText = "A user profile is required before creating materials.";
            return false;
        }

        // The transcript is used only once the item no longer requires teacher review; the extracted
        // text, preview and summary follow in that order.
        var bodyText = FirstNonEmpty(
            sourceItem.ExtractedText,
            !sourceItem.RequiresTeacherReview ? sourceItem.TranscriptText : null,
            sourceItem.ExtractedPreview,
            sourceItem.Summary);
        // When no body text is available, the material holds only a reference: the file path, else
        // the display name, else a fixed placeholder. The part title and status message change
        // with it.
        var metadataOnly = string.IsNullOrWhiteSpace(bodyText);
        if (metadataOnly)
        {
            bodyText = FirstNonEmpty(
                sourceItem.FilePath is null ? null : $"Reference file: {sourceItem.FilePath}",
                sourceItem.DisplayName,
                "Metadata-only context item.");
        }

        var createdAt = DateTime.UtcNow;
        // Scope comes from the active classroom, sequence and lesson. The subject falls back from
        // the last subject to the default subject to "context". The metadata JSON records the
        // source item's id and kind and whether the material is metadata-only.
        var material = new Material
        {
            Id = Guid.NewGuid().ToString("N"),
            UserProfileId = profile.Id,
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            LessonId = _activeTeachingContextService.ActiveLessonId,
            SubjectId = FirstNonEmpty(profile.LastSubjectId, profile.DefaultSubjectId, "context"),
            SubjectText = null,
            Title = CreateUniqueMaterialTitle(FirstNonEmpty(sourceItem.DisplayName, "Context material")),
            MaterialType = MaterialType.Text,
            StudioMaterialType = sourceItem.SourceKind == ContextSourceKind.Note ? "Context Note" : "Context Reference",
            ContentText = bodyText,
            SummaryText = CreatePreview(bodyText, 180),
            SourceType = sourceItem.SourceKind == ContextSourceKind.UploadedFile ? MaterialSourceType.UploadedFile : MaterialSourceType.Manual,
            SourcePath = sourceItem.FilePath,
            MetadataJson = $"{{\"sourceContextItemId\":\"{sourceItem.Id}\",\"sourceKind\":\"{sourceItem.SourceKind}\",\"metadataOnly\":{metadataOnly.ToString().ToLowerInvariant()}}}",
            CreatedAt = createdAt,
            UpdatedAt = createdAt
        };
        // The unique title is worked out a second time, this time with the new material passed in.
        material.Title = CreateUniqueMaterialTitle(material.Title, material);

        // A metadata-only material gets a "Reference" part. Otherwise the single part is an
        // activity or student page holding the same body text.
        var partTitle = metadataOnly ? "Reference" : "Activity / Student Page";
        var parts = new[]
        {
            new MaterialPart
            {
                Id = Guid.NewGuid().ToString("N"),
                MaterialId = material.Id,
                PartKind = "StudentPage",
                Title = partTitle,
                Content = bodyText,
                SortOrder = 1,
                CreatedAt = createdAt,
                UpdatedAt = createdAt
            }
        };

        _materialRepository.SaveAggregate(material, parts, true);
        // The new context item is labeled with the material's scope, registered and selected, so
        // it appears right away without a reload.
        var item = _contextManagerService.CreateTeacherMaterialItem(material, "Materials");
        item.DescriptionLine2 = ResolveMaterialScopeLabel(material);
        RegisterContextItem(item);
        SelectItem(item);
        StatusText = metadataOnly ? "Metadata-only reference material created. Add full content manually if needed." : "Material created from context item.";
        return true;
    }
}

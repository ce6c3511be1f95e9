/*
 * Places context items into the Context Manager's sections and drives their processing. It turns a
 * section key into an add target, adds imported files, resources, notes and projected materials,
 * moves items between scopes, and runs processing, reprocessing and image tools on the selected
 * item. Most add and move paths end the same way: they change the shared _items list, persist
 * through _contextManagerService, rebuild rubrics, select the item, set StatusText and call
 * NotifyContextChanged. Moving a teacher material also rewrites the classroom, sequence and lesson
 * ids of its Material in _materialRepository from the active teaching context. Processing paths
 * update an item's processing state and message, persist it, and report through StatusText and
 * _appStatusMessageService.
 */
using System.Linq;
using System.Text.Json;
using SoldeRen.Repository.Contracts;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Resolves a section key to an add target. The key is normalized first, and "workspace"
    /// returns the default target at once. Recognized keys map to a scope kind, and anything else
    /// falls back to Workspace. For example, a key that normalizes to "worksheets" yields
    /// ContextScopeKind.Worksheet.
    /// </summary>
    public ContextAddTarget GetAddTargetForSection(string sectionKey)
    {
        string normalizedKey = NormalizeTag(sectionKey);
        if (normalizedKey == "workspace")
        {
            return GetDefaultAddTarget();
        }

        ContextScopeKind targetScopeKind = normalizedKey switch
        {
            "classroom" => ContextScopeKind.Classroom,
            "sequence" => ContextScopeKind.Sequence,
            "lesson" => ContextScopeKind.Lesson,
            "materials" => ContextScopeKind.Material,
            "worksheets" => ContextScopeKind.Worksheet,
            "evaluation" => ContextScopeKind.Evaluation,
            _ => ContextScopeKind.Workspace,
        };

        // A scope-kind match wins over a rubric-key match. For an unrecognized key the scope kind
        // is Workspace, so any Workspace target in AddTargets is returned before the rubric-key
        // search is tried.
        ContextAddTarget? target =
            AddTargets.FirstOrDefault(target => target.ScopeKind == targetScopeKind)
            ?? AddTargets.FirstOrDefault(target => string.Equals(NormalizeTag(target.RubricKey), normalizedKey, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            return target;
        }

        // Only reached when AddTargets has no match, so a new target is built whose RubricKey
        // equals its display name. For example, "materials" gives Material scope with rubric
        // "Materials". Key keeps the normalized text even when scope and name fall back to
        // Workspace.
        string displayName = normalizedKey switch
        {
            "classroom" => "Classroom",
            "sequence" => "Sequence",
            "lesson" => "Lesson",
            "materials" => "Materials",
            "worksheets" => "Worksheets",
            "evaluation" => "Evaluation",
            _ => "Workspace",
        };

        return new ContextAddTarget
        {
            Key = normalizedKey,
            DisplayName = displayName,
            ScopeKind = targetScopeKind,
            RubricKey = displayName,
            Description = "Add a file or note here.",
        };
    }

    /// <summary>
    /// Adds a batch of items to one target. An empty list is reported as a canceled import.
    /// Otherwise every item is stamped with the target's scope, rubric and display name, then added
    /// to _items and persisted one at a time.
    /// </summary>
    public void AddContextItemsToTarget(IReadOnlyList<ContextItem> items, ContextAddTarget target)
    {
        if (items.Count == 0)
        {
            StatusText = "Import canceled.";
            _appStatusMessageService.ShowInfo("Import canceled.", operationKey: "context-import", sourceArea: "Context Manager");
            return;
        }

        // Eligibility is decided from the first item alone, and a refusal rejects the whole batch
        // before any item is changed.
        if (!CanAssignToTarget(target, items[0]))
        {
            StatusText = "This area is not available for the active context.";
            return;
        }

        foreach (ContextItem item in items)
        {
            item.ScopeKind = target.ScopeKind;
            // ApplyActiveScopeId runs after ScopeKind is assigned, so it sees the target's scope
            // kind rather than the item's old one.
            ApplyActiveScopeId(item);
            item.RubricKey = target.RubricKey;
            item.DescriptionLine2 = target.DisplayName;
            _items.Add(item);
            _contextManagerService.PersistAddedItem(item);
        }

        // Any pending undo of a clear is disabled, rubric groups are rebuilt, the first new item
        // is selected and the panel is opened.
        DisableUndoClear();
        RebuildRubrics();
        SelectItem(items[0]);
        IsOpen = true;
        // Wording depends on count: one item gives "File added to Lesson." and three give "3 files
        // added to Lesson."
        StatusText = items.Count == 1 ? "File added to " + target.DisplayName + "." : $"{items.Count} files added to {target.DisplayName}.";
        _appStatusMessageService.ShowSuccess(AppMessageVocabulary.ImportedFiles(items.Count), operationKey: "context-import", sourceArea: "Context Manager");
        NotifyContextChanged();
    }

    /// <summary>
    /// The storage router decides placement first: resources routed to encrypted student storage
    /// always use the default target, whatever target was requested. The method returns the added
    /// item, or null when neither the chosen target nor a fallback accepts it.
    /// </summary>
    public ContextItem? AddImportedResourceToTarget(ImportedResource resource, ContextAddTarget target)
    {
        ImportedResourceStorageTarget resourceStorageTarget = _importedResourceStorageRouter.GetStorageTarget(resource);
        ContextAddTarget itemTarget = resourceStorageTarget == ImportedResourceStorageTarget.EncryptedStudentStorage ? GetDefaultAddTarget() : target;
        ContextItem importedItem = CreateContextItemFromImportedResource(resource, itemTarget);
        bool studentFallbackApplied = false;

        // Only session-only local resources get a second try. If the requested target refuses the
        // item, it is rebuilt against the default target and the fallback is recorded for the
        // status text.
        if (!CanAssignToTarget(itemTarget, importedItem) && resourceStorageTarget == ImportedResourceStorageTarget.SessionOnlyLocal)
        {
            itemTarget = GetDefaultAddTarget();
            importedItem = CreateContextItemFromImportedResource(resource, itemTarget);
            studentFallbackApplied = true;
        }

        // A refusal at this point, after any fallback, adds nothing; the panel is opened so the
        // message is visible.
        if (!CanAssignToTarget(itemTarget, importedItem))
        {
            StatusText = "This area is not available for the active context.";
            IsOpen = true;
            return null;
        }

        // Status text precedence: the encrypted student storage note, then the fallback note, then
        // the resource-specific text built for the target.
        string statusText = resourceStorageTarget == ImportedResourceStorageTarget.EncryptedStudentStorage
            ? $"{resource.Title} imported as student work. Encrypted storage is pending, so it is kept session-only in Workspace."
            : studentFallbackApplied
                ? $"{resource.Title} added to Workspace because the selected area has no active teaching context."
            : BuildImportedResourceStatusText(resource, itemTarget);
        AddContextItemInternal(importedItem, statusText);
        return importedItem;
    }

    /// <summary>
    /// Projects a Material into the context under the "Materials" rubric. RegisterContextItem does
    /// the rubric resolution, persistence and notification, and the caller's status text then
    /// replaces the one it set.
    /// </summary>
    public void AddProjectedMaterialToContext(Material material, string statusText)
    {
        ContextItem item = _contextManagerService.CreateTeacherMaterialItem(material, "Materials");
        item.DescriptionLine2 = ResolveMaterialScopeLabel(material);
        RegisterContextItem(item);
        SelectItem(item);
        StatusText = statusText;
    }

    /// <summary>
    /// Single-file variant: the intake service builds a Workspace item and AddContextItemInternal
    /// adds it with a "&lt;name&gt; added to Workspace." status. No duplicate-path check is made
    /// here.
    /// </summary>
    public void AddExternalFileToWorkspace(string filePath)
    {
        ContextItem item = _fileIntakeService.CreateWorkspaceContextItemFromFile(filePath);
        AddContextItemInternal(item, item.DisplayName + " added to Workspace.");
    }

    public void AddExternalFilesToWorkspace(IReadOnlyList<string> filePaths)
    {
        // Filters run in order: blank paths are dropped, case-insensitive duplicates within the
        // request collapse to one, and paths already held by a Workspace item are removed. For
        // example, ["C:\a.pdf", "c:\A.PDF", ""] with a.pdf already in Workspace leaves an empty
        // list.
        List<string> filesToImport = filePaths
            .Where(filePath => !string.IsNullOrWhiteSpace(filePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(filePath => !_items.Any(item =>
                item.ScopeKind == ContextScopeKind.Workspace
                && !string.IsNullOrWhiteSpace(item.FilePath)
                && string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // When every path was filtered out, the "already in Workspace" message is shown, and this
        // also happens when the input held only blank paths.
        if (filesToImport.Count == 0)
        {
            StatusText = "File is already in Workspace.";
            _appStatusMessageService.ShowInfo("File is already in Workspace.", operationKey: "context-import", duration: TimeSpan.FromSeconds(5), sourceArea: "Context Manager");
            IsOpen = true;
            return;
        }

        // Each remaining path becomes a Workspace item through the same intake call used for
        // single files.
        List<ContextItem> items = filesToImport.Select(_fileIntakeService.CreateWorkspaceContextItemFromFile).ToList();
        foreach (ContextItem item in items)
        {
            _items.Add(item);
        }

        DisableUndoClear();
        RebuildRubrics();
        SelectItem(items[0]);
        IsOpen = true;
        StatusText = items.Count == 1 ? "Added file to Workspace." : $"Added {items.Count} files to Workspace.";
        _appStatusMessageService.ShowSuccess(AppMessageVocabulary.ImportedFiles(items.Count), operationKey: "context-import", sourceArea: "Context Manager");
        NotifyContextChanged();
    }

    /// <summary>
    /// The service creates the note item, the active scope id is applied, and
    /// AddContextItemInternal adds it. The created item is returned to the caller.
    /// </summary>
    public ContextItem AddTeacherNoteToTarget(ContextAddTarget target, string title, string text)
    {
        ContextItem item = _contextManagerService.CreateTeacherNoteItem(target, title, text);
        ApplyActiveScopeId(item);
        AddContextItemInternal(item, "Note added to " + target.DisplayName + ".");
        return item;
    }

    /// <summary>
    /// Upserts an item. The rubric key is mapped to a visible rubric, and any entry with the same
    /// Id is removed so _items keeps one copy. The item is then appended, persisted, selected and
    /// announced.
    /// </summary>
    public void RegisterContextItem(ContextItem item)
    {
        item.RubricKey = ResolveVisibleRubricKey(item.RubricKey);
        ApplyActiveScopeId(item);
        item.UpdatedAt = DateTime.UtcNow;
        _items.RemoveAll(existing => existing.Id == item.Id);
        _items.Add(item);
        _contextManagerService.PersistAddedItem(item);
        DisableUndoClear();
        RebuildRubrics();
        SelectItem(item);
        StatusText = item.DisplayName + " added to context.";
        NotifyContextChanged();
    }

    /// <summary>
    /// Items flagged IsPendingRemoval are left out. The result is a new list, so callers cannot
    /// change _items through it.
    /// </summary>
    public IReadOnlyList<ContextItem> GetCurrentItems()
    {
        return _items.Where(item => !item.IsPendingRemoval).ToList();
    }

    public void SelectItem(ContextItem item)
    {
        SelectedItem = item;
    }

    /// <summary>
    /// Both HasSelectedItem and a non-null SelectedItem are required before a move is attempted.
    /// </summary>
    public void MoveSelectedItemToTarget(ContextAddTarget target)
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        MoveItemToTarget(SelectedItem, target);
    }

    /// <summary>
    /// Looks the item up by Id in _items. An id with no matching item only sets a status message.
    /// </summary>
    public void MoveItemToTarget(string itemId, ContextAddTarget target)
    {
        ContextItem? item = _items.FirstOrDefault(existing => existing.Id == itemId);
        if (item is null)
        {
            StatusText = "This context item is no longer available.";
            return;
        }

        MoveItemToTarget(item, target);
    }

    /// <summary>
    /// Checks run in order: eligibility first, then a no-op test on scope kind and case-insensitive
    /// rubric key. Either early exit keeps the item selected and the panel open.
    /// </summary>
    private void MoveItemToTarget(ContextItem item, ContextAddTarget target)
    {
        ContextScopeKind sourceScopeKind = item.ScopeKind;
        if (!CanAssignToTarget(target, item))
        {
            SelectItem(item);
            IsOpen = true;
            StatusText = "This item cannot be moved there.";
            return;
        }

        if (sourceScopeKind == target.ScopeKind
            && string.Equals(item.RubricKey, target.RubricKey, StringComparison.OrdinalIgnoreCase))
        {
            SelectItem(item);
            IsOpen = true;
            StatusText = "Item is already in " + target.DisplayName + ".";
            return;
        }

        item.ScopeKind = target.ScopeKind;
        ApplyActiveScopeId(item);
        item.RubricKey = target.RubricKey;
        item.DescriptionLine2 = target.DisplayName;
        item.UpdatedAt = DateTime.UtcNow;
        // Moving out of Workspace into another scope uses PersistAddedItem. If that returns false,
        // the item gets a message about extracted text being too large and is saved with
        // PersistUpdatedItem instead. Every other move, including back into Workspace, is a plain
        // update.
        if (sourceScopeKind == ContextScopeKind.Workspace && item.ScopeKind != ContextScopeKind.Workspace)
        {
            if (!_contextManagerService.PersistAddedItem(item))
            {
                item.ProcessingMessage = "Text was processed, but full extracted text is too large to persist in v0.";
                _contextManagerService.PersistUpdatedItem(item);
            }
        }
        else
        {
            _contextManagerService.PersistUpdatedItem(item);
        }

        // Runs on every successful move. It returns early for items that are not teacher
        // materials.
        SynchronizeMaterialLibraryPlacement(item, target.ScopeKind);

        RebuildRubrics();
        SelectItem(item);
        IsOpen = true;
        // The size warning replaces the usual "moved" status and is detected by its text. Any
        // earlier ProcessingMessage containing the same phrase would be shown too.
        if (!string.IsNullOrWhiteSpace(item.ProcessingMessage)
            && item.ProcessingMessage.Contains("too large to persist", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = item.ProcessingMessage;
        }
        else
        {
            StatusText = "Item moved to " + target.DisplayName + ".";
        }

        NotifyContextChanged();
    }

    /// <summary>
    /// Rewrites the Material's hierarchy ids from the active teaching context to match the target
    /// scope. Lesson sets all three, Sequence clears LessonId, Classroom clears SequenceId and
    /// LessonId, and Workspace clears all three. Other scope kinds, such as Material or Worksheet,
    /// leave the Material unsaved and unchanged.
    /// </summary>
    private void SynchronizeMaterialLibraryPlacement(ContextItem item, ContextScopeKind targetScopeKind)
    {
        if (item.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            return;
        }

        // A missing material id or a missing Material ends the sync without any status message.
        string? materialId = ResolveMaterialId(item);
        if (string.IsNullOrWhiteSpace(materialId))
        {
            return;
        }

        Material? material = _materialRepository.GetById(materialId);
        if (material is null)
        {
            return;
        }

        switch (targetScopeKind)
        {
            case ContextScopeKind.Lesson:
                material.ClassroomId = _activeTeachingContextService.ActiveClassroomId;
                material.SequenceId = _activeTeachingContextService.ActiveSequenceId;
                material.LessonId = _activeTeachingContextService.ActiveLessonId;
                break;
            case ContextScopeKind.Sequence:
                material.ClassroomId = _activeTeachingContextService.ActiveClassroomId;
                material.SequenceId = _activeTeachingContextService.ActiveSequenceId;
                material.LessonId = null;
                break;
            case ContextScopeKind.Classroom:
                material.ClassroomId = _activeTeachingContextService.ActiveClassroomId;
                material.SequenceId = null;
                material.LessonId = null;
                break;
            case ContextScopeKind.Workspace:
                material.ClassroomId = null;
                material.SequenceId = null;
                material.LessonId = null;
                break;
            default:
                return;
        }

        material.UpdatedAt = DateTime.UtcNow;
        _materialRepository.Update(material);
    }

    /// <summary>
    /// One action whose effect depends on state. A paused item is resumed. A pending or failed item
    /// is processed, as a file when it has a path or as a placeholder otherwise. An in-progress
    /// item is sent back to Pending. Anything else only sets a status.
    /// </summary>
    public async Task ActivateOrProcessSelectedItemAsync()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        if (SelectedItem.AvailabilityState == ContextAvailabilityState.Paused)
        {
            SelectedItem.AvailabilityState = ContextAvailabilityState.Active;
            SelectedItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(SelectedItem);
            StoreContextItemState(SelectedItem, "Resume");
            StatusText = "Item activated.";
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        if (SelectedItem.ProcessingState is ContextProcessingState.Pending
            or ContextProcessingState.Failed)
        {
            if (!string.IsNullOrWhiteSpace(SelectedItem.FilePath))
            {
                await ProcessFileItemAsync(SelectedItem);
            }
            else
            {
                ProcessSelectedPlaceholderItem();
            }
            return;
        }

        if (SelectedItem.ProcessingState == ContextProcessingState.InProgress)
        {
            // Cancelling asks for a transition back to Pending with a reason label, then stamps
            // and saves the item.
            ContextProcessingTransitionService.TryTransition(SelectedItem, ContextProcessingState.Pending, "Cancel selected context processing");
            SelectedItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(SelectedItem);
            StatusText = "Processing cancelled.";
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        StatusText = "No processing action is available for this item.";
    }

    public async Task<bool> ReprocessSelectedItemAsync(bool teacherReviewedOverwriteConfirmed = false, CancellationToken cancellationToken = default)
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return false;
        }

        return await ReprocessItemAsync(SelectedItem, teacherReviewedOverwriteConfirmed, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Gates run in order: CanReprocessItem, then a teacher-reviewed transcript that needs the
    /// overwrite flag, then the transcript transition request. Each refusal sets StatusText and
    /// returns false before any diagnostics are added.
    /// </summary>
    public async Task<bool> ReprocessItemAsync(ContextItem item, bool teacherReviewedOverwriteConfirmed = false, string reason = "UserRequested", CancellationToken cancellationToken = default)
    {
        if (!CanReprocessItem(item))
        {
            StatusText = "Reprocess is not available for this item.";
            return false;
        }

        bool teacherReviewed = HasTeacherReviewedTranscript(item);
        if (teacherReviewed && !teacherReviewedOverwriteConfirmed)
        {
            StatusText = "This item has a teacher-reviewed transcript. Confirm before reprocessing.";
            return false;
        }

        TranscriptTransitionResult transition = ContextTranscriptTransitionService.RequestProcessing(item, DateTimeOffset.UtcNow);
        if (!transition.Success)
        {
            StatusText = transition.Message;
            return false;
        }

        // Diagnostics are appended as key=value pairs, for example
        // "ContextItemReprocessRequested=true; ReprocessReason=UserRequested;
        // PreviousTranscriptEditedByTeacher=False", since a C# bool interpolates as True or False.
        item.ProcessingMessage = AppendProcessingDiagnostic(
            item.ProcessingMessage,
            $"ContextItemReprocessRequested=true; ReprocessReason={reason}; PreviousTranscriptEditedByTeacher={teacherReviewed}");
        try
        {
            await ProcessFileItemAsync(item, cancellationToken);
            // Success needs all four conditions: Ready state, prompt-readable content, not
            // excluded, and no unresolved vision pages in the PDF metadata. A Ready item that is
            // excluded still counts as failed.
            bool succeeded = item.ProcessingState == ContextProcessingState.Ready
                && IsPromptReadable(item)
                && !_contextManagerService.IsExcluded(item.Id)
                && !ContextPdfIntakeMetadata.HasUnresolvedVisionPages(item.MetadataJson);
            // On failure, the reason is the item's current processing message or a fixed fallback.
            // On success, the reason field is left empty.
            item.ProcessingMessage = AppendProcessingDiagnostic(
                item.ProcessingMessage,
                $"ReprocessCompleted={succeeded}; ReprocessFailedReason={(succeeded ? "" : FirstNonEmpty(item.ProcessingMessage, "Processing did not complete"))}");
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = succeeded ? "Reprocessing complete. Review recommended." : FirstNonEmpty(item.ProcessingMessage, "Reprocess did not complete.");
            if (succeeded)
            {
                _appStatusMessageService.ShowWarning("Reprocessing complete. Review recommended.", operationKey: "context-reprocess", sourceArea: "Context Manager");
            }
            return succeeded;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException or UnauthorizedAccessException or HttpRequestException)
        {
            // Only the five listed exception types are caught; others propagate. The item is
            // marked failed, the exception type name goes into the diagnostics, and cancellation
            // is reported apart from other failures.
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            item.ProcessingMessage = AppendProcessingDiagnostic(item.ProcessingMessage, $"ReprocessCompleted=false; ReprocessFailedReason={ex.GetType().Name}");
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = ex is OperationCanceledException ? "Reprocess canceled." : "Reprocess failed.";
            if (ex is OperationCanceledException)
            {
                _appStatusMessageService.ShowCanceled("Reprocessing canceled.", operationKey: "context-reprocess", sourceArea: "Context Manager");
            }
            else
            {
                _appStatusMessageService.ShowError("Reprocessing could not be completed.", operationKey: "context-reprocess", sourceArea: "Context Manager");
            }
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }
    }

    /// <summary>
    /// Describe mode asks for a visual description only, without detected text. The result is
    /// flagged as AI-generated, projection is disabled, and a fixed success status is passed.
    /// </summary>
    public async Task DescribeSelectedTeacherImageAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetSelectedTeacherImageToolItem("Describe Image", out ContextItem? item))
        {
            return;
        }

        await ProcessTeacherContextMediaItemAsync(
            item!,
            cancellationToken,
            new TeacherContextMediaTranscriptionRequest
            {
                Mode = TeacherContextImageProcessingMode.DescribeImage,
                RequestedTeacherLanguage = ResolveTeacherContextImageLanguage(),
                IncludeDetectedText = false,
                IncludeVisualDescription = true,
                MarkAsAiGenerated = true,
                StrictVisualTranscription = false,
            },
            allowProjection: false,
            successStatus: "Image description stored as an AI-generated transcript. Review required.");
    }

    /// <summary>
    /// Unlike describe mode, detected text and strict visual transcription are on, projection is
    /// allowed, and successStatus is null.
    /// </summary>
    public async Task TranscribeTextFromSelectedTeacherImageAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetSelectedTeacherImageToolItem("Transcribe Text from Image", out ContextItem? item))
        {
            return;
        }

        await ProcessTeacherContextMediaItemAsync(
            item!,
            cancellationToken,
            new TeacherContextMediaTranscriptionRequest
            {
                Mode = TeacherContextImageProcessingMode.TranscribeText,
                RequestedTeacherLanguage = ResolveTeacherContextImageLanguage(),
                IncludeDetectedText = true,
                IncludeVisualDescription = true,
                MarkAsAiGenerated = true,
                StrictVisualTranscription = true,
            },
            allowProjection: true,
            successStatus: null);
    }

    public async Task ProcessSelectedTeacherImageAreaAsync(ImageCropSelectionResult selection, CancellationToken cancellationToken = default)
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an image in the Context Manager first.";
            return;
        }

        await ProcessTeacherImageAreaAsync(SelectedItem, selection, cancellationToken);
    }

    /// <summary>
    /// Processes areas in list order. Cancellation is checked before each area, and the first area
    /// that fails stops the loop and returns false.
    /// </summary>
    public async Task<bool> ProcessTeacherImageAreasAsync(ContextItem item, IReadOnlyList<ImageCropSelectionResult> selections, CancellationToken cancellationToken = default)
    {
        if (selections.Count == 0)
        {
            StatusText = "No selected areas to process.";
            return false;
        }

        for (int index = 0; index < selections.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The label falls back to the 1-based position; for example, the third unlabeled area
            // of five shows "Processing selected area 3 (3 of 5)...".
            string areaLabel = !string.IsNullOrWhiteSpace(selections[index].SegmentLabel)
                ? selections[index].SegmentLabel
                : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            StatusText = $"Processing selected area {areaLabel} ({index + 1} of {selections.Count})...";
            // An area with no positive AreaNumber is replaced by a copy numbered by position, so
            // the second entry with AreaNumber 0 becomes area 2.
            ImageCropSelectionResult selection = selections[index].AreaNumber > 0
                ? selections[index]
                : CopySelectionWithAreaNumber(selections[index], index + 1);
            // The first area starts a new batch transcript, and every later area passes
            // appendToCurrentBatchTranscript as true.
            if (!await ProcessTeacherImageAreaAsync(item, selection, cancellationToken, appendToCurrentBatchTranscript: index > 0))
            {
                return false;
            }
        }

        StatusText = selections.Count == 1
            ? "Selected area processed. Review required."
            : $"{selections.Count} selected areas processed in order. Review required.";
        return true;
    }

    /// <summary>
    /// Limited to crop candidates. Whole-image work is the normal file processing, and success
    /// means the item ended in Ready.
    /// </summary>
    public async Task<bool> ProcessTeacherImageWholePageAsync(ContextItem item, CancellationToken cancellationToken = default)
    {
        if (!IsTeacherContextImageCropCandidate(item))
        {
            StatusText = "Whole-image processing is available only for teacher-context PNG, JPEG, or WebP images.";
            return false;
        }

        await ProcessFileItemAsync(item, cancellationToken);
        return item.ProcessingState == ContextProcessingState.Ready;
    }

    /// <summary>
    /// Wraps the core area processing so that any exception marks the item failed, stores a retry
    /// message, persists the item and writes a lifecycle diagnostic. It then returns false instead
    /// of throwing.
    /// </summary>
    public async Task<bool> ProcessTeacherImageAreaAsync(ContextItem item, ImageCropSelectionResult selection, CancellationToken cancellationToken = default, bool appendToCurrentBatchTranscript = false)
    {
        try
        {
            return await ProcessTeacherImageAreaCoreAsync(item, selection, cancellationToken, appendToCurrentBatchTranscript);
        }
        catch (Exception ex)
        {
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            // Cancellation and timeouts share one message; other failures append the exception
            // message to the retry hint.
            item.ProcessingMessage = ex is OperationCanceledException
                ? "Image processing was canceled or timed out. Retry Process."
                : "Image processing failed. Check the image and Image/Vision settings, then retry Process. " + ex.Message;
            item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(item);
            ApplicationLifecycleDiagnostics.Write("vision-process-failed", item.Id, null, ex.GetType().Name);
            StatusText = item.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return false;
        }
    }
}

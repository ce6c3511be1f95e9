/*
 * Manages the lifecycle of context items: it turns them into imported-resource records and import
 * requests, opens, pauses and deletes them, removes them with a timed undo, clears and restores
 * the visible list, and builds the planner preview. Removal happens in two phases.
 * BeginPendingRemoval flags the item and stores it in _pendingRemovals with a cancellation source.
 * After that, either UndoPendingRemoval cancels the delay and restores the item, or
 * FinalizePendingRemoval deletes the stored record once RemovalUndoWindow has elapsed. Most
 * changes end with RebuildRubrics, which regenerates Rubrics and ContextSections from _items,
 * followed by NotifyContextChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Copies a context item into an ImportedResource record with the same Id. The file name falls
    /// back to the display name when FilePath is blank, and a non-blank ProcessingMessage becomes
    /// the only warning. Placement, sensitivity and status are always workspace, teacher material
    /// and imported.
    /// </summary>
    private ImportedResource CreateImportedResourceFromContextItem(ContextItem item)
    {
        return new ImportedResource
        {
            Id = item.Id,
            Title = item.DisplayName,
            OriginalFileName = string.IsNullOrWhiteSpace(item.FilePath)
                ? item.DisplayName
                : Path.GetFileName(item.FilePath),
            OriginalFilePath = item.FilePath,
            Kind = ResolveImportedResourceKind(item.FilePath),
            Type = ResolveImportedResourceType(item),
            Placement = ImportedResourcePlacement.Workspace,
            Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
            Status = ImportedResourceStatus.Imported,
            ExtractedText = item.ExtractedText,
            TranscriptText = item.TranscriptText,
            Warnings = string.IsNullOrWhiteSpace(item.ProcessingMessage)
                ? new List<string>()
                : new List<string> { item.ProcessingMessage }
        };
    }

    /// <summary>
    /// Builds the import request for the same item, reading classroom, sequence and lesson ids from
    /// the active teaching context at the moment of the call. A null FilePath is sent as an empty
    /// string.
    /// </summary>
    private ImportedResourceRequest CreateImportedResourceRequestFromContextItem(ContextItem item)
    {
        return new ImportedResourceRequest
        {
            FilePath = item.FilePath ?? string.Empty,
            TitleOverride = item.DisplayName,
            Type = ResolveImportedResourceType(item),
            Placement = ImportedResourcePlacement.Workspace,
            Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            LessonId = _activeTeachingContextService.ActiveLessonId
        };
    }

    /// <summary>
    /// Chooses the kind from the lower-cased extension, so "Scan.JPG" gives ".jpg" and maps to
    /// Image. A blank path returns Unknown straight away. The audio support check only runs for
    /// extensions that are not listed explicitly.
    /// </summary>
    private static ImportedResourceKind ResolveImportedResourceKind(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return ImportedResourceKind.Unknown;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => ImportedResourceKind.MixedPdf,
            ".png" or ".jpg" or ".jpeg" or ".webp" => ImportedResourceKind.Image,
            _ when Services.Audio.AudioFileSupport.IsSupportedAudioExtension(extension) => ImportedResourceKind.Audio,
            _ => ImportedResourceKind.Unknown
        };
    }

    /// <summary>
    /// Keywords are tested in a fixed order and the first match wins. A display name such as
    /// "Rubric solution" contains both words but maps to SolutionOrExpectation because that test
    /// comes first. Student work returns before any keyword test, and text with no keyword falls
    /// through to Source.
    /// </summary>
    private static ImportedResourceType ResolveImportedResourceType(ContextItem item)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return ImportedResourceType.StudentWork;
        }

        // string.Join treats null entries as empty, so a missing rubric key or description line
        // adds nothing to the text, leaving extra spaces that do not affect the Contains checks.
        var text = string.Join(
            " ",
            new[]
            {
                item.RubricKey,
                item.DescriptionLine1,
                item.DescriptionLine2,
                item.DisplayName
            });

        if (text.Contains("solution", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("expectation", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.SolutionOrExpectation;
        }

        if (text.Contains("rubric", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Rubric;
        }

        if (text.Contains("standard", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.AssessmentStandard;
        }

        if (text.Contains("activity", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("worksheet", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Activity;
        }

        return ImportedResourceType.Source;
    }

    /// <summary>
    /// Moves the selected item to Ready through the transition service, then fills fixed
    /// placeholder values, including a token estimate of 250. It persists both the item data and
    /// the updated item record before refreshing the selection and context bindings.
    /// </summary>
    private void ProcessSelectedPlaceholderItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            return;
        }

        ContextProcessingTransitionService.TryTransition(
            SelectedItem,
            ContextProcessingState.Ready,
            "Teacher note content updated");
        SelectedItem.Summary = $"Processed placeholder summary for {SelectedItem.DisplayName}.";
        SelectedItem.ExtractedPreview = SelectedItem.Summary;
        SelectedItem.TokenEstimate = 250;
        SelectedItem.ProcessingMessage = "Placeholder processing completed.";
        SelectedItem.ProcessedAt = DateTime.UtcNow;
        SelectedItem.UpdatedAt = DateTime.UtcNow;
        _contextManagerService.PersistContextItemData(SelectedItem);
        _contextManagerService.PersistUpdatedItem(SelectedItem);

        StatusText = "Placeholder processing completed. Real file extraction will be added later.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
    }

    /// <summary>
    /// Sets the item to Paused, persists the change, then records the "Pause" action through
    /// StoreContextItemState before the UI is refreshed.
    /// </summary>
    public void PauseSelectedItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        SelectedItem.AvailabilityState = ContextAvailabilityState.Paused;
        SelectedItem.UpdatedAt = DateTime.UtcNow;
        _contextManagerService.PersistUpdatedItem(SelectedItem);
        StoreContextItemState(SelectedItem, "Pause");

        StatusText = "Item paused.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
    }

    /// <summary>
    /// Awaits OpenSelectedItemAsync and adds no logic of its own.
    /// </summary>
    public async void EditSelectedItem()
    {
        await OpenSelectedItemAsync();
    }

    /// <summary>
    /// Dispatches on SourceKind. Teacher material goes to the material wizard, worksheets open by
    /// their ScopeId, and files open in the default app. Notes and every other kind only set a
    /// status message.
    /// </summary>
    public async Task OpenSelectedItemAsync()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        if (SelectedItem.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            OpenSelectedTeacherMaterial();
            return;
        }

        if (SelectedItem.SourceKind == ContextSourceKind.Worksheet)
        {
            if (!string.IsNullOrWhiteSpace(SelectedItem.ScopeId))
            {
                _navigationService.NavigateToEditWorksheet(SelectedItem.ScopeId);
                StatusText = "Worksheet opened.";
                return;
            }

            StatusText = "This worksheet cannot be opened because its id is missing.";
            return;
        }

        if (SelectedItem.SourceKind == ContextSourceKind.File)
        {
            await OpenSelectedExternalFileAsync(SelectedItem);
            return;
        }

        StatusText = SelectedItem.SourceKind == ContextSourceKind.Note
            ? "Note editing will be added later."
            : "Opening this item type will be added later.";
    }

    /// <summary>
    /// Does not delete immediately; it starts the undoable removal for the current selection.
    /// </summary>
    public void EjectSelectedItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        BeginPendingRemoval(SelectedItem);
    }

    /// <summary>
    /// Checking both the flag and the dictionary means a second eject during the undo window does
    /// nothing. The item stays in _items until finalization; clearing the selection and rebuilding
    /// lets the UI reflect the flag before the timer starts.
    /// </summary>
    private void BeginPendingRemoval(ContextItem item)
    {
        if (item.IsPendingRemoval || _pendingRemovals.ContainsKey(item.Id))
        {
            return;
        }

        item.IsPendingRemoval = true;
        SelectedItem = null;
        RebuildRubrics();
        NotifyContextChanged();

        // The cancellation source belongs to the pending-removal entry, and whichever of undo or
        // finalization takes the entry disposes it.
        var cancellation = new CancellationTokenSource();
        _pendingRemovals[item.Id] = new PendingContextRemoval(item, cancellation);
        var notificationId = "context-remove-" + item.Id;
        StatusText = item.DisplayName + " removed. Undo is available for five seconds.";
        // The notification id "context-remove-" plus the item id is rebuilt later by undo and
        // finalization so the same action message can be cleared.
        _appStatusMessageService.ShowAction(
            $"“{item.DisplayName}” removed from {GetScopeDisplayName(item.ScopeKind)}.",
            "Undo",
            () => UndoPendingRemoval(item.Id),
            notificationId,
            RemovalUndoWindow,
            "Context");
        // The delayed finalization task is discarded, so nothing awaits it and the method returns
        // while the undo window is still open.
        _ = FinalizePendingRemovalAfterDelayAsync(item.Id, cancellation.Token);
    }

    /// <summary>
    /// Waits for RemovalUndoWindow. An undo cancels the token, which makes Task.Delay throw
    /// OperationCanceledException; that exception is caught here and ends the task without
    /// finalizing.
    /// </summary>
    private async Task FinalizePendingRemovalAfterDelayAsync(string itemId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(RemovalUndoWindow, cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
            {
                FinalizePendingRemoval(itemId);
            }
        }
        catch (OperationCanceledException)
        {
            // Undo cancels this delayed finalization.
        }
    }

    /// <summary>
    /// Taking the entry out of _pendingRemovals first turns the undo into a no-op when finalization
    /// already ran or the id was never pending.
    /// </summary>
    public void UndoPendingRemoval(string itemId)
    {
        if (!_pendingRemovals.Remove(itemId, out var pendingRemoval))
        {
            return;
        }

        // Cancelling stops the delayed finalization before the source is disposed.
        pendingRemoval.Cancellation.Cancel();
        pendingRemoval.Cancellation.Dispose();

        var item = pendingRemoval.Item;
        item.IsPendingRemoval = false;

        // The item is normally still in _items because BeginPendingRemoval never removes it. This
        // branch only matters when something else took it out during the undo window.
        if (!_items.Any(value => value.Id == item.Id))
        {
            // Workspace items are always visible; scoped items reappear only
            // when they still match the active context.
            if (item.ScopeKind == ContextScopeKind.Workspace || IsRelevantForActiveContext(item))
            {
                _items.Add(item);
            }
        }

        RebuildRubrics();
        StatusText = item is null ? "Removal could not be undone." : item.DisplayName + " restored.";
        _appStatusMessageService.Clear("context-remove-" + itemId);
        NotifyContextChanged();
    }

    /// <summary>
    /// Removing the dictionary entry first ensures each pending id is finalized at most once,
    /// whether this is reached from the timer or from FinalizePendingRemovals.
    /// </summary>
    private void FinalizePendingRemoval(string itemId)
    {
        if (!_pendingRemovals.Remove(itemId, out var pendingRemoval))
        {
            return;
        }

        pendingRemoval.Cancellation.Dispose();
        var item = pendingRemoval.Item;
        if (item is not null)
        {
            try
            {
                // The stored record is deleted before the in-memory list changes, so a failed
                // delete leaves _items untouched.
                _contextManagerService.DeletePersistedItem(item);
            }
            catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
            {
                item.IsPendingRemoval = false;
                StatusText = "Could not remove this item from context. Please retry.";
                ApplicationLifecycleDiagnostics.Write(
                    "context-removal-failed",
                    item.Id,
                    exception: ex);
                RebuildRubrics();
                NotifyContextChanged();
                return;
            }

            // Unlike the ordinal == comparisons elsewhere in this class, this id match ignores
            // case.
            _items.RemoveAll(value => string.Equals(value.Id, itemId, StringComparison.OrdinalIgnoreCase));
        }

        RebuildRubrics();
        _appStatusMessageService.Clear("context-remove-" + itemId);
        StatusText = "Removed from context. The original file was not deleted.";
        NotifyContextChanged();
    }

    /// <summary>
    /// The keys are copied with ToList because FinalizePendingRemoval removes entries from
    /// _pendingRemovals, and changing a dictionary while enumerating its live Keys throws.
    /// </summary>
    public void FinalizePendingRemovals()
    {
        foreach (var itemId in _pendingRemovals.Keys.ToList())
        {
            FinalizePendingRemoval(itemId);
        }
    }

    /// <summary>
    /// Scopes not listed fall back to the lower-case word "context", which reads naturally inside
    /// the removal message.
    /// </summary>
    private static string GetScopeDisplayName(ContextScopeKind scope)
    {
        return scope switch
        {
            ContextScopeKind.Lesson => "Lesson",
            ContextScopeKind.Sequence => "Sequence",
            ContextScopeKind.Classroom => "Classroom",
            ContextScopeKind.Workspace => "Workspace",
            _ => "context"
        };
    }

    /// <summary>
    /// Deletes without an undo window. The persisted record goes first, so an exception from
    /// DeletePersistedItem leaves the selected item in the list.
    /// </summary>
    public void DeleteSelectedItem()
    {
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        var wasWorkspaceItem = SelectedItem.ScopeKind == ContextScopeKind.Workspace;
        _contextManagerService.DeletePersistedItem(SelectedItem);
        RemoveSelectedItem(wasWorkspaceItem ? "Item deleted." : "Stored context item deleted.");
    }

    /// <summary>
    /// Requires a material id and a stored material. The active teaching context is switched to the
    /// material's ids before navigating, and the wizard always opens the existing material for
    /// editing rather than as a copy.
    /// </summary>
    private void OpenSelectedTeacherMaterial()
    {
        var materialId = ResolveMaterialId(SelectedItem);
        if (string.IsNullOrWhiteSpace(materialId))
        {
            StatusText = "Opening this item type will be added later.";
            return;
        }

        var material = _materialRepository.GetById(materialId);
        if (material is null)
        {
            StatusText = "Saved material could not be found.";
            return;
        }

        RestoreActiveTeachingContext(material);
        var navigated = _navigationService.NavigateToMaterialWizard(new MaterialWizardNavigationParameter
        {
            RouteId = MaterialRouteIds.CreateText,
            WizardId = MaterialRouteIds.CreateText.Value,
            MaterialId = material.Id,
            ClassroomId = material.ClassroomId,
            SequenceId = material.SequenceId,
            LessonId = material.LessonId,
            OpenAsCopy = false,
            OpenForEdit = true
        });

        StatusText = navigated ? "Material opened for editing." : "Material could not be opened.";
    }

    /// <summary>
    /// The failure reason returned by TryOpenWithDefaultApp goes into an app-wide error message,
    /// while the local status stays generic.
    /// </summary>
    private async Task OpenSelectedExternalFileAsync(ContextItem item)
    {
        if (item is null)
        {
            StatusText = "Select an item first.";
            return;
        }

        if (FileOpenService.TryOpenWithDefaultApp(item.FilePath, out var failureReason, item.DisplayName))
        {
            StatusText = "Opened externally in the default app.";
            return;
        }

        _appStatusMessageService.ShowError(
            item.DisplayName + " could not be opened: " + failureReason,
            sourceArea: "Context Manager");
        StatusText = "File could not be opened.";
    }

    /// <summary>
    /// Only non-blank ids are applied, so a material without a lesson id leaves the current active
    /// lesson unchanged.
    /// </summary>
    private void RestoreActiveTeachingContext(Material material)
    {
        if (!string.IsNullOrWhiteSpace(material.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(material.ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(material.SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(material.SequenceId);
        }

        if (!string.IsNullOrWhiteSpace(material.LessonId))
        {
            _activeTeachingContextService.SetActiveLesson(material.LessonId);
        }
    }

    /// <summary>
    /// Material-scoped items use their ScopeId. Otherwise the id must start with "material-",
    /// case-insensitively, and the rest is returned: "material-abc" gives "abc", while "note-1"
    /// gives null.
    /// </summary>
    private static string ResolveMaterialId(ContextItem item)
    {
        if (item is null)
        {
            return null;
        }

        if (item.ScopeKind == ContextScopeKind.Material && !string.IsNullOrWhiteSpace(item.ScopeId))
        {
            return item.ScopeId;
        }

        const string materialPrefix = "material-";
        return item.Id.StartsWith(materialPrefix, StringComparison.OrdinalIgnoreCase)
            ? item.Id[materialPrefix.Length..]
            : null;
    }

    /// <summary>
    /// Visible items are copied to a list first because the visible query is lazy over _items,
    /// which the loop below changes. Only the in-memory list shrinks; stored items remain.
    /// </summary>
    public void ClearContext()
    {
        var visibleItems = GetVisibleItems().ToList();
        if (visibleItems.Count == 0)
        {
            StatusText = "There is no visible context to clear.";
            return;
        }

        // Only one clear can be undone at a time; a second clear overwrites the saved list.
        _lastClearedItems = visibleItems;
        _canUndoClear = true;

        foreach (var item in visibleItems)
        {
            _items.Remove(item);
        }

        if (SelectedItem is not null && visibleItems.Contains(SelectedItem))
        {
            SelectedItem = null;
        }

        RebuildRubrics();
        StatusText = "Visible context cleared. Saved items were not deleted.";
        NotifyContextChanged();
    }

    /// <summary>
    /// Re-adds only items whose id is not already in _items, so anything added back since the clear
    /// is not duplicated. The undo state is then reset.
    /// </summary>
    public void UndoClear()
    {
        if (!CanUndoClear || _lastClearedItems is null)
        {
            StatusText = "There is no cleared context to restore.";
            return;
        }

        foreach (var item in _lastClearedItems.Where(item => !_items.Any(existing => existing.Id == item.Id)))
        {
            _items.Add(item);
        }

        _lastClearedItems = null;
        _canUndoClear = false;
        RebuildRubrics();
        StatusText = "Context restored.";
        NotifyContextChanged();
    }

    /// <summary>
    /// Maps the task kind string to an intent, with unknown strings falling back to Auto, and plans
    /// against the current Rubrics with a fixed budget of 4000. For example, it produces token text
    /// like "1200 / 4000 estimated tokens".
    /// </summary>
    public void RefreshBundlePreview(string taskKind)
    {
        var request = new ContextBundleRequest
        {
            TaskKind = taskKind,
            TaskIntent = taskKind switch
            {
                "MaterialDraft" => ContextTaskIntent.DirectNewMaterialGeneration,
                "MaterialVariation" => ContextTaskIntent.TransformationFromSelectedMaterial,
                "WorksheetDraft" => ContextTaskIntent.WorksheetAssembly,
                "LessonPlanDraft" => ContextTaskIntent.LessonPlanning,
                "TeachingMaterialReview" => ContextTaskIntent.TeachingMaterialReview,
                _ => ContextTaskIntent.Auto
            },
            CurrentScopeKind = _rubricDefinitionService.GetScopeKind(ActivePageTag),
            MaxTokenBudget = 4000
        };

        var bundle = _contextPlannerService.BuildBundle(request, Rubrics);
        CurrentBundle = bundle;
        CurrentBundleItems.Clear();
        foreach (var item in bundle.Items)
        {
            CurrentBundleItems.Add(item);
        }
        // ApplyPlannerDisplayState keys bundle items by ContextItemId, so the planner must return
        // distinct ids; ToDictionary throws on a duplicate key.
        ApplyPlannerDisplayState(bundle.Items);
        BundleWarnings.Clear();
        foreach (var warning in bundle.Warnings)
        {
            BundleWarnings.Add(warning);
        }

        BundleTokenText = $"{bundle.TotalEstimatedTokens} / {bundle.MaxTokenBudget} estimated tokens";
        BundleStatusText = bundle.Items.Count == 0
            ? "No additional context items selected for this task."
            : $"Planned {bundle.Items.Count} context item(s) for {taskKind}.";
        RaisePropertyChanged(nameof(HasBundleWarnings));
        RaisePropertyChanged(nameof(ActiveContextItemCount));
        RaisePropertyChanged(nameof(ReadyContextItemCount));
        RaisePropertyChanged(nameof(HasReadyContextDocuments));
        RaisePropertyChanged(nameof(NoReadyContextDocumentsVisibility));
        RaisePropertyChanged(nameof(ContextSummaryText));
        RaisePropertyChanged(nameof(ContextSummaryTooltip));
    }

    /// <summary>
    /// Unlike the preview, this plan always uses Material scope and the active classroom, sequence
    /// and lesson ids. Its candidates are visible, non-student-work items that pass
    /// IsPromptEligible.
    /// </summary>
    private ContextBundle GetDirectMaterialPlan()
    {
        return _contextPlannerService.BuildBundle(new ContextBundleRequest
        {
            TaskKind = "MaterialDraft",
            TaskIntent = ContextTaskIntent.DirectNewMaterialGeneration,
            CurrentScopeKind = ContextScopeKind.Material,
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            LessonId = _activeTeachingContextService.ActiveLessonId,
            MaxTokenBudget = 4000
        }, GetSummaryItems().Where(ContextPromptCandidateFilter.IsPromptEligible));
    }

    /// <summary>
    /// A bundle item reaches the prompt only when it is neither excluded nor paused and has a
    /// non-blank preview.
    /// </summary>
    private static bool IsPromptIncluded(ContextBundleItem item)
    {
        return item.InclusionDecision is not (ContextInclusionDecision.Excluded or ContextInclusionDecision.Paused)
            && !string.IsNullOrWhiteSpace(item.Preview);
    }

    /// <summary>
    /// Resets the preview text and clears planner badges on every item by applying an empty bundle.
    /// </summary>
    private void ClearBundlePreview()
    {
        CurrentBundle = null;
        CurrentBundleItems.Clear();
        ApplyPlannerDisplayState(Array.Empty<ContextBundleItem>());
        BundleWarnings.Clear();
        BundleTokenText = "No active preview.";
        BundleStatusText = "Open Material to preview planned context.";
        RaisePropertyChanged(nameof(HasBundleWarnings));
    }

    /// <summary>
    /// Items missing from the bundle get their badge and reason cleared, so labels from an earlier
    /// preview do not linger.
    /// </summary>
    private void ApplyPlannerDisplayState(IEnumerable<ContextBundleItem> bundleItems)
    {
        var byId = bundleItems.ToDictionary(item => item.ContextItemId);
        foreach (var item in _items)
        {
            if (byId.TryGetValue(item.Id, out var plannedItem))
            {
                item.PlannerDecisionBadgeText = GetPlannerDecisionLabel(plannedItem.InclusionDecision);
                item.PlannerReasonText = plannedItem.Reason;
            }
            else
            {
                item.PlannerDecisionBadgeText = null;
                item.PlannerReasonText = null;
            }
        }
    }

    /// <summary>
    /// Changes only the in-memory list; callers handle persistence before calling it.
    /// </summary>
    private void RemoveSelectedItem(string statusText)
    {
        var selectedItem = SelectedItem;
        if (selectedItem is null)
        {
            return;
        }

        _items.Remove(selectedItem);
        SelectedItem = null;
        RebuildRubrics();
        StatusText = statusText;
        NotifyContextChanged();
    }

    /// <summary>
    /// Builds one rubric per definition for ActivePageTag, grouping items by an exact RubricKey
    /// match. An item whose key matches no definition appears in no rubric.
    /// </summary>
    private void RebuildRubrics()
    {
        Rubrics.Clear();
        foreach (var definition in _rubricDefinitionService.GetRubrics(ActivePageTag))
        {
            Rubrics.Add(new ContextRubricViewModel(
                definition.Key,
                definition.Title,
                definition.IsExpanded,
                _items.Where(item => item.RubricKey == definition.Key)));
        }

        // Sections are rebuilt before the selection check so the visibility test runs against the
        // new state.
        RebuildContextSections();
        if (SelectedItem is not null && !IsCurrentVisibleItem(SelectedItem))
        {
            SelectedItem = null;
        }

        RaiseContextPropertiesChanged();
    }

    /// <summary>
    /// Sections are added in a fixed order. The worksheet-sources section exists only while an
    /// active worksheet id is set.
    /// </summary>
    private void RebuildContextSections()
    {
        ContextSections.Clear();
        ContextSections.Add(new ContextSectionViewModel(
            "workspace",
            "Workspace",
            _items.Where(IsWorkspaceSectionItem),
            "No workspace items yet. Workspace items stay available during this session."));
        ContextSections.Add(new ContextSectionViewModel(
            "classroom",
            "Classroom",
            _items.Where(item => item.ScopeKind == ContextScopeKind.Classroom),
            GetContextEmptyText("No classroom context items.")));
        ContextSections.Add(new ContextSectionViewModel(
            "sequence",
            "Sequence",
            _items.Where(item => item.ScopeKind == ContextScopeKind.Sequence),
            GetContextEmptyText("No sequence context items.")));
        ContextSections.Add(new ContextSectionViewModel(
            "lesson",
            "Lesson",
            _items.Where(item => item.ScopeKind == ContextScopeKind.Lesson),
            GetContextEmptyText("No lesson context items.")));
        if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveWorksheetId))
        {
            ContextSections.Add(new ContextSectionViewModel(
                "worksheet-sources",
                "Worksheet sources",
                _items.Where(IsWorksheetsSectionItem),
                "No sources are stored for this worksheet."));
        }
        ContextSections.Add(new ContextSectionViewModel(
            "materials",
            "Materials",
            _items.Where(IsMaterialsSectionItem),
            GetContextEmptyText("No materials in this lesson.")));
        RaisePropertyChanged(nameof(ContextSections));
    }

    /// <summary>
    /// Shows the scoped empty text only when some teaching context is active; otherwise it prompts
    /// the user to pick one.
    /// </summary>
    private string GetContextEmptyText(string scopedEmptyText)
    {
        return HasAnyActiveTeachingContext()
            ? scopedEmptyText
            : "Select a classroom, sequence, or lesson to see context-specific items.";
    }

    private IEnumerable<ContextItem> GetVisibleItems()
    {
        return _items.Where(IsCurrentVisibleItem);
    }

    /// <summary>
    /// Student work is left out of summaries and, through GetDirectMaterialPlan, out of direct
    /// material planning.
    /// </summary>
    private IEnumerable<ContextItem> GetSummaryItems()
    {
        return GetVisibleItems()
            .Where(item => item.SourceKind != ContextSourceKind.StudentWork);
    }

    /// <summary>
    /// An item counts as visible only if an item with the same id is still in _items and it matches
    /// a section predicate or has Evaluation scope.
    /// </summary>
    private bool IsCurrentVisibleItem(ContextItem item)
    {
        return item is not null
               && _items.Any(existing => existing.Id == item.Id)
               && (IsWorkspaceSectionItem(item)
                   || item.ScopeKind == ContextScopeKind.Classroom
                   || item.ScopeKind == ContextScopeKind.Sequence
                   || item.ScopeKind == ContextScopeKind.Lesson
                   || IsMaterialsSectionItem(item)
                   || IsWorksheetsSectionItem(item)
                   || item.ScopeKind == ContextScopeKind.Evaluation);
    }
}

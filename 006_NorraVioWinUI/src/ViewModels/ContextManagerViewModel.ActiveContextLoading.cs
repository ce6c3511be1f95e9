/*
 * Rebuilds the view model's context item list whenever the active teaching context changes, and
 * builds labels and processing states for imported resources. ReloadForActiveContextAsync takes a
 * new reload version and yields. LoadPersistedItemsForActivePage then drops every non-workspace
 * item and reloads, in order, persisted workspace items, items for the page's visible rubrics,
 * items scoped to the active classroom, sequence, lesson and worksheet ids, and materials and
 * worksheets read from the repositories. Scoped persisted items go through
 * AddContextOwnedItemIfRelevant, which filters out pending removals, exclusions and items not
 * matching the active ids, and skips ids already present. Afterwards rubrics are rebuilt and the
 * earlier selection is restored by Id.
 */
namespace NorraVio.WinUI.ViewModels;

using System.Diagnostics;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Classroom, sequence and lesson targets need their own active id. Material targets accept
    /// teacher-material items with no active scope, and otherwise need some id from
    /// GetMostSpecificActiveScopeId, as worksheet and evaluation targets do. Every other scope
    /// kind, such as Workspace, is always allowed.
    /// </summary>
    private bool CanAssignToTarget(ContextAddTarget target, ContextItem item) =>
        target.ScopeKind switch
        {
            ContextScopeKind.Classroom => !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId),
            ContextScopeKind.Sequence => !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId),
            ContextScopeKind.Lesson => !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId),
            ContextScopeKind.Material => item.SourceKind == ContextSourceKind.TeacherMaterial ||
                                         !string.IsNullOrWhiteSpace(GetMostSpecificActiveScopeId()),
            ContextScopeKind.Worksheet => !string.IsNullOrWhiteSpace(GetMostSpecificActiveScopeId()),
            ContextScopeKind.Evaluation => !string.IsNullOrWhiteSpace(GetMostSpecificActiveScopeId()),
            _ => true
        };

    /// <summary>
    /// The workspace section holds classroom-scoped items as well as workspace ones.
    /// </summary>
    private static bool IsWorkspaceSectionItem(ContextItem item) =>
        item.ScopeKind is ContextScopeKind.Workspace or ContextScopeKind.Classroom;

    private static bool IsMaterialsSectionItem(ContextItem item) =>
        item.ScopeKind == ContextScopeKind.Material;

    private static bool IsWorksheetsSectionItem(ContextItem item) =>
        item.ScopeKind == ContextScopeKind.Worksheet;

    /// <summary>
    /// FullContent and ExtractedContent share the label "Extracted content". Any unlisted value
    /// shows as "Metadata only", the same as MetadataOnly.
    /// </summary>
    private static string GetPlannerDecisionLabel(ContextInclusionDecision decision) =>
        decision switch
        {
            ContextInclusionDecision.FullContent => "Extracted content",
            ContextInclusionDecision.ExtractedContent => "Extracted content",
            ContextInclusionDecision.Summary => "Summary",
            ContextInclusionDecision.MetadataOnly => "Metadata only",
            ContextInclusionDecision.NotIncluded => "Not included",
            _ => "Metadata only"
        };

    /// <summary>
    /// Tries these in order: the preferred key, then "Sources" on the material page, then
    /// "Materials", then the service default for the page. Only the first match ignores case.
    /// </summary>
    private string ResolveVisibleRubricKey(string? preferredRubricKey)
    {
        if (Rubrics.Any(rubric => string.Equals(rubric.Key, preferredRubricKey, StringComparison.OrdinalIgnoreCase)))
        {
            // Returns the rubric's own casing, so a preferred "materials" yields "Materials".
            return Rubrics.First(rubric => string.Equals(rubric.Key, preferredRubricKey, StringComparison.OrdinalIgnoreCase)).Key;
        }

        if (ActivePageTag == "material" && Rubrics.Any(rubric => rubric.Key == "Sources"))
        {
            return "Sources";
        }

        if (Rubrics.Any(rubric => rubric.Key == "Materials"))
        {
            return "Materials";
        }

        return _rubricDefinitionService.GetDefaultRubricKey(ActivePageTag);
    }

    /// <summary>
    /// The scope id is applied before the item is added and persisted, so the stored record carries
    /// the active scope.
    /// </summary>
    private void AddContextItemInternal(ContextItem item, string statusText)
    {
        ApplyActiveScopeId(item);
        _items.Add(item);
        var persisted = _contextManagerService.PersistAddedItem(item);
        DisableUndoClear();
        RebuildRubrics();
        SelectItem(item);
        IsOpen = true;
        // The item stays in _items even when persisting returns false; only the status message
        // changes.
        StatusText = persisted
            ? statusText
            : "Text was processed, but full extracted text is too large to persist in v0.";
        NotifyContextChanged();
    }

    private ContextItem CreateContextItemFromImportedResource(ImportedResource resource, ContextAddTarget target)
    {
        return _importedResourceContextItemMapper.Map(resource, target);
    }

    /// <summary>
    /// Failed always wins. Text in either ExtractedText or TranscriptText gives Processed, and so
    /// does an Extracted or Ready status with no text. Anything else is Imported, for example
    /// NeedsReview with both texts empty.
    /// </summary>
    private static ContextProcessingState ResolveContextProcessingState(ImportedResource resource)
    {
        if (resource.Status == ImportedResourceStatus.Failed)
        {
            return ContextProcessingState.Failed;
        }

        var hasExtractedText = !string.IsNullOrWhiteSpace(resource.ExtractedText) ||
                               !string.IsNullOrWhiteSpace(resource.TranscriptText);
        if (!hasExtractedText &&
            resource.Status is ImportedResourceStatus.Extracted or ImportedResourceStatus.Ready)
        {
            hasExtractedText = true;
        }

        return hasExtractedText
            ? ContextProcessingState.Processed
            : ContextProcessingState.Imported;
    }

    private static string BuildImportedResourceDescription(ImportedResource resource)
    {
        var baseType = $"{GetResourceKindLabel(resource.Kind)} - {GetResourceTypeLabel(resource.Type)}";
        // An image with no transcript is marked "Not processed" whatever its warnings say.
        if (resource.Kind == ImportedResourceKind.Image && string.IsNullOrWhiteSpace(resource.TranscriptText))
        {
            return $"{baseType} - Not processed";
        }

        // A warning containing "OCR" or "No selectable PDF text", in any case, adds the suffix. A
        // PDF of student work with the warning "OCR recommended" becomes "PDF - Student work - OCR
        // required".
        return resource.Warnings.Any(warning =>
            warning.Contains("OCR", StringComparison.OrdinalIgnoreCase) ||
            warning.Contains("No selectable PDF text", StringComparison.OrdinalIgnoreCase))
            ? $"{baseType} - OCR required"
            : baseType;
    }

    private string BuildImportedResourceProcessingMessage(
        ImportedResource resource,
        ImportedResourceStorageTarget storageTarget)
    {
        var storageLabel = storageTarget == ImportedResourceStorageTarget.EncryptedStudentStorage
            ? "Encrypted student storage"
            : "Standard teacher storage";
        // Each warning passes through ToTeacherFacingImageWarning, and blank results are dropped.
        // When nothing is left, no "Warnings:" part is appended.
        var warnings = resource.Warnings
            .Select(ToTeacherFacingImageWarning)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .ToList();
        var warningText = warnings.Count == 0
            ? string.Empty
            : " Warnings: " + string.Join(" ", warnings);

        // The status enum is written by its member name.
        return $"Import status: {resource.Status}. Storage target: {storageLabel}.{warningText}";
    }

    private static string BuildImportedResourceStatusText(
        ImportedResource resource,
        ContextAddTarget target)
    {
        // Failed imports are named by original file name; every other status uses the resource
        // title and the target's display name.
        if (resource.Status == ImportedResourceStatus.Failed)
        {
            return $"Import failed for {resource.OriginalFileName}.";
        }

        return resource.Status == ImportedResourceStatus.NeedsReview
            ? $"{resource.Title} added to {target.DisplayName}; review warnings."
            : $"{resource.Title} imported to {target.DisplayName}.";
    }

    private static string GetResourceKindLabel(ImportedResourceKind kind) =>
        kind switch
        {
            ImportedResourceKind.TextDocument => "Text document",
            ImportedResourceKind.WebPage => "Website snapshot",
            ImportedResourceKind.MixedPdf => "PDF",
            ImportedResourceKind.Image => "Image",
            ImportedResourceKind.Audio => "Audio",
            ImportedResourceKind.Video => "Video",
            _ => "File"
        };

    /// <summary>
    /// Types without a listed label show their enum member name.
    /// </summary>
    private static string GetResourceTypeLabel(ImportedResourceType type) =>
        type switch
        {
            ImportedResourceType.BackgroundInformation => "Background information",
            ImportedResourceType.StudentWork => "Student work",
            ImportedResourceType.AssessmentTemplate => "Assessment template",
            ImportedResourceType.SolutionOrExpectation => "Solution or expectation",
            ImportedResourceType.AssessmentStandard => "Assessment standard",
            _ => type.ToString()
        };

    /// <summary>
    /// Returns true when clearing context-owned items removed the selected item. The caller uses
    /// this to choose its status message.
    /// </summary>
    private bool LoadPersistedItemsForActivePage()
    {
        var stopwatch = Stopwatch.StartNew();
        var removedSelection = RemoveContextOwnedItems();

        // Workspace items come straight from the service, without the relevance filter, which
        // would reject the Workspace scope kind.
        foreach (var item in _contextManagerService.GetPersistedItemsByScope(ContextScopeKind.Workspace, null))
        {
            // Workspace items survive RemoveContextOwnedItems, so a linear Id check
            // keeps them from being added twice.
            if (_items.All(existing => existing.Id != item.Id))
            {
                _items.Add(item);
            }
        }

        // The "workspace" rubric is left out because its items were loaded just above. Keys
        // compare ignoring case, so ToDictionary throws if two rubric keys differ only by case.
        var scopeKindByRubricKey = _rubricDefinitionService
            .GetRubrics(ActivePageTag)
            .Where(rubric => !string.Equals(rubric.Key, "workspace", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                rubric => rubric.Key,
                rubric => _rubricDefinitionService.GetScopeKindForRubric(ActivePageTag, rubric.Key),
                StringComparer.OrdinalIgnoreCase);

        foreach (var item in _contextManagerService.GetPersistedItemsForVisibleRubrics(scopeKindByRubricKey))
        {
            AddContextOwnedItemIfRelevant(item);
        }

        // Scoped items come after the rubric pass, and repeated ids are skipped. Materials and
        // worksheets follow with their own matching, which updates items already present in place.
        LoadActiveScopedContextItems();
        LoadActiveContextMaterials();
        LoadActiveContextWorksheets();

        // Runs only after every source has added its items.
        ReapplySessionStatesAfterReload();
        stopwatch.Stop();
        return removedSelection;
    }

    /// <summary>
    /// Starts the reload without awaiting it, so exceptions from the returned task are not observed
    /// here.
    /// </summary>
    public void ReloadForActiveContext()
    {
        _ = ReloadForActiveContextAsync();
    }

    public async Task ReloadForActiveContextAsync()
    {
        var openingStopwatch = Stopwatch.StartNew();
        // Each call takes a new version. A call that sees a later version after a step stops and
        // leaves the rest to the newer call. If call A holds 5 and call B raises it to 6, A
        // returns when it resumes after the yield.
        var reloadVersion = Interlocked.Increment(ref _activeContextReloadVersion);
        var teachingContextKey = BuildActiveTeachingContextKey();
        // The selected Id is captured before yielding, so the selection at request time is the one
        // restored.
        var selectedId = SelectedItem?.Id;
        StatusText = "Updating context...";
        // Lets the caller continue, with the status text already set, before the synchronous load
        // runs.
        await Task.Yield();
        if (reloadVersion != _activeContextReloadVersion)
        {
            return;
        }

        var removedSelection = LoadPersistedItemsForActivePage();
        // Checked again after loading, so an outdated call does not touch rubrics, selection or
        // status.
        if (reloadVersion != _activeContextReloadVersion)
        {
            return;
        }

        RebuildRubrics();
        ContextItem? reselected = null;
        // Reselection matches by Id because reloaded items can be new instances. With no match,
        // SelectedItem becomes null.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            reselected = _items.FirstOrDefault(item => item.Id == selectedId);
            SelectedItem = reselected;
        }

        // The key is stored only when a reload completes. The context-changed handler compares
        // against it.
        _lastReloadTeachingContextKey = teachingContextKey;
        // The "cleared" message appears only when the old selection was removed and no item with
        // its Id came back.
        StatusText = removedSelection && reselected is null
            ? "Selection cleared because the context changed."
            : "Context updated.";
        NotifyContextChanged();
        openingStopwatch.Stop();
    }

    /// <summary>
    /// An unchanged teaching context key skips the reload and only raises the selection properties
    /// again.
    /// </summary>
    private async void ActiveTeachingContextService_ContextChanged(object? sender, EventArgs e)
    {
        var currentKey = BuildActiveTeachingContextKey();
        if (string.Equals(_lastReloadTeachingContextKey, currentKey, StringComparison.Ordinal))
        {
            RaiseSelectionPropertiesChanged();
            return;
        }

        await ReloadForActiveContextAsync();
    }

    /// <summary>
    /// Returns true only when an item was selected and no remaining item has its Id. In that case
    /// SelectedItem is also cleared.
    /// </summary>
    private bool RemoveContextOwnedItems()
    {
        var selectedItem = SelectedItem;
        // Keeps only workspace items; everything scoped to a classroom, sequence, lesson,
        // material, worksheet or evaluation is reloaded for the new context.
        _items.RemoveAll(item => item.ScopeKind != ContextScopeKind.Workspace);
        if (selectedItem is not null && _items.All(item => item.Id != selectedItem.Id))
        {
            SelectedItem = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Material items are read for the lesson, sequence and classroom ids, so material attached at
    /// any of these levels can appear. Blank ids are skipped in AddPersistedScopeItems.
    /// </summary>
    private void LoadActiveScopedContextItems()
    {
        AddPersistedScopeItems(ContextScopeKind.Classroom, _activeTeachingContextService.ActiveClassroomId);
        AddPersistedScopeItems(ContextScopeKind.Sequence, _activeTeachingContextService.ActiveSequenceId);
        AddPersistedScopeItems(ContextScopeKind.Lesson, _activeTeachingContextService.ActiveLessonId);
        AddPersistedScopeItems(ContextScopeKind.Material, _activeTeachingContextService.ActiveLessonId);
        AddPersistedScopeItems(ContextScopeKind.Material, _activeTeachingContextService.ActiveSequenceId);
        AddPersistedScopeItems(ContextScopeKind.Material, _activeTeachingContextService.ActiveClassroomId);
        AddPersistedScopeItems(ContextScopeKind.Worksheet, _activeTeachingContextService.ActiveWorksheetId);
    }

    /// <summary>
    /// Builds an item from the active lesson and its plan phases. Nothing is added without an
    /// active lesson id or when the repository returns no lesson.
    /// </summary>
    private void LoadActiveLessonPlanArtifact()
    {
        var lessonId = _activeTeachingContextService.ActiveLessonId;
        if (string.IsNullOrWhiteSpace(lessonId))
        {
            return;
        }

        var lesson = _lessonRepository.GetById(lessonId);
        if (lesson is null)
        {
            return;
        }

        var phases = _lessonPlanItemRepository.GetByLessonId(lesson.Id);
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(lesson.LearningObjectives))
        {
            lines.Add("Learning objectives: " + lesson.LearningObjectives);
        }
        if (!string.IsNullOrWhiteSpace(lesson.SuccessCriteria))
        {
            lines.Add("Success criteria: " + lesson.SuccessCriteria);
        }
        if (!string.IsNullOrWhiteSpace(lesson.Notes))
        {
            lines.Add("Notes: " + lesson.Notes);
        }
        lines.Add($"Lesson phases: {phases.Count}");
        // At most eight phases are listed by SortOrder, while the count line reports all of them:
        // with 12 phases it reads "Lesson phases: 12" and lists eight.
        foreach (var phase in phases.OrderBy(item => item.SortOrder).Take(8))
        {
            var label = FirstNonEmpty(phase.Stage, phase.Activity, "Lesson phase");
            var detail = FirstNonEmpty(phase.Activity, phase.Material, phase.SoldeRends);
            // When the detail is blank, the line is just the label.
            lines.Add(string.IsNullOrWhiteSpace(detail) ? label : $"{label}: {detail}");
        }

        var content = string.Join(Environment.NewLine, lines);
        var now = DateTime.UtcNow;
        // The fixed "lesson-plan-" id prefix lets a repeated load match the same item by Id in
        // AddContextOwnedItemIfRelevant.
        var item = new ContextItem
        {
            Id = "lesson-plan-" + lesson.Id,
            DisplayName = "Lesson Plan: " + FirstNonEmpty(lesson.Title, "Untitled lesson"),
            ScopeKind = ContextScopeKind.Lesson,
            ScopeId = lesson.Id,
            RubricKey = "Lesson",
            SourceKind = ContextSourceKind.Lesson,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.Processed,
            UseMode = ContextUseMode.AutoRespect,
            ExtractedPreview = CreatePreview(content, 700),
            Summary = CreatePreview(content, 700),
            TokenEstimate = Math.Max(50, lines.Sum(line => line.Length) / 4),
            DescriptionLine1 = "Lesson Plan",
            DescriptionLine2 = "Saved lesson plan",
            ProcessingMessage = "Saved Lesson Plan artifact. It is visible for orientation and is not automatic context for ordinary material generation.",
            ProcessedAt = lesson.UpdatedAt == default ? now : lesson.UpdatedAt,
            CreatedAt = lesson.CreatedAt == default ? now : lesson.CreatedAt,
            UpdatedAt = lesson.UpdatedAt == default ? now : lesson.UpdatedAt
        };

        AddContextOwnedItemIfRelevant(item);
    }

    private void AddPersistedScopeItems(ContextScopeKind scopeKind, string? scopeId)
    {
        // No active id at a level means nothing is loaded for it.
        if (string.IsNullOrWhiteSpace(scopeId))
        {
            return;
        }

        foreach (var item in _contextManagerService.GetPersistedItemsByScope(scopeKind, scopeId))
        {
            AddContextOwnedItemIfRelevant(item);
        }
    }

    private void AddContextOwnedItemIfRelevant(ContextItem item)
    {
        // Pending removals, exclusions and items that don't match the active context are dropped
        // before anything else.
        if (IsPendingRemoval(item.Id) || _contextManagerService.IsExcluded(item.Id) || !IsRelevantForActiveContext(item))
        {
            return;
        }

        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            // The teacher-material item is refreshed before the duplicate check. If an item with
            // the same Id is already present, the refreshed copy is discarded.
            RefreshTeacherMaterialContextItemFromRepository(item);
        }

        if (_items.Any(existing => existing.Id == item.Id))
        {
            return;
        }

        _items.Add(item);
    }

    private bool IsRelevantForActiveContext(ContextItem item)
    {
        // Evaluation items are never relevant here, and Workspace falls to the default, so
        // workspace items come in only through the direct workspace loop.
        return item.ScopeKind switch
        {
            ContextScopeKind.Classroom => MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveClassroomId),
            ContextScopeKind.Sequence => MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveSequenceId),
            ContextScopeKind.Lesson => MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveLessonId),
            ContextScopeKind.Material => IsRelevantMaterialContextItem(item),
            ContextScopeKind.Worksheet =>
                IsRelevantWorksheetContextItem(item),
            ContextScopeKind.Evaluation => false,
            _ => false
        };
    }

    private bool IsRelevantWorksheetContextItem(ContextItem item)
    {
        // Items that are worksheets themselves are left out here. LoadActiveContextWorksheets
        // supplies them.
        return item.SourceKind != ContextSourceKind.Worksheet &&
               MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveWorksheetId);
    }

    private bool IsRelevantMaterialContextItem(ContextItem item)
    {
        // Material items that are not teacher material match if their scope id equals the active
        // lesson, sequence or classroom id.
        if (item.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            return MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveLessonId) ||
                   MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveSequenceId) ||
                   MatchesScope(item.ScopeId, _activeTeachingContextService.ActiveClassroomId);
        }

        // Teacher material is judged by the material record. A missing material id, or a material
        // the repository doesn't return, makes the item irrelevant.
        var materialId = ResolveMaterialId(item);
        if (string.IsNullOrWhiteSpace(materialId))
        {
            return false;
        }

        var material = _materialRepository.GetById(materialId);
        return material is not null && IsMaterialRelevantForActiveContext(material);
    }

    private void LoadActiveContextMaterials()
    {
        foreach (var material in GetActiveContextMaterials())
        {
            // Reuses the persisted teacher-material item for this material if there is one;
            // otherwise a new item is created under the "Materials" rubric.
            var contextItem = _contextManagerService.GetPersistedItemsByScope(ContextScopeKind.Material, material.Id)
                    .FirstOrDefault(item => item.SourceKind == ContextSourceKind.TeacherMaterial)
                ?? _contextManagerService.CreateTeacherMaterialItem(
                    material,
                    "Materials");

            if (IsPendingRemoval(contextItem.Id) || _contextManagerService.IsExcluded(contextItem.Id))
            {
                continue;
            }

            contextItem.DescriptionLine2 = ResolveMaterialScopeLabel(material);
            RefreshTeacherMaterialContextItem(contextItem, material);
            // A match by Id or by resolved material id keeps the existing instance. It takes the
            // new availability and use mode and is refreshed, and the new item is not added.
            var existing = _items.FirstOrDefault(item =>
                string.Equals(item.Id, contextItem.Id, StringComparison.Ordinal) ||
                string.Equals(ResolveTeacherMaterialId(item), material.Id, StringComparison.Ordinal));
            if (existing is not null)
            {
                existing.AvailabilityState = contextItem.AvailabilityState;
                existing.UseMode = contextItem.UseMode;
                RefreshTeacherMaterialContextItem(existing, material);
                continue;
            }

            _items.Add(contextItem);
        }
    }

    private IReadOnlyList<Material> GetActiveContextMaterials()
    {
        // With no active teaching context, no materials are loaded.
        if (!HasAnyActiveTeachingContext())
        {
            return [];
        }

        // Materials from the three levels are merged by id, ignoring case. A material linked to
        // both the classroom and the lesson appears once.
        var materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        AddMaterials(materials, _activeTeachingContextService.ActiveClassroomId, _materialRepository.GetByClassroomId);
        AddMaterials(materials, _activeTeachingContextService.ActiveSequenceId, _materialRepository.GetBySequenceId);
        AddMaterials(materials, _activeTeachingContextService.ActiveLessonId, _materialRepository.GetByLessonId);

        // Only relevant materials are kept, ordered newest first and then by title.
        return materials.Values
            .Where(IsMaterialRelevantForActiveContext)
            .OrderByDescending(material => material.UpdatedAt)
            .ThenBy(material => material.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void LoadActiveContextWorksheets()
    {
        foreach (var worksheet in GetActiveContextWorksheets())
        {
            // A fresh item is built for each worksheet, but it is added only when nothing matches
            // it by Id or by worksheet source and scope id.
            var contextItem = CreateWorksheetContextItem(worksheet);
            var existing = _items.FirstOrDefault(item =>
                string.Equals(item.Id, contextItem.Id, StringComparison.Ordinal) ||
                item.SourceKind == ContextSourceKind.Worksheet &&
                string.Equals(item.ScopeId, worksheet.Id, StringComparison.Ordinal));
            if (existing is not null)
            {
                // Only display fields, previews, token estimate and UpdatedAt are copied. The
                // existing item keeps its availability, use mode and other state.
                existing.DisplayName = contextItem.DisplayName;
                existing.DescriptionLine1 = contextItem.DescriptionLine1;
                existing.DescriptionLine2 = contextItem.DescriptionLine2;
                existing.ExtractedPreview = contextItem.ExtractedPreview;
                existing.Summary = contextItem.Summary;
                existing.TokenEstimate = contextItem.TokenEstimate;
                existing.UpdatedAt = contextItem.UpdatedAt;
                continue;
            }

            _items.Add(contextItem);
        }
    }
}

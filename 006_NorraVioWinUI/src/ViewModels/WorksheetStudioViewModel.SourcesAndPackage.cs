/*
 * Builds the worksheet's list of source references, checks them for export, turns the worksheet
 * into an output package, and saves unsaved edits as a session draft. LoadWorksheetSourceOptions
 * merges the rows already in memory, or the stored rows, with eligible ambient context items, then
 * rebuilds SourceReferences in display order. ValidateSourceReferences refreshes availability for
 * included rows, and BuildWorksheetPackage runs it before copying those rows into the package
 * snapshot. ResolveExportSectionContent fills material-backed sections, and ResetState clears the
 * editor. PreserveDraftIfNeeded stores a dirty editor in both DraftSnapshots and the session draft
 * registry, and the registry callbacks capture the draft instance id.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Services.Provenance;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds SourceReferences from scratch. Each call re-reads availability and context state,
    /// so it can add ambient rows, drop rows that are no longer eligible, and rewrite validation
    /// messages.
    /// </summary>
    private void LoadWorksheetSourceOptions()
    {
        // The rows are cloned, so the Availability and ValidationMessage writes below go to the
        // copies and not to the objects that were in the collection.
        var existingSources = SourceReferences
            .Select(CloneSourceReference)
            .ToList();

        // A worksheet without an id has never been saved, so it has no stored rows to load.
        var persistedSources = string.IsNullOrWhiteSpace(WorksheetId)
            ? new List<WorksheetSourceReference>()
            : _sourceReferenceRepository
                .GetWorksheetSources(WorksheetId)
                .ToList();

        // Rows already in memory win outright: stored rows are used only when the in-memory list
        // is empty, and the two lists are never merged.
        var sourceUsages = (existingSources.Count > 0 ? existingSources : persistedSources)
            .OrderBy(source => source.DisplayOrder)
            .ToList();
        var knownIds = sourceUsages
            .Select(source => source.SourceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // New ambient rows are numbered after the highest existing order. For example, orders 0, 2
        // and 5 give 6, then 7, and so on.
        var nextDisplayOrder = sourceUsages.Count == 0 ? 0 : sourceUsages.Max(source => source.DisplayOrder) + 1;

        // Only active items that are not force-excluded are kept, and duplicate ids are collapsed
        // case-insensitively, keeping the first one.
        var eligibleAmbientItems = _contextManagerViewModel.GetVisibleContextItems()
            .Where(item => item.AvailabilityState == ContextAvailabilityState.Active)
            .Where(item => item.UseMode != ContextUseMode.ForceExclude)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // A single batch lookup covers both the existing rows and the ambient candidates, and the
        // loops below reuse its result.
        var availabilityById = _sourceRepresentationResolver.GetAvailableRepresentations(
            sourceUsages.Select(source => source.SourceId)
                .Concat(eligibleAmbientItems.Select(item => item.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList());
        // ToDictionary cannot throw on duplicate keys here because the items were already grouped
        // by the same case-insensitive comparer.
        var eligibleItemsById = eligibleAmbientItems.ToDictionary(
            item => item.Id,
            StringComparer.OrdinalIgnoreCase);

        // Ambient items that already have a row are skipped, and so are items that fail the export
        // policy. A missing availability entry is treated as an empty availability.
        foreach (var item in eligibleAmbientItems.Where(item => !knownIds.Contains(item.Id)))
        {
            var availability = availabilityById.TryGetValue(item.Id, out var value)
                ? value
                : new SourceRepresentationAvailability();
            if (!SourceExportPolicy.Evaluate(item, availability).IsEligible)
            {
                continue;
            }

            sourceUsages.Add(new WorksheetSourceReference
            {
                SourceId = item.Id,
                SourceTitle = FirstNonEmpty(item.DisplayName, "Source"),
                // Ambient workspace items remain opt-in for worksheets even when their
                // lesson-plan context state is Include. Explicit worksheet source rows
                // are persisted and therefore remain authoritative.
                IsIncluded = false,
                ContentSelectionMode = SourceExportPolicy.GetDefaultContentSelection(item),
                RenderRepresentation = SourceExportPolicy.GetDefaultRepresentation(item, availability),
                DisplayOrder = nextDisplayOrder++
            });
        }

        // The collection is cleared only after all the inputs have been gathered from the cloned
        // and stored lists.
        SourceReferences.Clear();
        foreach (var source in sourceUsages.OrderBy(source => source.DisplayOrder))
        {
            // Rows pending removal stay visible with a fixed message, and they skip the
            // eligibility checks, normalization and resolver validation.
            if (_contextManagerViewModel.IsPendingRemoval(source.SourceId))
            {
                source.Availability = new SourceRepresentationAvailability
                {
                    UnavailableReason = "Pending removal"
                };
                source.ValidationMessage = "This source is being removed from context.";
                SourceReferences.Add(source);
                continue;
            }

            // When the lookup has no entry, the row keeps whatever Availability it already
            // carried.
            if (availabilityById.TryGetValue(source.SourceId, out var availability))
            {
                source.Availability = availability;
            }

            // Rows whose ambient item now fails the policy are dropped. Rows with no matching
            // ambient item are not checked here.
            if (eligibleItemsById.TryGetValue(source.SourceId, out var ambientItem)
                && !SourceExportPolicy.Evaluate(ambientItem, source.Availability).IsEligible)
            {
                continue;
            }

            // A row that is neither stored nor in the earlier in-memory list is a fresh ambient
            // row. It is kept only if the source offers a printable original or a transcript.
            var hasPersistedSourceRow = persistedSources.Any(value => string.Equals(value.SourceId, source.SourceId, StringComparison.OrdinalIgnoreCase));
            var hasDraftSourceRow = existingSources.Any(value => string.Equals(value.SourceId, source.SourceId, StringComparison.OrdinalIgnoreCase));
            if (!hasPersistedSourceRow
                && !hasDraftSourceRow
                && !source.Availability.HasPrintableOriginal
                && !source.Availability.HasTranscript)
            {
                continue;
            }

            NormalizeSourceConfiguration(source, eligibleItemsById.TryGetValue(source.SourceId, out var item) ? item : null);
            // A null result from the resolver becomes an empty string, so ValidationMessage is
            // never null for the rows added here.
            source.ValidationMessage = _sourceRepresentationResolver.ValidateConfiguration(source, source.Availability) ?? "";
            SourceReferences.Add(source);
        }
    }

    private static void NormalizeSourceConfiguration(WorksheetSourceReference source, ContextItem? item)
    {
        SourceExportPolicy.NormalizeExportSelection(source, source.Availability, item);
    }

    /// <summary>
    /// Refreshes availability and normalization only for included rows. Excluded rows keep their
    /// last availability and message. A source missing from the lookup gets an empty availability,
    /// and no context item is passed to the normalizer.
    /// </summary>
    private void ValidateSourceReferences()
    {
        var selectedSources = SourceReferences
            .Where(source => source.IsIncluded)
            .ToList();
        var availabilityById = _sourceRepresentationResolver.GetAvailableRepresentations(
            selectedSources.Select(source => source.SourceId).ToList());

        foreach (var source in selectedSources)
        {
            var availability = availabilityById.TryGetValue(source.SourceId, out var value)
                ? value
                : new SourceRepresentationAvailability();
            source.Availability = availability;
            SourceExportPolicy.NormalizeExportSelection(source, availability, null);
            source.ValidationMessage = _sourceRepresentationResolver.ValidateConfiguration(source, source.Availability) ?? "";
        }
    }

    /// <summary>
    /// Validation runs first so that the cloned rows in the snapshot carry fresh availability. The
    /// clones keep the package apart from later edits to the live rows.
    /// </summary>
    private DocumentOutputPackage BuildWorksheetPackage(TeachingWorksheet worksheet, IReadOnlyList<WorksheetSection> sections, string audience)
    {
        ValidateSourceReferences();
        var package = _worksheetPackageService.BuildWorksheetDocumentOutputPackage(
            new WorksheetOutputSnapshot(
                worksheet,
                sections,
                worksheet.IncludeSources,
                SourceReferences.Select(CloneSourceReference).ToList(),
                "WorksheetStudioAuthoritativePackageService"),
            audience);
        var debug = LastAiDebugSnapshot;
        // AI provenance is attached only when there is a debug snapshot that was not canceled and
        // that names a model. In every other case the package's provenance is left as the service
        // set it.
        if (debug is not null && !debug.IsCanceled && !string.IsNullOrWhiteSpace(debug.ModelName))
        {
            package.Provenance = new AiContentProvenanceService().CreateProvenance(
                AiContentOrigin.AiGenerated,
                package.Kind,
                debug.ModelName,
                debug.TaskKind.ToString(),
                Guid.TryParse(worksheet.Id, out var worksheetId) ? worksheetId : null,
                new DateTimeOffset(package.CreatedAt.ToUniversalTime()));
        }

        return package;
    }

    /// <summary>
    /// Turns the editor fields into a model with defaults applied. A worksheet that was never saved
    /// uses the draft instance id, which must be set by then.
    /// </summary>
    private TeachingWorksheet BuildCurrentWorksheetOutputModel()
    {
        var lengthMinutes = 0;
        // A failed parse leaves the value at 0. "abc", "0" and "-5" all become 45 below, while
        // "60" stays 60.
        _ = int.TryParse(LengthMinutes, out lengthMinutes);
        var timestamp = DateTime.UtcNow;
        return new TeachingWorksheet
        {
            Id = string.IsNullOrWhiteSpace(WorksheetId) ? _draftInstanceId! : WorksheetId,
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = EmptyToNull(LessonId),
            Title = string.IsNullOrWhiteSpace(Title) ? "Untitled worksheet" : Title.Trim(),
            WorksheetType = WorksheetTypeOptions.Contains(WorksheetType) ? WorksheetType : "Worksheet",
            WorksheetDate = WorksheetDate?.DateTime.ToUniversalTime(),
            SchoolYear = EmptyToNull(SelectedSchoolYear),
            Term = EmptyToNull(SelectedTerm),
            LengthMinutes = lengthMinutes > 0 ? lengthMinutes : 45,
            LearningObjectives = EmptyToNull(LearningObjectives),
            EvaluationObjectives = EmptyToNull(EvaluationObjectives),
            Notes = EmptyToNull(Notes),
            IncludeSources = IncludeSources,
            PointsPerAnswer = PointsPerAnswerOverride,
            CreatedAt = _loadedWorksheet?.CreatedAt ?? timestamp,
            UpdatedAt = timestamp
        };
    }

    /// <summary>
    /// Changes the given section in place and returns the same instance. When a section has no
    /// material id, or its material cannot be found, only its display properties are refreshed.
    /// </summary>
    private WorksheetSection ResolveExportSectionContent(WorksheetSection section)
    {
        if (string.IsNullOrWhiteSpace(section.MaterialId))
        {
            RefreshSectionDisplayProperties(section);
            return section;
        }

        var material = ResolveMaterial(section.MaterialId);
        if (material is null)
        {
            RefreshSectionDisplayProperties(section);
            return section;
        }

        var preview = ResolveMaterialPreview(material);
        var solution = ResolveMaterialSolution(material);
        // Slicing applies when there is a positive item limit or a non-blank selection. A null or
        // zero limit with blank selection text falls to the else branch.
        if (section.ItemLimit is > 0 || !string.IsNullOrWhiteSpace(section.ItemSelection))
        {
            var slice = MaterialItemSelectionService.ApplySelection(
                preview,
                solution,
                section.ItemLimit,
                section.ItemSelection);
            // Short bridging text is moved into Instructions before Content is overwritten, so it
            // is not lost. When instructions already exist, it is appended on a new line.
            if (!string.IsNullOrWhiteSpace(section.Content) && LooksLikeShortBridgingInstruction(section.Content))
            {
                section.Instructions = string.IsNullOrWhiteSpace(section.Instructions)
                    ? section.Content.Trim()
                    : section.Instructions.TrimEnd() + Environment.NewLine + section.Content.Trim();
            }

            // The sliced material text wins here, and the section's own text is kept only when the
            // slice came back empty.
            section.Content = FirstNonEmpty(slice.StudentContent, section.Content);
            section.SolutionReference = FirstNonEmpty(slice.SolutionContent, section.SolutionReference);
            // Points are filled in only when unset, one per selected item. For example, a slice of
            // 5 items gives 5 points.
            if (!section.Points.HasValue && slice.SelectedItemCount > 0)
            {
                section.Points = slice.SelectedItemCount;
            }
        }
        else
        {
            // Without slicing the priority is reversed: the section's own text wins, and the
            // material preview only fills in blanks.
            section.Content = FirstNonEmpty(section.Content, preview);
            section.SolutionReference = FirstNonEmpty(section.SolutionReference, solution);
        }

        // An existing solution reference id is never replaced.
        section.SolutionReferenceId ??= ResolveMaterialSolutionReferenceId(material);
        RefreshSectionDisplayProperties(section);
        return section;
    }

    /// <summary>
    /// Clears the loaded state and every editor field. It does not save anything, so callers must
    /// preserve a draft first if they need one.
    /// </summary>
    private void ResetState()
    {
        _persistedEditorSnapshot = string.Empty;
        _hasPersistedEditorSnapshot = false;
        _loadedWorksheet = null;
        _loadedClassroom = null;
        _loadedSequence = null;
        _loadedLesson = null;
        _wasWorksheetMissing = false;

        Title = "";
        WorksheetType = "Worksheet";
        WorksheetDate = DateTimeOffset.Now;
        SelectedSchoolYear = "";
        SelectedTerm = "";
        LengthMinutes = "45";
        LessonPlanTargetLengthMinutes = "45";
        LearningObjectives = "";
        EvaluationObjectives = "";
        Notes = "";
        GenerationInstructions = "";
        // NaN stands for "no value". The draft snapshot turns a non-finite section count into
        // null.
        RequestedWorksheetSectionCount = double.NaN;
        PointsPerAnswerInput = double.NaN;
        WorksheetSectionPlanningNotes = "";
        // This has to follow the WorksheetType assignment above, because it reads the value that
        // was just reset.
        IncludeSolutions = IsAssessmentType(WorksheetType);
        IncludeTeacherNotes = false;
        IncludeSources = false;
        SourceReferences.Clear();
        UseAllAvailableMaterials = true;
        SaveGeneratedSectionsAsMaterials = false;
        SelectedWorksheetAiOperationMode = WorksheetAiOperationMode.ReplaceWorksheet;
        GenerationStatusText = "Choose materials and generate editable worksheet sections.";
        AiGenerationStatusText = "";
        LastAiDebugSnapshot = null;
        AiPromptPreviewText = "";
        SourceUsageWarningText = "";
        LastStructuredParseStatus = "";
        IsAiBusy = false;

        HasClassroom = false;
        ClassroomName = "No classroom selected";
        ClassroomContextText = "No classroom selected. This worksheet will be standalone.";
        Subject = "";
        GradeLevel = "";
        InstitutionType = "";
        PerformanceLevel = "";
        SequenceName = "No sequence";
        LessonName = "No lesson";
        SequenceId = "";
        LessonId = "";

        SelectedSequenceOption = null;
        SelectedLessonOption = null;
        SelectedAvailableMaterial = null;
        SelectedWorksheetSection = null;
        HasAvailableMaterials = false;
        AvailableMaterialsStatusText = "Select a sequence or lesson to see available materials.";

        SequenceOptions.Clear();
        LessonOptions.Clear();
        AvailableMaterials.Clear();
        WorksheetSections.Clear();
    }

    /// <summary>
    /// The ids are read before the draft is preserved and the editor is reinitialized, so the new
    /// blank worksheet keeps the current classroom, sequence and lesson.
    /// </summary>
    public Task StartBlankNewWorksheetFromShellAsync()
    {
        var classroomId = ClassroomId;
        var sequenceId = SequenceId;
        var lessonId = LessonId;
        PreserveCurrentWorksheetAsDraft();

        return InitializeAsync(new WorksheetStudioNavigationParameter
        {
            ClassroomId = EmptyToNull(classroomId),
            SequenceId = EmptyToNull(sequenceId),
            LessonId = EmptyToNull(lessonId)
        });
    }

    public void PreserveDraftIfUnsaved()
    {
        PreserveDraftIfNeeded();
    }

    private void PreserveCurrentWorksheetAsDraft()
    {
        PreserveDraftIfNeeded();
    }

    /// <summary>
    /// Does nothing when the editor is clean. A dirty editor overwrites any earlier snapshot and
    /// registry entry for the same draft instance.
    /// </summary>
    private void PreserveDraftIfNeeded()
    {
        if (!IsDirty)
        {
            return;
        }

        // Values are copied into locals so the registry callbacks keep pointing at this draft,
        // even after the view model moves on to another worksheet.
        var draftInstanceId = _draftInstanceId;
        var classroomId = ClassroomId;
        var sequenceId = SequenceId;
        var lessonId = LessonId;
        var timestamp = DateTime.UtcNow;

        // Sources and sections are cloned, so edits made after this point do not change the stored
        // snapshot.
        var snapshot = new WorksheetDraftSnapshot(
            WorksheetId,
            classroomId,
            sequenceId,
            lessonId,
            Title,
            WorksheetType,
            WorksheetDate,
            SelectedSchoolYear,
            SelectedTerm,
            LengthMinutes,
            LearningObjectives,
            EvaluationObjectives,
            Notes,
            GenerationInstructions,
            double.IsFinite(RequestedWorksheetSectionCount) ? RequestedWorksheetSectionCount : null,
            PointsPerAnswerOverride,
            WorksheetSectionPlanningNotes,
            IncludeSolutions,
            IncludeTeacherNotes,
            IncludeSources,
            SourceReferences
                .Select(CloneSourceReference)
                .ToList(),
            UseAllAvailableMaterials,
            SaveGeneratedSectionsAsMaterials,
            SelectedWorksheetAiOperationMode,
            WorksheetSections.Select(CloneSection).ToList());

        // The in-memory snapshot and the serialized RecoveryPayloadJson below hold the same data.
        DraftSnapshots[BuildDraftSnapshotKey(draftInstanceId!)] = snapshot;

        // Upsert keyed by the session draft id means repeated saves of one draft update a single
        // registry entry rather than adding new ones.
        _sessionDraftRegistry.Upsert(new SessionDraftItem
        {
            Id = BuildSessionDraftId(draftInstanceId!),
            Kind = SessionDraftKind.Worksheet,
            Category = SessionDraftContextCategory.Worksheets,
            Title = BuildWorksheetDraftTitle(Title),
            Status = SessionDraftStatus.Dirty,
            LastEditedAt = DateTime.Now,
            CreatedAtUtc = timestamp,
            UpdatedAtUtc = timestamp,
            ClassroomId = EmptyToNull(classroomId),
            SequenceId = EmptyToNull(sequenceId),
            LessonId = EmptyToNull(lessonId),
            RecoveryPayloadJson = JsonSerializer.Serialize(snapshot),
            RecoveryNavigationId = draftInstanceId,
            ContinueAsync = () =>
            {
                // A draft that was never saved navigates with a null worksheet id, and the draft
                // instance id is passed so the snapshot can be matched on return.
                _navigationService.NavigateToWorksheetStudio(new WorksheetStudioNavigationParameter
                {
                    WorksheetId = string.IsNullOrWhiteSpace(snapshot.SourceWorksheetId) ? null : snapshot.SourceWorksheetId,
                    ClassroomId = EmptyToNull(classroomId),
                    SequenceId = EmptyToNull(sequenceId),
                    LessonId = EmptyToNull(lessonId),
                    DraftInstanceId = draftInstanceId
                });
                return Task.CompletedTask;
            },
            SaveAsync = () => Task.FromResult(TryPersistWorksheetDraftSnapshot(draftInstanceId!)),
            DiscardAsync = () =>
            {
                // Discarding removes the draft from both stores, so it can no longer be restored
                // from either one.
                DraftSnapshots.Remove(BuildDraftSnapshotKey(draftInstanceId!));
                _sessionDraftRegistry.Remove(BuildSessionDraftId(draftInstanceId!));
                StatusText = "Worksheet draft discarded.";
                return Task.CompletedTask;
            }
        });
    }
}

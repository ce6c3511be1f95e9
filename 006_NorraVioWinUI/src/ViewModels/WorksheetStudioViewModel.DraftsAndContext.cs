/*
 * Restores, saves and tracks worksheet editor drafts, and works out which classroom, sequence and
 * lesson the editor opens with. Drafts sit in the static DraftSnapshots dictionary keyed by draft
 * instance id, with the session draft registry as a fallback under the "worksheet:"-prefixed id.
 * Saving a draft builds a TeachingWorksheet aggregate from the snapshot, writes it through the
 * repository, drops both draft copies and records a JSON baseline of the editor fields. Context
 * resolution takes explicit request values first, then the active teaching context service, then
 * the user profile, and lesson and sequence records can override the classroom or sequence.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Services;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Looks in memory first and falls back to the session registry's recovery payload. Returns
    /// false with editor state untouched when neither source has a draft.
    /// </summary>
    private bool RestoreDraftSnapshotIfAvailable()
    {
        var draftKey = BuildDraftSnapshotKey();
        var sessionDraftId = BuildSessionDraftId(_draftInstanceId);
        if (!DraftSnapshots.TryGetValue(draftKey, out var snapshot)
            && !_sessionDraftRegistry.TryReadRecoveryPayload(sessionDraftId, out snapshot))
        {
            return false;
        }

        // A source can report success and still hand back a null value, and that case is treated
        // as no draft.
        if (snapshot is null)
        {
            return false;
        }
        // A draft recovered from the registry is cached in memory, so the next lookup for this
        // instance is served from DraftSnapshots.
        DraftSnapshots[draftKey] = snapshot;

        WorksheetId = snapshot.SourceWorksheetId;
        // The worksheet is reloaded from the repository before identity change notifications are
        // raised. It is null when the draft was never saved or its id no longer resolves.
        _loadedWorksheet = string.IsNullOrWhiteSpace(WorksheetId)
            ? null
            : _worksheetRepository.GetById(WorksheetId);
        RaiseWorksheetIdentityPropertiesChanged();
        ClassroomId = snapshot.ClassroomId;
        SequenceId = snapshot.SequenceId;
        LessonId = snapshot.LessonId;
        Title = snapshot.Title;
        WorksheetType = snapshot.WorksheetType;
        WorksheetDate = snapshot.WorksheetDate;
        SelectedSchoolYear = snapshot.SelectedSchoolYear;
        SelectedTerm = snapshot.SelectedTerm;
        LengthMinutes = snapshot.LengthMinutes;
        LearningObjectives = snapshot.LearningObjectives;
        EvaluationObjectives = snapshot.EvaluationObjectives;
        Notes = snapshot.Notes;
        GenerationInstructions = snapshot.GenerationInstructions;
        // A missing count or points value becomes double.NaN rather than 0, so an unset field is
        // not restored as zero.
        RequestedWorksheetSectionCount = snapshot.RequestedWorksheetSectionCount ?? double.NaN;
        PointsPerAnswerInput = snapshot.PointsPerAnswer ?? double.NaN;
        WorksheetSectionPlanningNotes = snapshot.WorksheetSectionPlanningNotes;
        IncludeSolutions = snapshot.IncludeSolutions;
        IncludeTeacherNotes = snapshot.IncludeTeacherNotes;
        IncludeSources = snapshot.IncludeSources;
        // Sources and sections are cloned, so edits in the editor do not change the cached
        // snapshot objects.
        SourceReferences.Clear();
        foreach (var source in snapshot.SourceReferences.Select(CloneSourceReference))
        {
            SourceReferences.Add(source);
        }
        UseAllAvailableMaterials = snapshot.UseAllAvailableMaterials;
        SaveGeneratedSectionsAsMaterials = snapshot.SaveGeneratedSectionsAsMaterials;
        SelectedWorksheetAiOperationMode = snapshot.SelectedWorksheetAiOperationMode;
        WorksheetSections.Clear();
        foreach (var section in snapshot.Sections.Select(CloneSection))
        {
            // Every restored section is stamped with the current WorksheetId and has its display
            // properties recomputed before it is added.
            section.WorksheetId = WorksheetId;
            RefreshSectionDisplayProperties(section);
            WorksheetSections.Add(section);
        }

        // Selects the first section, or null when the draft has no sections.
        SelectedWorksheetSection = WorksheetSections.FirstOrDefault();
        return true;
    }

    /// <summary>
    /// True when any listed field carries content. IncludeSources set to true counts as content on
    /// its own, while IncludeSolutions, IncludeTeacherNotes, dates and length do not. A draft with
    /// only the default length "45" and a date therefore reports no content.
    /// </summary>
    private bool HasDraftContent()
    {
        return !(
            string.IsNullOrWhiteSpace(Title)
            && string.IsNullOrWhiteSpace(LearningObjectives)
            && string.IsNullOrWhiteSpace(EvaluationObjectives)
            && string.IsNullOrWhiteSpace(Notes)
            && string.IsNullOrWhiteSpace(GenerationInstructions)
            && TryGetRequestedWorksheetSectionCount() is null
            && string.IsNullOrWhiteSpace(WorksheetSectionPlanningNotes)
            && IncludeSources == false
            && WorksheetSections.Count == 0);
    }

    /// <summary>
    /// Records the current editor state as the saved baseline and raises change notifications for
    /// IsDirty and RequiresReplaceWorksheetConfirmation, because a new baseline can change both.
    /// </summary>
    private void CapturePersistedEditorSnapshot()
    {
        _persistedEditorSnapshot = CreatePersistedEditorSnapshot();
        _hasPersistedEditorSnapshot = true;
        RaisePropertyChanged(nameof(IsDirty));
        RaisePropertyChanged(nameof(RequiresReplaceWorksheetConfirmation));
    }

    /// <summary>
    /// Sources are ordered by DisplayOrder and sections by SortOrder, with ordinal Id as the
    /// tie-break, so the same content serializes to the same string whatever the collection order.
    /// The date is converted to UTC, so the same instant with a different offset compares equal.
    /// GenerationInstructions, IncludeSolutions and the AI options are not part of the string.
    /// </summary>
    private string CreatePersistedEditorSnapshot()
    {
        return JsonSerializer.Serialize(new WorksheetPersistedEditorSnapshot(
            ClassroomId,
            SequenceId,
            LessonId,
            Title,
            WorksheetType,
            WorksheetDate?.ToUniversalTime(),
            SelectedSchoolYear,
            SelectedTerm,
            LengthMinutes,
            LearningObjectives,
            EvaluationObjectives,
            Notes,
            PointsPerAnswerOverride,
            IncludeSources,
            SourceReferences
                .OrderBy(source => source.DisplayOrder)
                .ThenBy(source => source.Id, StringComparer.Ordinal)
                .Select(WorksheetSourceReferencePersistedSnapshot.FromSource)
                .ToList(),
            WorksheetSections
                .OrderBy(section => section.SortOrder)
                .ThenBy(section => section.Id, StringComparer.Ordinal)
                .Select(WorksheetSectionPersistedSnapshot.FromSection)
                .ToList()));
    }

    private void ApplyDefaultWorksheetAiOperationMode()
    {
        // An empty worksheet defaults to replacing (generating from scratch); one with sections
        // defaults to adding new sections.
        SelectedWorksheetAiOperationMode = WorksheetSections.Count == 0
            ? WorksheetAiOperationMode.ReplaceWorksheet
            : WorksheetAiOperationMode.AppendSections;
    }

    /// <summary>
    /// Uses the instance id stored on this view model.
    /// </summary>
    private string BuildDraftSnapshotKey()
    {
        return BuildDraftSnapshotKey(_draftInstanceId);
    }

    /// <summary>
    /// The in-memory key is the instance id itself, while BuildSessionDraftId prefixes it. For id
    /// "abc" the key is "abc" and the session id is "worksheet:abc".
    /// </summary>
    private static string BuildDraftSnapshotKey(string draftInstanceId)
    {
        return draftInstanceId;
    }

    private static string BuildSessionDraftId(string draftInstanceId)
    {
        return "worksheet:" + draftInstanceId;
    }

    /// <summary>
    /// Removes drafts whose source worksheet id matches, compared case-insensitively. It also
    /// removes never-saved drafts that have no source id and exactly the same classroom, sequence
    /// and lesson ids, compared ordinally. Keys are copied to a list first because removing entries
    /// while enumerating the dictionary would throw.
    /// </summary>
    private static void ClearDraftSnapshotsForDeletedWorksheet(string worksheetId, string classroomId, string sequenceId, string lessonId)
    {
        foreach (var key in DraftSnapshots
                     .Where(entry =>
                         string.Equals(entry.Value.SourceWorksheetId, worksheetId, StringComparison.OrdinalIgnoreCase) ||
                         (string.IsNullOrWhiteSpace(entry.Value.SourceWorksheetId) &&
                          string.Equals(entry.Value.ClassroomId, classroomId, StringComparison.Ordinal) &&
                          string.Equals(entry.Value.SequenceId, sequenceId, StringComparison.Ordinal) &&
                          string.Equals(entry.Value.LessonId, lessonId, StringComparison.Ordinal)))
                     .Select(entry => entry.Key)
                     .ToList())
        {
            DraftSnapshots.Remove(key);
        }
    }

    /// <summary>
    /// Returns false without a status message when no in-memory snapshot exists for the id. A
    /// failed title or length check also returns false and sets StatusText, and the draft is kept
    /// in both cases.
    /// </summary>
    private bool TryPersistWorksheetDraftSnapshot(string draftInstanceId)
    {
        if (!DraftSnapshots.TryGetValue(BuildDraftSnapshotKey(draftInstanceId), out var snapshot))
        {
            return false;
        }
        var title = snapshot.Title?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText = "Enter a worksheet title before saving.";
            return false;
        }

        // The length is stored as text. "45" passes, while "0", "-5", "" and "abc" are rejected.
        if (!int.TryParse(snapshot.LengthMinutes, out var lengthMinutes) || lengthMinutes <= 0)
        {
            StatusText = "Enter a valid worksheet length in minutes.";
            return false;
        }

        var now = DateTime.UtcNow;
        // An existing worksheet is updated in place. A missing source id, or an id the repository
        // no longer finds, produces a new worksheet with an N-format GUID and CreatedAt set to
        // now.
        var sourceWorksheet = string.IsNullOrWhiteSpace(snapshot.SourceWorksheetId)
            ? null
            : _worksheetRepository.GetById(snapshot.SourceWorksheetId);
        sourceWorksheet ??= new TeachingWorksheet
        {
            Id = Guid.NewGuid().ToString("N"),
            CreatedAt = now
        };

        sourceWorksheet.ClassroomId = EmptyToNull(snapshot.ClassroomId);
        sourceWorksheet.SequenceId = EmptyToNull(snapshot.SequenceId);
        sourceWorksheet.LessonId = EmptyToNull(snapshot.LessonId);
        sourceWorksheet.Title = title;
        // A type that is not in WorksheetTypeOptions is saved as "Worksheet".
        sourceWorksheet.WorksheetType = WorksheetTypeOptions.Contains(snapshot.WorksheetType)
            ? snapshot.WorksheetType
            : "Worksheet";
        // DateTimeOffset.DateTime drops the offset, and ToUniversalTime then converts that clock
        // time as local time.
        sourceWorksheet.WorksheetDate = snapshot.WorksheetDate?.DateTime.ToUniversalTime();
        sourceWorksheet.SchoolYear = EmptyToNull(snapshot.SelectedSchoolYear);
        sourceWorksheet.Term = EmptyToNull(snapshot.SelectedTerm);
        sourceWorksheet.LengthMinutes = lengthMinutes;
        sourceWorksheet.LearningObjectives = EmptyToNull(snapshot.LearningObjectives);
        sourceWorksheet.EvaluationObjectives = EmptyToNull(snapshot.EvaluationObjectives);
        sourceWorksheet.Notes = EmptyToNull(snapshot.Notes);
        sourceWorksheet.IncludeSources = snapshot.IncludeSources;
        sourceWorksheet.PointsPerAnswer = snapshot.PointsPerAnswer;
        sourceWorksheet.UpdatedAt = now;

        // Sections are renumbered by their position in the snapshot, so stored sort orders 5, 9
        // and 12 are saved as 0, 1 and 2.
        var sectionsToPersist = snapshot.Sections.Select(CloneSection).ToList();
        for (var i = 0; i < sectionsToPersist.Count; i++)
        {
            sectionsToPersist[i].WorksheetId = sourceWorksheet.Id;
            sectionsToPersist[i].SortOrder = i;
        }

        // True exactly when a new worksheet was created above. If the source id had resolved,
        // sourceWorksheet carries that id and the second lookup finds it.
        var shouldSyncActiveContext = string.IsNullOrWhiteSpace(snapshot.SourceWorksheetId) || _worksheetRepository.GetById(sourceWorksheet.Id) is null;

        _worksheetRepository.SaveAggregate(
            sourceWorksheet,
            sectionsToPersist,
            snapshot.SourceReferences.Select(CloneSourceReference).ToList(),
            shouldSyncActiveContext);

        // Both draft copies are removed only after SaveAggregate returns, so an exception from the
        // save leaves the draft recoverable.
        DraftSnapshots.Remove(BuildDraftSnapshotKey(draftInstanceId));
        _sessionDraftRegistry.Remove(BuildSessionDraftId(draftInstanceId));

        // The baseline is taken from the editor's current properties, not from the saved snapshot.
        CapturePersistedEditorSnapshot();
        StatusText = "Worksheet draft saved.";
        _appStatusMessageService.ShowSuccess("Worksheet draft saved.", sourceArea: "Worksheets");
        return true;
    }

    private static string BuildWorksheetDraftTitle(string title)
    {
        // An empty title gives "Untitled worksheet draft 14:05" using local time, and "  Algebra "
        // gives "Worksheet draft: Algebra".
        return string.IsNullOrWhiteSpace(title)
            ? $"Untitled worksheet draft {DateTime.Now:HH:mm}"
            : $"Worksheet draft: {title.Trim()}";
    }

    private static string CreateDraftInstanceId()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Whitespace-only ids become null, and other ids are trimmed.
    /// </summary>
    private static string? NormalizeDraftInstanceId(string? draftInstanceId)
    {
        return string.IsNullOrWhiteSpace(draftInstanceId)
            ? null
            : draftInstanceId.Trim();
    }

    /// <summary>
    /// Reads _loadedClassroom, so LoadClassroomContext must run first. Year and term come from the
    /// classroom when it sets them, and otherwise from the default services. Assessment types start
    /// with solutions included, and the 45-minute default is copied to the lesson plan target
    /// length.
    /// </summary>
    private void ApplyNewDefaults(WorksheetStudioNavigationParameter parameter)
    {
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_loadedClassroom?.SchoolYear)
            ? _loadedClassroom.SchoolYear
            : ResolveDefaultSchoolYear();
        SelectedTerm = !string.IsNullOrWhiteSpace(_loadedClassroom?.Term)
        ? _loadedClassroom.Term
        : _termSuggestionService.GetDefaultTerm();

        WorksheetDate = parameter.InitialDate.HasValue
            ? new DateTimeOffset(parameter.InitialDate.Value)
            : DateTimeOffset.Now;

        WorksheetType = string.IsNullOrWhiteSpace(parameter.InitialWorksheetType)
            ? "Worksheet"
            : parameter.InitialWorksheetType;
        IncludeSolutions = IsAssessmentType(WorksheetType);
        LengthMinutes = "45";
        LessonPlanTargetLengthMinutes = LengthMinutes;
    }

    /// <summary>
    /// The requested id wins, trimmed, then the active classroom, then the profile's last
    /// classroom, and finally "". The id is not checked against the repository here.
    /// </summary>
    private string ResolveInitialClassroomId(string? requestedClassroomId)
    {
        if (!string.IsNullOrWhiteSpace(requestedClassroomId))
        {
            return requestedClassroomId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId))
        {
            return _activeTeachingContextService.ActiveClassroomId;
        }

        return _userProfileRepository.GetFirst()?.LastClassroomId ?? "";
    }

    /// <summary>
    /// A requested id is always kept. If it is not among SequenceOptions, a draft option is added
    /// for it first. The active and last-used ids are taken only when an option with that exact id
    /// exists. With no match the result is "", which means no sequence.
    /// </summary>
    private string ResolveInitialSequenceId(string? requestedSequenceId)
    {
        if (!string.IsNullOrWhiteSpace(requestedSequenceId) &&
            SequenceOptions.Any(option => option.Id == requestedSequenceId))
            return requestedSequenceId.Trim();

        if (!string.IsNullOrWhiteSpace(requestedSequenceId))
        {
            EnsureDraftSequenceOption(requestedSequenceId);
            return requestedSequenceId.Trim();
        }

        var activeSequenceId = _activeTeachingContextService.ActiveSequenceId;
        if (!string.IsNullOrWhiteSpace(activeSequenceId) &&
            SequenceOptions.Any(option => option.Id == activeSequenceId))
            return activeSequenceId;

        var lastSequenceId = _userProfileRepository.GetFirst()?.LastSequenceId;
        if (!string.IsNullOrWhiteSpace(lastSequenceId) &&
            SequenceOptions.Any(option => option.Id == lastSequenceId))
            return lastSequenceId;

        return "";
    }

    /// <summary>
    /// Sequence and lesson start as the requested value or else the active one. A found lesson's
    /// sequence and classroom replace unrequested values outright when a lesson was explicitly
    /// requested, and otherwise only fill empty ones. A found sequence then supplies the classroom
    /// unless one was requested. Example: only lesson L is requested, L has sequence S and
    /// classroom C1, and S has classroom C2. The result is (C2, S, L). Ids that do not resolve pass
    /// through NormalizeDraftContextId.
    /// </summary>
    private (string ClassroomId, string SequenceId, string LessonId) ResolveInitialTeachingContext(
        string? requestedClassroomId,
        string? requestedSequenceId,
        string? requestedLessonId)
    {
        var hasRequestedClassroom = !string.IsNullOrWhiteSpace(requestedClassroomId);
        var hasRequestedSequence = !string.IsNullOrWhiteSpace(requestedSequenceId);
        var hasRequestedLesson = !string.IsNullOrWhiteSpace(requestedLessonId);

        var classroomId = ResolveInitialClassroomId(requestedClassroomId);
        var sequenceId = FirstNonEmpty(requestedSequenceId, _activeTeachingContextService.ActiveSequenceId);
        var lessonId = FirstNonEmpty(requestedLessonId, _activeTeachingContextService.ActiveLessonId);

        var lesson = string.IsNullOrWhiteSpace(lessonId) ? null : _lessonRepository.GetById(lessonId);
        if (lesson is not null)
        {
            if (!hasRequestedSequence && hasRequestedLesson)
            {
                sequenceId = lesson.SequenceId ?? "";
            }
            else if (!hasRequestedSequence && string.IsNullOrWhiteSpace(sequenceId) && !string.IsNullOrWhiteSpace(lesson.SequenceId))
            {
                sequenceId = lesson.SequenceId;
            }

            if (!hasRequestedClassroom && hasRequestedLesson)
            {
                classroomId = lesson.ClassroomId ?? "";
            }
            else if (!hasRequestedClassroom && string.IsNullOrWhiteSpace(classroomId) && !string.IsNullOrWhiteSpace(lesson.ClassroomId))
            {
                classroomId = lesson.ClassroomId;
            }
        }
        else
        {
            lessonId = NormalizeDraftContextId(lessonId);
        }

        var sequence = string.IsNullOrWhiteSpace(sequenceId) ? null : _sequenceRepository.GetById(sequenceId);
        if (sequence is not null)
        {
            if (!hasRequestedClassroom && (hasRequestedSequence || hasRequestedLesson || string.IsNullOrWhiteSpace(classroomId)) && !string.IsNullOrWhiteSpace(sequence.ClassroomId))
            {
                classroomId = sequence.ClassroomId;
            }
        }
        else
        {
            sequenceId = NormalizeDraftContextId(sequenceId);
        }

        return (classroomId, sequenceId, lessonId);
    }

    /// <summary>
    /// An archived or unknown classroom is handled like no classroom. ClassroomId is cleared and
    /// the display fields are reset to standalone text.
    /// </summary>
    private void LoadClassroomContext(string classroomId)
    {
        _loadedClassroom = null;

        if (!string.IsNullOrWhiteSpace(classroomId))
        {
            var classroom = _classroomRepository.GetById(classroomId);
            if (classroom is not null && !classroom.IsArchived)
            {
                _loadedClassroom = classroom;
            }
        }

        HasClassroom = _loadedClassroom is not null;

        if (_loadedClassroom is null)
        {
            ClassroomId = "";
            ClassroomName = "No classroom selected";
            ClassroomContextText = "No classroom selected. This worksheet will be standalone.";
            Subject = "";
            GradeLevel = "";
            InstitutionType = "";
            PerformanceLevel = "";
            return;
        }

        ClassroomId = _loadedClassroom.Id;
        ClassroomName = _loadedClassroom.Name;
        Subject = ResolveSubjectDisplayName(_loadedClassroom.SubjectId);
        GradeLevel = _loadedClassroom.GradeLevel ?? "";
        InstitutionType = _loadedClassroom.InstitutionType ?? "";
        PerformanceLevel = _loadedClassroom.PerformanceLevel ?? "";
        ClassroomContextText = BuildClassroomContextText(_loadedClassroom);
    }

    /// <summary>
    /// Must run after LoadClassroomContext because it reads HasClassroom and ClassroomId. Index 0
    /// is always the "no sequence" placeholder with an empty Id. Without a classroom, only
    /// sequences that have no classroom are offered.
    /// </summary>
    private void LoadSequenceOptions()
    {
        SequenceOptions.Clear();
        SequenceOptions.Add(new SequenceSelectionItem
        {
            Id = "",
            DisplayName = "No sequence / standalone worksheet",
            IsNoSequence = true
        });

        var sequences = HasClassroom
            ? _sequenceRepository.GetByClassroomId(ClassroomId)
            : _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId));

        foreach (var sequence in sequences)
        {
            SequenceOptions.Add(new SequenceSelectionItem
            {
                Id = sequence.Id,
                DisplayName = string.IsNullOrWhiteSpace(sequence.Title) ? "Untitled sequence" : sequence.Title,
                LearningObjectives = sequence.GoalText,
                SuccessCriteria = sequence.SuccessCriteria
            });
        }

        // Keeps the active sequence selectable even when it is not in the loaded list.
        EnsureDraftSequenceOption(_activeTeachingContextService.ActiveSequenceId);
    }

    private void LoadLessonOptions()
    {
        LessonOptions.Clear();
        LessonOptions.Add(new LessonSelectionItem
        {
            Id = "",
            DisplayName = "No lesson / standalone worksheet",
            IsNoLesson = true
        });

        // With a sequence chosen, that sequence's lessons are listed. Without one, the list is the
        // classroom's lessons for the selected year and term, or the lessons that have no
        // classroom when no classroom is loaded.
        var lessons = string.IsNullOrWhiteSpace(SequenceId)
            ? HasClassroom
                ? _lessonRepository.GetByClassroomAndSchoolYear(ClassroomId, SelectedSchoolYear, SelectedTerm)
                : _lessonRepository.GetAll().Where(lesson => string.IsNullOrWhiteSpace(lesson.ClassroomId)).ToList()
            : _lessonRepository.GetBySequenceId(SequenceId);

        foreach (var lesson in lessons)
        {
            LessonOptions.Add(new LessonSelectionItem
            {
                Id = lesson.Id,
                DisplayName = string.IsNullOrWhiteSpace(lesson.Title) ? "Untitled lesson" : lesson.Title,
                SequenceId = lesson.SequenceId,
                LearningObjectives = lesson.LearningObjectives,
                LessonDate = lesson.LessonDate
            });
        }

        EnsureDraftLessonOption(_activeTeachingContextService.ActiveLessonId);
    }

    /// <summary>
    /// An unknown or empty id selects the placeholder option.
    /// </summary>
    private void SelectSequenceOption(string? sequenceId, bool prefillObjectives)
    {
        SelectedSequenceOption = string.IsNullOrWhiteSpace(sequenceId)
            ? SequenceOptions.FirstOrDefault(existing => existing.IsNoSequence)
            : SequenceOptions.FirstOrDefault(existing => existing.Id == sequenceId)
              ?? SequenceOptions.FirstOrDefault(existing => existing.IsNoSequence);

        if (prefillObjectives)
        {
            TryPrefillObjectivesFromSelectedSequence();
        }
    }

    /// <summary>
    /// An unknown lesson id gets a draft option before selection, checked case-insensitively. The
    /// lookup that follows uses exact equality, so an id that differs only in case falls back to
    /// the placeholder.
    /// </summary>
    private void SelectLessonOption(string? lessonId, bool prefillObjectives)
    {
        if (!string.IsNullOrWhiteSpace(lessonId) && !LessonOptions.Any(option => string.Equals(option.Id, lessonId, StringComparison.OrdinalIgnoreCase)))
            EnsureDraftLessonOption(lessonId);

        SelectedLessonOption = string.IsNullOrWhiteSpace(lessonId)
            ? LessonOptions.FirstOrDefault(existing => existing.IsNoLesson)
            : LessonOptions.FirstOrDefault(existing => existing.Id == lessonId)
              ?? LessonOptions.FirstOrDefault(existing => existing.IsNoLesson);

        if (prefillObjectives)
        {
            TryPrefillObjectivesFromSelectedLesson();
        }
    }

    /// <summary>
    /// During initialization only the sequence fields are set. Lessons, materials and status are
    /// refreshed only for later user changes.
    /// </summary>
    private void ApplySelectedSequenceOption()
    {
        var selected = SelectedSequenceOption;
        if (selected is null || selected.IsNoSequence)
        {
            _loadedSequence = null;
            SequenceId = "";
            SequenceName = "This worksheet is not assigned to a sequence.";
            if (!_isInitializing)
            {
                LoadLessonOptions();
                SelectLessonOption("", prefillObjectives: false);
                // The materials load is started without being awaited.
                _ = LoadAvailableMaterialsAsync();
                StatusText = "Worksheet is now standalone. Save to persist this change.";
            }

            return;
        }

        SequenceId = selected.Id;
        _loadedSequence = _sequenceRepository.GetById(selected.Id);
        SequenceName = selected.DisplayName;

        // When prefilling from the sequence returns true, the method returns here and skips the
        // lesson reload and status update below.
        if (TryPrefillObjectivesFromSelectedSequence())
        {
            return;
        }

        if (!_isInitializing)
        {
            LoadLessonOptions();
            SelectLessonOption("", prefillObjectives: false);
            _ = LoadAvailableMaterialsAsync();
            StatusText = "Sequence assignment changed. Save to persist this change.";
        }
    }
}

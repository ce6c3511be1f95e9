using System;
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Holds the current Classroom → Sequence → Lesson selection for shell navigation and eldeNor context.
/// Backed by <see cref="UserProfile.LastClassroomId"/> and sibling persistence columns.
/// </summary>
public sealed class ActiveTeachingContextService
{
    private readonly UserProfileRepository _userProfileRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly RecentTeachingContextRepository _recentTeachingContextRepository;

    private string? _activeClassroomId;
    private string? _activeSequenceId;
    private string? _activeLessonId;
    private string? _activeLessonPlanItemId;
    private string? _activeWorksheetId;
    private string? _activeEvaluationId;

    /// <summary>Creates the service and syncs from <see cref="UserProfile"/> when a profile exists.</summary>
    public ActiveTeachingContextService(
        UserProfileRepository userProfileRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        RecentTeachingContextRepository recentTeachingContextRepository)
    {
        _userProfileRepository = userProfileRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _recentTeachingContextRepository = recentTeachingContextRepository;
        LoadPersistedTeachingContext();
    }

    /// <summary>Raised when any active selection changes.</summary>
    public event EventHandler? ContextChanged;

    /// <summary>Active Classroom id, or <c>null</c> when none is selected.</summary>
    public string? ActiveClassroomId => _activeClassroomId;

    /// <summary>Active Sequence id; only valid while an Classroom is active.</summary>
    public string? ActiveSequenceId => _activeSequenceId;

    /// <summary>Active Lesson id; only valid while a Classroom and Sequence are active.</summary>
    public string? ActiveLessonId => _activeLessonId;

    /// <summary>Active LessonPlanItem id; cleared when Classroom, Sequence, or Lesson changes.</summary>
    public string? ActiveLessonPlanItemId => _activeLessonPlanItemId;

    /// <summary>Active Worksheet id; cleared when Classroom, Sequence, or Lesson changes.</summary>
    public string? ActiveWorksheetId => _activeWorksheetId;

    /// <summary>Active Evaluation id; cleared when Classroom, Sequence, or Lesson changes.</summary>
    public string? ActiveEvaluationId => _activeEvaluationId;

    /// <summary>Reloads active IDs from persistence after shell or workspace navigation.</summary>
    public void ReloadPersistedTeachingContext() => RaiseChanged(LoadPersistedTeachingContext());

    /// <summary>Selects a Classroom, clearing Sequence, Lesson, and eldeNor item IDs.</summary>
    public void SetActiveClassroom(string? classroomId)
    {
        // An archived or missing Classroom is treated like a null selection, so the context is
        // cleared instead of keeping a stale id.
        var normalized = NormalizeId(classroomId);
        if (normalized is not null)
        {
            var classroom = _classroomRepository.GetById(normalized);
            normalized = classroom is null || classroom.IsArchived ? null : classroom.Id;
        }

        ApplyContext(normalized, null, null);
    }

    /// <summary>Validates and selects a Sequence inside the already selected Classroom.</summary>
    /// <param name="sequenceId">Sequence identifier, or <c>null</c> to clear Sequence and below.</param>
    public void SetActiveSequence(string? sequenceId)
    {
        var normalized = NormalizeId(sequenceId);
        var sequence = normalized is null ? null : _sequenceRepository.GetById(normalized);
        // A Sequence is accepted only when it belongs to the Classroom that is already active,
        // compared case-insensitively; otherwise everything below the Classroom is cleared.
        if (sequence is null ||
            string.IsNullOrWhiteSpace(sequence.ClassroomId) ||
            !string.Equals(sequence.ClassroomId, _activeClassroomId, StringComparison.OrdinalIgnoreCase))
        {
            ClearSequenceAndBelow();
            return;
        }

        // The Lesson is always dropped here, because a Lesson from the previous Sequence would
        // break the hierarchy.
        ApplyContext(_activeClassroomId, sequence.Id, null);
    }

    /// <summary>Validates and selects a Lesson inside the already selected Classroom and Sequence.</summary>
    public void SetActiveLesson(string? lessonId)
    {
        var normalized = NormalizeId(lessonId);
        var lesson = normalized is null ? null : _lessonRepository.GetById(normalized);
        // The Lesson must match both the active Classroom and the active Sequence; with no
        // Sequence active, no Lesson can be selected.
        if (lesson is null || !LessonMatches(lesson, _activeClassroomId, _activeSequenceId))
        {
            ClearLessonAndBelow();
            return;
        }

        ApplyContext(_activeClassroomId, _activeSequenceId, lesson.Id);
    }

    /// <summary>Applies a full Classroom → Sequence → Lesson path (each ID optional except ordering rules).</summary>
    public void SetActiveContext(string? classroomId, string? sequenceId, string? lessonId)
    {
        // On failure the current valid selection is written back to the profile, so the stored row
        // matches memory even if it had drifted.
        if (!TrySetActiveContext(classroomId, sequenceId, lessonId, out _))
            Persist(_activeClassroomId, _activeSequenceId, _activeLessonId);
    }

    /// <summary>Validates and atomically applies a complete context without publishing an invalid intermediate state.</summary>
    public bool TrySetActiveContext(string? classroomId, string? sequenceId, string? lessonId, out string? error)
    {
        // Validation runs in full before any field changes, so listeners never see a half-applied
        // path.
        if (!TryResolveContext(classroomId, sequenceId, lessonId, out var resolved, out error))
            return false;
        ApplyContext(resolved.ClassroomId, resolved.SequenceId, resolved.LessonId);
        return true;
    }

    /// <summary>Validates a complete context without changing the active selection.</summary>
    public bool TryResolveContext(string? classroomId, string? sequenceId, string? lessonId,
        out TeachingContextIds resolved, out string? error)
    {
        resolved = default;
        error = null;
        var normalizedClassroom = NormalizeId(classroomId);
        var normalizedSequence = NormalizeId(sequenceId);
        var normalizedLesson = NormalizeId(lessonId);

        // An empty Classroom with any child id is rejected instead of silently dropping the
        // children.
        if (normalizedClassroom is null)
        {
            if (normalizedSequence is not null || normalizedLesson is not null)
            {
                error = "Sequence and Lesson require a Classroom.";
                return false;
            }

            resolved = new TeachingContextIds(null, null, null);
            return true;
        }

        // The stored id casing is taken from the repository rows, so "abc" and "ABC" resolve to
        // the same active id.
        var classroom = _classroomRepository.GetById(normalizedClassroom);
        if (classroom is null || classroom.IsArchived)
        {
            error = "The selected Classroom no longer exists.";
            return false;
        }

        if (normalizedSequence is null)
        {
            if (normalizedLesson is not null)
            {
                error = "Lesson requires a Sequence.";
                return false;
            }

            resolved = new TeachingContextIds(classroom.Id, null, null);
            return true;
        }

        var sequence = _sequenceRepository.GetById(normalizedSequence);
        if (sequence is null)
        {
            error = "The selected Sequence no longer exists.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sequence.ClassroomId) ||
            !string.Equals(sequence.ClassroomId, classroom.Id, StringComparison.OrdinalIgnoreCase))
        {
            error = "The selected Sequence does not belong to the selected Classroom.";
            return false;
        }

        if (normalizedLesson is null)
        {
            resolved = new TeachingContextIds(classroom.Id, sequence.Id, null);
            return true;
        }

        var lesson = _lessonRepository.GetById(normalizedLesson);
        if (lesson is null)
        {
            error = "The selected Lesson no longer exists.";
            return false;
        }

        if (!LessonMatches(lesson, classroom.Id, sequence.Id))
        {
            error = "The selected Lesson does not belong to the selected Sequence.";
            return false;
        }

        resolved = new TeachingContextIds(classroom.Id, sequence.Id, lesson.Id);
        return true;
    }

    /// <summary>Records the active Worksheet for eldeNor context (in-memory).</summary>
    public void SetActiveWorksheet(string? worksheetId)
    {
        // Choosing a different Worksheet clears the Evaluation, but the same Worksheet id again
        // leaves the Evaluation in place.
        var changed = SetIfChanged(ref _activeWorksheetId, NormalizeId(worksheetId));
        if (changed)
            changed |= SetIfChanged(ref _activeEvaluationId, null);
        RaiseChanged(changed);
    }

    /// <summary>Records the active LessonPlanItem for eldeNor context (in-memory, not persisted).</summary>
    public void SetActiveLessonPlanItem(string? lessonPlanItemId) =>
        RaiseChanged(SetIfChanged(ref _activeLessonPlanItemId, NormalizeId(lessonPlanItemId)));

    /// <summary>Records the active Evaluation for eldeNor context (in-memory, not persisted).</summary>
    public void SetActiveEvaluation(string? evaluationId) =>
        RaiseChanged(SetIfChanged(ref _activeEvaluationId, NormalizeId(evaluationId)));

    /// <summary>Clears Sequence, Lesson, and the eldeNor item IDs.</summary>
    public void ClearSequenceAndBelow() => ApplyContext(_activeClassroomId, null, null);

    /// <summary>Clears Lesson and eldeNor item IDs while keeping Classroom and Sequence.</summary>
    public void ClearLessonAndBelow() => ApplyContext(_activeClassroomId, _activeSequenceId, null);

    /// <summary>Loads active IDs from the persisted profile, repairing invalid combinations.</summary>
    private bool LoadPersistedTeachingContext()
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
            return ApplyFields(null, null, null);

        // Repair falls back one level at a time: the full path, then without the Lesson, then the
        // Classroom alone, then nothing. For example, a deleted Lesson keeps its Classroom and
        // Sequence.
        if (!TryResolveContext(
                profile.LastClassroomId,
                profile.LastSequenceId,
                profile.LastLessonId,
                out var resolved,
                out _) &&
            !TryResolveContext(
                profile.LastClassroomId,
                profile.LastSequenceId,
                null,
                out resolved,
                out _) &&
            !TryResolveContext(profile.LastClassroomId, null, null, out resolved, out _))
        {
            resolved = new TeachingContextIds(null, null, null);
        }

        // The repaired path is written back so the next start does not repeat the same fallback.
        Persist(resolved.ClassroomId, resolved.SequenceId, resolved.LessonId);
        // Fields are set without raising ContextChanged; the constructor has no subscribers yet,
        // and the reload method raises the event itself.
        return ApplyFields(resolved.ClassroomId, resolved.SequenceId, resolved.LessonId);
    }

    /// <summary>Applies a normalized context under the hierarchy invariant: child IDs never outlive parents.</summary>
    private void ApplyContext(string? classroomId, string? sequenceId, string? lessonId)
    {
        // The changed flag is taken before persisting so the event still fires even when the
        // profile row already held these ids.
        var changed = ApplyFields(classroomId, sequenceId, lessonId);
        Persist(classroomId, sequenceId, lessonId);
        RememberRecent(classroomId, sequenceId, lessonId);
        RaiseChanged(changed);
    }

    /// <summary>Updates fields in-memory and clears transient eldeNor item IDs whenever context changes.</summary>
    private bool ApplyFields(string? classroomId, string? sequenceId, string? lessonId) =>
        SetIfChanged(ref _activeClassroomId, classroomId)
        | SetIfChanged(ref _activeSequenceId, sequenceId)
        | SetIfChanged(ref _activeLessonId, lessonId)
        | SetIfChanged(ref _activeLessonPlanItemId, null)
        | SetIfChanged(ref _activeWorksheetId, null)
        | SetIfChanged(ref _activeEvaluationId, null);

    /// <summary>Writes the three IDs to the first <see cref="UserProfile"/> row when a profile exists.</summary>
    private void Persist(string? classroomId, string? sequenceId, string? lessonId)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null ||
            (string.Equals(profile.LastClassroomId, classroomId, StringComparison.Ordinal) &&
             string.Equals(profile.LastSequenceId, sequenceId, StringComparison.Ordinal) &&
             string.Equals(profile.LastLessonId, lessonId, StringComparison.Ordinal)))
        {
            return;
        }

        profile.LastClassroomId = classroomId;
        profile.LastSequenceId = sequenceId;
        profile.LastLessonId = lessonId;
        // Clearing the Classroom also clears the remembered Subject, which would otherwise point
        // at an unrelated selection.
        if (classroomId is null) profile.LastSubjectId = null;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    /// <summary>Records the applied path on Home's recent list; a path with no Classroom is not stored.</summary>
    private void RememberRecent(string? classroomId, string? sequenceId, string? lessonId)
    {
        var classroom = classroomId is null ? null : _classroomRepository.GetById(classroomId);
        if (classroom is null) return;
        _recentTeachingContextRepository.UpsertCurrentContext(new RecentTeachingContext
        {
            ClassroomId = classroom.Id,
            ClassroomName = classroom.Name,
            Subject = classroom.SubjectId,
            GradeLevel = classroom.GradeLevel,
            SequenceId = sequenceId,
            SequenceTitle = sequenceId is null ? null : _sequenceRepository.GetById(sequenceId)?.Title,
            LessonId = lessonId,
            LessonTitle = lessonId is null ? null : _lessonRepository.GetById(lessonId)?.Title
        });
    }

    /// <summary>Returns true when both IDs are non-empty and the lesson belongs to that Classroom and Sequence.</summary>
    private static bool LessonMatches(TeachingLesson lesson, string? classroomId, string? sequenceId) =>
        !string.IsNullOrWhiteSpace(classroomId) && !string.IsNullOrWhiteSpace(sequenceId) &&
        string.Equals(lesson.ClassroomId, classroomId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(lesson.SequenceId, sequenceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Raises <see cref="ContextChanged"/> when <paramref name="changed"/> is true.</summary>
    private void RaiseChanged(bool changed)
    {
        if (changed) ContextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets <paramref name="field"/> when the value differs; returns true if it changed.</summary>
    private static bool SetIfChanged(ref string? field, string? value)
    {
        // Ordinal comparison means a change of casing alone counts as a change and is stored.
        if (string.Equals(field, value, StringComparison.Ordinal)) return false;
        field = value;
        return true;
    }

    /// <summary>Trims whitespace; returns <c>null</c> when the result is empty.</summary>
    private static string? NormalizeId(string? id)
    {
        var trimmed = id?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}

/// <summary>Validated context IDs with the invariant classroom → sequence → lesson containment hierarchy.</summary>
public readonly record struct TeachingContextIds(string? ClassroomId, string? SequenceId, string? LessonId);

/*
 * Turns a quick-capture request of three names plus optional picked ids into an active Classroom →
 * Sequence → Lesson path. CreateOrActivate reuses each picked item that still exists and belongs
 * to its parent, and inserts a new one otherwise. It then hands the three ids to
 * ActiveTeachingContextService.TrySetActiveContext. If activation fails or a step throws, only the
 * items inserted during that call are deleted again. CreateOrActivateAsync runs that call on a
 * worker thread, serializes requests through a lock, and maps the outcome to a completion stage.
 */
namespace NorraVio.WinUI.Services;

using System;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;

/// <summary>Atomically creates or activates a Classroom, Sequence and Lesson for quick shell capture.</summary>
public sealed class QuickTeachingContextService
{
    private readonly ClassroomRepository _classrooms;
    private readonly SequenceRepository _sequences;
    private readonly LessonRepository _lessons;
    private readonly SubjectRepository _subjects;
    private readonly UserProfileRepository _users;
    private readonly ActiveTeachingContextService _activeContext;

    public QuickTeachingContextService(
        ClassroomRepository classrooms,
        SequenceRepository sequences,
        LessonRepository lessons,
        SubjectRepository subjects,
        UserProfileRepository users,
        ActiveTeachingContextService activeContext)
    {
        _classrooms = classrooms;
        _sequences = sequences;
        _lessons = lessons;
        _subjects = subjects;
        _users = users;
        _activeContext = activeContext;
    }

    /// <summary>
    /// Serializes CreateOrActivateAsync calls on this instance, so no other async request can run
    /// between the reset and the read of _rollbackFailed.
    /// </summary>
    private readonly object _completionGate = new();
    /// <summary>
    /// Set by RollBack when any delete throws; reset only by CreateOrActivateAsync before its write
    /// attempt.
    /// </summary>
    private bool _rollbackFailed;

    /// <summary>
    /// Runs CreateOrActivate off the calling thread, one request at a time. Invalid input gives no
    /// stage; a failure after writing gives GeneralActivation, or RollbackFailed when removing the
    /// items created in this call failed too. Activating items that all existed already is
    /// reported as ExistingTargetUpdated rather than as a new setup.
    /// </summary>
    public Task<QuickTeachingContextCompletionResult> CreateOrActivateAsync(
        QuickTeachingContextRequest request,
        Action<QuickTeachingContextCompletionStage, string>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            lock (_completionGate)
            {
                // Inside the task, cancellation is checked once, after the lock is taken; once
                // writing begins the request runs to the end.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(request.ClassroomName) || string.IsNullOrWhiteSpace(request.SequenceName) || string.IsNullOrWhiteSpace(request.LessonName)
                    || !TryValidateSelectedIds(request, out _))
                {
                    // Invalid input is still passed to CreateOrActivate to get its specific
                    // message. That call fails before any insert because the same checks come
                    // first there, so no stage is reported.
                    var invalid = CreateOrActivate(request);
                    return new QuickTeachingContextCompletionResult(false, null, invalid.Error ?? string.Empty, invalid);
                }

                progress?.Invoke(QuickTeachingContextCompletionStage.GeneralActivation, "Setting up the classroom, sequence and lesson...");
                _rollbackFailed = false;
                var result = CreateOrActivate(request);
                if (!result.Success)
                {
                    // RollbackFailed means some item inserted by this call may still exist.
                    return new QuickTeachingContextCompletionResult(
                        false,
                        _rollbackFailed ? QuickTeachingContextCompletionStage.RollbackFailed : QuickTeachingContextCompletionStage.GeneralActivation,
                        result.Error ?? "The teaching context could not be activated.",
                        result);
                }

                // Success is true only when at least one item was inserted. Picking an existing
                // Classroom, Sequence and Lesson activates them but returns Success false with
                // ExistingTargetUpdated, so callers must check the stage and not just the flag.
                return result.ClassroomCreated || result.SequenceCreated || result.LessonCreated
                    ? new QuickTeachingContextCompletionResult(true, null, "The teaching context is ready.", result)
                    : new QuickTeachingContextCompletionResult(false, QuickTeachingContextCompletionStage.ExistingTargetUpdated, "The existing teaching context is now active.", result);
            }
        }, cancellationToken);

    public QuickTeachingContextResult CreateOrActivate(QuickTeachingContextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var className = request.ClassroomName.Trim();
        var sequenceTitle = request.SequenceName.Trim();
        var lessonTitle = request.LessonName.Trim();
        // Names are required even when ids are picked, because any level can fall back to creating
        // a new item titled by its name.
        if (className.Length == 0)
            return QuickTeachingContextResult.Failed("Classroom name is required.");
        if (sequenceTitle.Length == 0)
            return QuickTeachingContextResult.Failed("Sequence name is required.");
        if (lessonTitle.Length == 0)
            return QuickTeachingContextResult.Failed("Lesson name is required.");
        if (!TryValidateSelectedIds(request, out var selectionError))
            return QuickTeachingContextResult.Failed(selectionError);

        // After the id check above, null here means no Classroom id was given, so a new Classroom
        // is created from the request's name.
        var classroom = ResolveClassroom(request.ClassroomId);
        Sequence? sequence = null;
        TeachingLesson? lesson = null;
        var createdClassroom = false;
        var createdSequence = false;
        var createdLesson = false;

        try
        {
            if (classroom is null)
            {
                // Returning here writes nothing, so no rollback is needed; EnsureSubject runs only
                // after a profile is found.
                var user = _users.GetFirst();
                if (user is null)
                    return QuickTeachingContextResult.Failed("No local teacher profile is available.");
                var now = DateTime.UtcNow;
                // A blank Subject falls back to the text General, which EnsureSubject matches or
                // creates.
                classroom = new Classroom
                {
                    Id = Guid.NewGuid().ToString("N"),
                    UserProfileId = user.Id,
                    Name = className,
                    SubjectId = EnsureSubject(string.IsNullOrWhiteSpace(request.Subject) ? "General" : request.Subject.Trim()),
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _classrooms.Insert(classroom);
                createdClassroom = true;
            }

            // A picked Sequence that belongs to another Classroom is ignored rather than rejected.
            // For example, picking Sequence S of Classroom A while a new Classroom B was just
            // created gives null, and a new Sequence titled sequenceTitle is inserted under B.
            sequence = ResolveSequence(request.SequenceId, classroom.Id);
            if (sequence is null)
            {
                var now = DateTime.UtcNow;
                // The new Sequence inherits subject, school year and term from the Classroom, and
                // uses the one SequenceObjective for both goal and description. GetNextSortOrder
                // places it last for that Classroom, year and term.
                sequence = new Sequence
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ClassroomId = classroom.Id,
                    SubjectId = classroom.SubjectId,
                    SchoolYear = classroom.SchoolYear,
                    Term = classroom.Term,
                    Title = sequenceTitle,
                    GoalText = EmptyToNull(request.SequenceObjective),
                    DescriptionText = EmptyToNull(request.SequenceObjective),
                    SortOrder = _sequences.GetNextSortOrder(classroom.Id, classroom.SchoolYear, classroom.Term),
                    Status = PlanStatus.Draft,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _sequences.Insert(sequence);
                createdSequence = true;
            }

            // A picked Lesson is kept only if it matches both the Classroom and the Sequence
            // resolved above; otherwise a new one is created.
            lesson = ResolveLesson(request.LessonId, classroom.Id, sequence.Id);
            if (lesson is null)
            {
                var now = DateTime.UtcNow;
                // New lessons default to 45 minutes and take their school year and term from their
                // Sequence.
                lesson = new TeachingLesson
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ClassroomId = classroom.Id,
                    SequenceId = sequence.Id,
                    Title = lessonTitle,
                    SchoolYear = sequence.SchoolYear,
                    Term = sequence.Term,
                    LengthMinutes = 45,
                    LearningObjectives = EmptyToNull(request.LessonObjective),
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _lessons.Insert(lesson);
                createdLesson = true;
            }

            // Activation validates the path again and persists it. On failure the items inserted
            // here are removed, so a rejected capture leaves no partial hierarchy.
            if (!_activeContext.TrySetActiveContext(classroom.Id, sequence.Id, lesson.Id, out var activationError))
            {
                RollBack(createdLesson, lesson, createdSequence, sequence, createdClassroom, classroom);
                return QuickTeachingContextResult.Failed(activationError ?? "The teaching context could not be activated.");
            }

            return new QuickTeachingContextResult(
                true, null, classroom.Id, sequence.Id, lesson.Id,
                createdClassroom, createdSequence, createdLesson);
        }
        catch
        {
            // Any exception from the inserts, later lookups or activation lands here and becomes a
            // failed result, so it does not reach the caller. The message lists what was inserted
            // before the failure: if the Classroom and Sequence are inserted and then the Lesson
            // insert throws, it reads Created items were rolled back: Classroom, Sequence. The
            // wording stays the same when a delete fails; only _rollbackFailed records that.
            RollBack(createdLesson, lesson, createdSequence, sequence, createdClassroom, classroom);
            var created = string.Join(", ", new[]
            {
                createdClassroom ? "Classroom" : null,
                createdSequence ? "Sequence" : null,
                createdLesson ? "Lesson" : null
            }.Where(static value => value is not null));
            return QuickTeachingContextResult.Failed(
                created.Length == 0
                    ? "The teaching context could not be saved."
                    : $"The teaching context could not be completed. Created items were rolled back: {created}.");
        }
    }

    /// <summary>
    /// Checks only that each picked id still exists and that a picked Classroom is not archived;
    /// blank ids pass. Ownership between levels is not checked here, because the Resolve methods
    /// fall back to creation when it does not hold.
    /// </summary>
    private bool TryValidateSelectedIds(QuickTeachingContextRequest request, out string error)
    {
        error = string.Empty;
        if (!string.IsNullOrWhiteSpace(request.ClassroomId))
        {
            var existing = _classrooms.GetById(request.ClassroomId.Trim());
            if (existing is null || existing.IsArchived)
            {
                error = "The selected Classroom is no longer available. Refresh the picker and choose a current Classroom.";
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(request.SequenceId) && _sequences.GetById(request.SequenceId.Trim()) is null)
        {
            error = "The selected Sequence is no longer available. Refresh the picker and choose a current Sequence.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(request.LessonId) && _lessons.GetById(request.LessonId.Trim()) is null)
        {
            error = "The selected Lesson is no longer available. Refresh the picker and choose a current Lesson.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null for a blank, missing or archived id, which makes the caller create a Classroom.
    /// </summary>
    private Classroom? ResolveClassroom(string? id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            var existing = _classrooms.GetById(id.Trim());
            return existing is null || existing.IsArchived ? null : existing;
        }
        return null;
    }
    private Sequence? ResolveSequence(string? id, string classroomId)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            // Ownership is compared case-insensitively, as in ActiveTeachingContextService, so ids
            // that differ only in case still match.
            var existing = _sequences.GetById(id);
            return existing is not null && string.Equals(existing.ClassroomId, classroomId, StringComparison.OrdinalIgnoreCase)
                ? existing : null;
        }
        return null;
    }
    private TeachingLesson? ResolveLesson(string? id, string classroomId, string sequenceId)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            var existing = _lessons.GetById(id);
            return existing is not null &&
                string.Equals(existing.ClassroomId, classroomId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.SequenceId, sequenceId, StringComparison.OrdinalIgnoreCase)
                ? existing : null;
        }
        return null;
    }

    /// <summary>
    /// Matches the text first as a Subject id, then as a display name or code. Only when both
    /// lookups miss is a Custom subject inserted.
    /// </summary>
    private string EnsureSubject(string text)
    {
        var existing = _subjects.GetById(text) ?? _subjects.GetByDisplayNameOrCode(text);
        if (existing is not null) return existing.Id;
        var now = DateTime.UtcNow;
        // The code keeps only letters and digits, caps them at 12 and upper-cases them: Math 2 -
        // advanced gives MATH2ADVANCE. Text with no letters or digits gets GENERAL.
        var code = new string(text.Where(char.IsLetterOrDigit).Take(12).ToArray()).ToUpperInvariant();
        var subject = new Subject { Id = Guid.NewGuid().ToString("N"), Code = code.Length == 0 ? "GENERAL" : code, DisplayName = text, LocalizedName = text, SubjectGroup = "Custom", IsActive = true, CreatedAt = now, UpdatedAt = now };
        _subjects.Insert(subject);
        return subject.Id;
    }

    /// <summary>
    /// Deletes child before parent (lesson, sequence, classroom), and only items flagged as
    /// created, so picked items are never removed. Each delete has its own try, so one failure does
    /// not skip the rest.
    /// </summary>
    private void RollBack(bool lessonCreated, TeachingLesson? lesson, bool sequenceCreated, Sequence? sequence, bool classroomCreated, Classroom? classroom)
    {
        try { if (lessonCreated && lesson is not null) _lessons.Delete(lesson.Id); } catch { _rollbackFailed = true; /* best-effort rollback */ }
        try { if (sequenceCreated && sequence is not null) _sequences.Delete(sequence.Id); } catch { _rollbackFailed = true; /* best-effort rollback */ }
        try { if (classroomCreated && classroom is not null) _classrooms.Delete(classroom.Id); } catch { _rollbackFailed = true; /* best-effort rollback */ }
    }

    /// <summary>
    /// Blank or null becomes null; other text is trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/*
 * Turns a classroom, sequence and lesson id triple into a filled-in AiTaskRequest. It validates
 * the ids first, either through the active teaching context service or by cross-checking the
 * request's own artifact ids, and then copies classroom, sequence and lesson data onto the
 * request. It also builds a block of context lines from the sequence, lesson, phases, materials
 * and worksheets, joins it into the "EducationalArtifactContext" parameter, and records a context
 * key and snapshot parameters. On the artifact path, a lesson editor snapshot carried by the
 * request overrides stored records for several fields. The language contract resolver runs last,
 * once Subject and the classroom are settled.
 */
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed class GenerationContextSnapshotResolver
{
    private readonly ActiveTeachingContextService _activeContext;
    private readonly ClassroomRepository _classrooms;
    private readonly SequenceRepository _sequences;
    private readonly NorraVio.Repositories.LessonRepository _lessons;
    /// <summary>
    /// Each optional repository may be null, and then its section of the context is skipped or
    /// treated as empty.
    /// </summary>
    private readonly NorraVio.Repositories.LessonPlanItemRepository? _phases;
    private readonly MaterialRepository? _materials;
    private readonly TeachingWorksheetRepository? _worksheets;
    private readonly ContextItemRepository? _contextItems;
    private readonly LessonPlanItemMaterialRepository? _attachments;
    private readonly AppPreferencesRepository? _schoolPreferences;

    public GenerationContextSnapshotResolver(ActiveTeachingContextService activeContext, ClassroomRepository classrooms,
        SequenceRepository sequences, NorraVio.Repositories.LessonRepository lessons,
        NorraVio.Repositories.LessonPlanItemRepository? phases = null, MaterialRepository? materials = null,
        TeachingWorksheetRepository? worksheets = null, ContextItemRepository? contextItems = null,
        LessonPlanItemMaterialRepository? attachments = null, AppPreferencesRepository? schoolPreferences = null)
    { _activeContext=activeContext; _classrooms=classrooms; _sequences=sequences; _lessons=lessons; _phases=phases; _materials=materials; _worksheets=worksheets; _contextItems=contextItems; _attachments=attachments; _schoolPreferences=schoolPreferences; }


    /// <summary>
    /// Ignores the ids already on the request and uses the ids of the currently active context
    /// instead.
    /// </summary>
    public bool TryApplyActiveSnapshot(AiTaskRequest request, out string error)
        => TryApply(request, _activeContext.ActiveClassroomId, _activeContext.ActiveSequenceId, _activeContext.ActiveLessonId, ActiveContextSource, out error);

    /// <summary>
    /// Uses the ids already on the request, which TryResolveArtifactContext checks for consistency.
    /// </summary>
    public bool TryApplyArtifactSnapshot(AiTaskRequest request, out string error)
        => TryApply(request, request.ClassroomId, request.SequenceId, request.LessonId, ArtifactContextSource, out error);


    private const string ActiveContextSource = "ActiveContext";
    private const string ArtifactContextSource = "ArtifactContext";

    /// <summary>
    /// The request is only changed after every validation has passed, so a false result leaves it
    /// untouched. exactSource selects the validation path and is also written to
    /// GenerationContextSource.
    /// </summary>
    private bool TryApply(AiTaskRequest request, string? classroomId, string? sequenceId, string? lessonId, string exactSource, out string? error)
    {
        error = null;
        TeachingContextIds ids;
        if (exactSource == ArtifactContextSource
            ? !TryResolveArtifactContext(classroomId, sequenceId, lessonId, out ids, out error)
            : !_activeContext.TryResolveContext(classroomId, sequenceId, lessonId, out ids, out error))
            return false;
        var classroom = ids.ClassroomId is null ? null : _classrooms.GetById(ids.ClassroomId);
        var sequence = ids.SequenceId is null ? null : _sequences.GetById(ids.SequenceId);
        var dbLesson = ids.LessonId is null ? null : _lessons.GetById(ids.LessonId);
        // The editor snapshot is read only on the artifact path; on the active path it is ignored
        // even if the request carries one.
        var lesson = exactSource == ArtifactContextSource
            ? request.LessonEditorSnapshot
            : null;
        var contextLesson = lesson?.Lesson ?? dbLesson;
        // On the active path this is the only existence check for the classroom; archived
        // classrooms are rejected only on the artifact path.
        if (ids.ClassroomId is not null && classroom is null)
        { error = "The selected Classroom no longer exists."; return false; }
        request.ClassroomId = ids.ClassroomId;
        request.SequenceId = ids.SequenceId;
        request.LessonId = ids.LessonId;
        // When a snapshot is present, existing request values for name, grade level and sequence
        // title are kept; otherwise they are overwritten with the loaded values, even when those
        // are null.
        request.ClassroomName = lesson is not null ? request.ClassroomName : classroom?.Name;
        // FirstNonEmpty prefers the classroom value. A classroom SubjectId of " Math " gives
        // "Math", while a blank SubjectId with a request Subject of "Art" gives "Art".
        request.Subject = lesson is null ? FirstNonEmpty(classroom?.SubjectId, request.Subject) : request.Subject;
        request.TargetGroup = FirstNonEmpty(classroom?.GradeLevel, request.TargetGroup);
        request.GradeLevel = lesson is not null ? request.GradeLevel : classroom?.GradeLevel?.Trim();
        // These two are overwritten unconditionally and become null when there is no classroom.
        request.InstitutionType = classroom?.InstitutionType;
        request.PerformanceLevel = classroom?.PerformanceLevel;
        request.InstructionLanguage = FirstNonEmpty(classroom?.InstructionLanguage, request.InstructionLanguage);
        request.AddressingMode = FirstNonEmpty(classroom?.AddressingMode, request.AddressingMode);
        request.FormalityLevel = FirstNonEmpty(classroom?.FormalityLevel, request.FormalityLevel);
        request.SchoolYear = FirstNonEmpty(classroom?.SchoolYear, request.SchoolYear);
        request.Term = FirstNonEmpty(classroom?.Term, request.Term);
        request.SequenceTitle = lesson is not null ? request.SequenceTitle : sequence?.Title;
        request.LessonTitle = contextLesson?.Title;
        // Without a snapshot, the order is reversed compared with the fields above: the request's
        // own objective wins over the stored lesson's objective.
        request.LearningObjective = lesson is not null ? contextLesson?.LearningObjectives : FirstNonEmpty(request.LearningObjective, dbLesson?.LearningObjectives);
        var ctx = new List<string>();
        if (sequence is not null)
        {
            ctx.Add($"Sequence: {sequence.Title}; objectives: {sequence.GoalText}; success criteria: {sequence.SuccessCriteria}");
            // Only when no lesson is in scope are all lessons of the sequence listed, by date, as
            // constraints.
            if (contextLesson is null) ctx.AddRange(_lessons.GetBySequenceId(sequence.Id).OrderBy(l=>l.LessonDate).Select(l=>$"Existing lesson constraint: id={l.Id}; date={l.LessonDate:yyyy-MM-dd}; title={l.Title}; objectives={l.LearningObjectives}"));
        }
        if (contextLesson is not null)
        {
            ctx.Add($"Lesson: {contextLesson.Title}; duration: {contextLesson.LengthMinutes} minutes; objectives: {contextLesson.LearningObjectives}; success criteria: {contextLesson.SuccessCriteria}");
            if (lesson is not null)
            {
                ctx.Add($"Lesson notes: {contextLesson.Notes}; lesson ideas: {lesson.Ideas}");
                ctx.Add(lesson.PhaseContext);
                // The snapshot's school year and term replace the classroom-derived values set
                // earlier.
                request.SchoolYear = contextLesson.SchoolYear;
                request.Term = contextLesson.Term;
            }
        }
        // Materials, phases and worksheets need a stored lesson; a snapshot with no stored lesson
        // behind it gets none of them.
        if (dbLesson is not null)
        {
            // A persisted artifact selection supersedes generic review shortcuts; the explicit review source id then re-validates below.
            request.Parameters.Remove("ValidatedReviewSourceLessonId");
            var relatedLessonIds = new List<string> { dbLesson.Id };
            // The review source is accepted only if it exists and shares both classroom and
            // sequence with the stored lesson. Its materials and worksheets are then included as
            // well.
            if (request.Parameters.TryGetValue("ReviewSourceLessonId", out var reviewSourceLessonId)
                && !string.IsNullOrWhiteSpace(reviewSourceLessonId)
                && _lessons.GetById(reviewSourceLessonId) is { } reviewSourceLesson
                && reviewSourceLesson.ClassroomId == dbLesson.ClassroomId
                && reviewSourceLesson.SequenceId == dbLesson.SequenceId)
            {
                relatedLessonIds.Add(reviewSourceLesson.Id);
                request.Parameters["ValidatedReviewSourceLessonId"] = reviewSourceLesson.Id;
                ctx.Add($"Reviewed source lesson: {reviewSourceLesson.Title}; objectives: {reviewSourceLesson.LearningObjectives}; preserve coherence with its associated artifacts.");
            }
            // Phases are listed only without a snapshot, because the snapshot's PhaseContext
            // already covers them. A SortOrder of 0 prints as "Phase 1".
            var phasesForDb = _phases?.GetByLessonId(dbLesson.Id) ?? Array.Empty<NorraVio.Models.LessonPlanItem>();
            if (lesson is null) ctx.AddRange(phasesForDb.OrderBy(p=>p.SortOrder).Select(p=>$"Phase {p.SortOrder+1}: {p.Stage}; duration={p.TimeMark}; activity={Compact(p.Activity,600)}; social form={p.SocialForm}; materials={p.Material}; teacher aids={p.SoldeRends}"));
            var materials = relatedLessonIds.SelectMany(id => _materials?.GetByLessonId(id) ?? Array.Empty<NorraVio.Models.Material>()).ToList();
            // Materials attached through phases are added only when both repositories are present.
            if (_attachments is not null && _materials is not null)
                foreach (var phase in phasesForDb)
                    foreach (var attachment in _attachments.GetByLessonPlanItemId(phase.Id))
                        if (_materials.GetById(attachment.MaterialId) is { } attached) materials.Add(attached);
            // Duplicates by id are removed, unavailable materials are dropped and at most 12
            // remain. For text rewrite or creation tasks, only the request's own material carries
            // a summary; the others are listed as metadata only.
            ctx.AddRange(materials.DistinctBy(m=>m.Id).Where(IsAvailableMaterial).Take(12).Select(m=>$"Existing activity/material: {m.Title}; type={m.StudioMaterialType??m.MaterialType.ToString()}; objective={m.LearningObjective}" + (request.TaskKind is AiTaskKind.RewriteText or AiTaskKind.CreateText && m.Id != request.MaterialId ? "; metadata only; source content requires explicit inclusion in the source context." : "; summary=" + Compact(m.SummaryText??m.ContentText,300))));
            // A worksheet with a null LessonId maps to "" and so never matches a lesson id. At
            // most 8 worksheets are listed.
            ctx.AddRange((_worksheets?.GetAll() ?? Array.Empty<NorraVio.Models.TeachingWorksheet>()).Where(w=>relatedLessonIds.Contains(w.LessonId??"")).Take(8).Select(w=>$"Existing worksheet: {w.Title}; objectives={w.LearningObjectives}; duration={w.LengthMinutes}"));
        }
        request.Parameters["EducationalArtifactContext"] = string.Join(Environment.NewLine, ctx);
        request.Parameters["GenerationContextSource"] = exactSource;
        // A classroom-only context yields a key such as "c1/-/-".
        request.Parameters["GenerationContextKey"] = $"{ids.ClassroomId ?? "-" }/{ids.SequenceId ?? "-" }/{ids.LessonId ?? "-" }";
        // Missing snapshot values are written as empty strings rather than removed, so stale
        // values from an earlier run are cleared.
        request.Parameters["SnapshotSequenceObjective"] = sequence?.GoalText ?? string.Empty;
        request.Parameters["SnapshotLessonObjective"] = contextLesson?.LearningObjectives ?? string.Empty;
        request.Parameters["SnapshotClassroomCountryCode"] = classroom?.CountryCode ?? string.Empty;
        request.Parameters["SnapshotClassroomRegionCode"] = classroom?.RegionCode ?? string.Empty;
        request.Parameters["SnapshotClassroomSchoolAuthority"] = classroom?.SchoolAuthority ?? string.Empty;
        request.Parameters["SnapshotClassroomCurriculumProfileId"] = classroom?.CurriculumProfileId ?? string.Empty;
        // Runs after Subject has its final value, because that value is passed in here.
        AuthoritativeLanguageContractResolver.ResolveAndApply(
            request, classroom, request.Subject,
            yourOverride: request.YourLanguageCodeOverride,
            studentInstructionOverride: request.StudentInstructionLanguageCodeOverride,
            targetOverride: request.TargetLanguageCodeOverride,
            schoolPreferences: _schoolPreferences?.Get());
        return true;
    }


    /// <summary>
    /// Blank input gives "". For example, with a limit of 300 a 450-character text keeps its first
    /// 300 characters plus " [summary truncated]".
    /// </summary>
    private static string Compact(string? value,int limit)=>string.IsNullOrWhiteSpace(value)?"":(value.Length>limit?value[..limit]:value) + (value.Length>limit?" [summary truncated]":"");

    /// <summary>
    /// A material is hidden if it is archived or if any context item scoped to it force-excludes it
    /// or is paused.
    /// </summary>
    private bool IsAvailableMaterial(NorraVio.Models.Material material)
    {
        if (material.IsArchived) return false;
        return !(_contextItems?.GetByScope(ContextScopeKind.Material, material.Id) ?? new List<ContextItem>())
            .Any(item => item.UseMode == ContextUseMode.ForceExclude
                || item.AvailabilityState == ContextAvailabilityState.Paused);
    }

    /// <summary>
    /// Blank ids are normalised to null, missing parent ids are filled in from the lesson or
    /// sequence, and all three must then describe one consistent context.
    /// </summary>
    private bool TryResolveArtifactContext(
        string? classroomId,
        string? sequenceId,
        string? lessonId,
        out TeachingContextIds ids,
        out string? error)
    {
        static string? Key(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        classroomId = Key(classroomId);
        sequenceId = Key(sequenceId);
        lessonId = Key(lessonId);
        ids = default;
        error = null;

        var lesson = lessonId is null ? null : _lessons.GetById(lessonId);
        if (lessonId is not null && lesson is null)
        {
            error = "The selected Lesson no longer exists.";
            return false;
        }

        // The lesson's sequence is used only when the caller supplied no sequence.
        sequenceId ??= Key(lesson?.SequenceId);
        var sequence = sequenceId is null ? null : _sequences.GetById(sequenceId);
        if (sequenceId is not null && sequence is null)
        {
            error = "The selected Sequence no longer exists.";
            return false;
        }

        // The lesson's classroom takes precedence over the sequence's classroom when filling a
        // missing id.
        classroomId ??= Key(lesson?.ClassroomId) ?? Key(sequence?.ClassroomId);
        // For example, a lesson stored under sequence S2 with S1 passed in fails here, as does a
        // sequence belonging to a different classroom.
        if ((lesson is not null && (Key(lesson.SequenceId) != sequenceId || Key(lesson.ClassroomId) != classroomId))
            || (sequence is not null && Key(sequence.ClassroomId) != classroomId))
        {
            error = "The selected artifacts do not belong to the same teaching context.";
            return false;
        }

        if (classroomId is not null)
        {
            var classroom = _classrooms.GetById(classroomId);
            // An archived classroom is reported the same way as a missing one.
            if (classroom is null || classroom.IsArchived)
            {
                error = "The selected Classroom no longer exists.";
                return false;
            }
        }

        ids = new(classroomId, sequenceId, lessonId);
        return true;
    }

    /// <summary>
    /// Returns the trimmed first value if it is not blank, otherwise the trimmed second value, and
    /// never null.
    /// </summary>
    private static string FirstNonEmpty(string? first, string? second) => string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
}

/*
 * Turns one saved teaching evaluation into a compact plain-text review package, along with
 * counters and warnings that describe what was read. Build picks a single target in a fixed order:
 * material, worksheet, lesson, context item, and otherwise the manual notes. Each Build...Package
 * method loads related records through the injected repositories and writes labelled lines into a
 * StringBuilder started by CreatePackageHeader. It then passes the text to FinishPackage, which
 * caps the whole text, derives a token estimate and a reviewable flag, and copies each statistic
 * onto the package. Small static helpers trim values, skip blank lines, shorten excerpts and parse
 * phase durations, so the builders format text the same way.
 */
namespace NorraVio.WinUI.Services.Evaluation;

using System.Text;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

/// <summary>
/// Holds no state besides its readonly repositories, so one instance can build packages repeatedly;
/// each Build call reads the data again and returns a new package object.
/// </summary>
public sealed class TeachingMaterialReviewPackageBuilder
{
    /// <summary>
    /// Default cap for one excerpt. Other limits are passed explicitly: 700 for remark and
    /// teacher-note parts and resource solutions, 1000 for lesson resources, 1200 for linked
    /// sources and 9000 for context items.
    /// </summary>
    private const int MaxExcerptCharacters = 1800;
    /// <summary>
    /// Cap applied by FinishPackage to the whole text after every section is appended, so the
    /// sections written last, such as linked sources and manual notes, are the first to be cut.
    /// </summary>
    private const int MaxPackageCharacters = 18000;

    /// <summary>
    /// The builder only calls lookup methods on these repositories and never passes records back to
    /// them.
    /// </summary>
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _worksheetSectionRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly LessonPlanItemMaterialRepository _lessonPlanItemMaterialRepository;
    private readonly ContextItemRepository _contextItemRepository;
    private readonly ContextItemDataRepository _contextItemDataRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly SubjectRepository _subjectRepository;

    /// <summary>
    /// Stores the twelve repositories and performs no lookups, so nothing is loaded until Build
    /// runs.
    /// </summary>
    public TeachingMaterialReviewPackageBuilder(
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository worksheetSectionRepository,
        LessonRepository lessonRepository,
        LessonPlanItemRepository lessonPlanItemRepository,
        LessonPlanItemMaterialRepository lessonPlanItemMaterialRepository,
        ContextItemRepository contextItemRepository,
        ContextItemDataRepository contextItemDataRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        SubjectRepository subjectRepository)
    {
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _worksheetRepository = worksheetRepository;
        _worksheetSectionRepository = worksheetSectionRepository;
        _lessonRepository = lessonRepository;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _lessonPlanItemMaterialRepository = lessonPlanItemMaterialRepository;
        _contextItemRepository = contextItemRepository;
        _contextItemDataRepository = contextItemDataRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _subjectRepository = subjectRepository;
    }

    /// <summary>
    /// Chooses exactly one package source. An id that is set but no longer resolves does not stop
    /// the search, so a deleted material falls through to the worksheet id, then the lesson id, and
    /// so on. If none of the four targets applies, the evaluation's own notes become the package.
    /// </summary>
    public TeachingMaterialReviewPackage Build(TeachingEvaluation evaluation)
    {
        // Classroom and sequence are resolved once up front and passed to every branch for header
        // and subject context. A blank id skips the lookup and leaves null, and BuildLessonPackage
        // may replace both with the lesson's own.
        var classroom = string.IsNullOrWhiteSpace(evaluation.ClassroomId)
            ? null
            : _classroomRepository.GetById(evaluation.ClassroomId);
        var sequence = string.IsNullOrWhiteSpace(evaluation.SequenceId)
            ? null
            : _sequenceRepository.GetById(evaluation.SequenceId);

        if (!string.IsNullOrWhiteSpace(evaluation.MaterialId))
        {
            var material = _materialRepository.GetById(evaluation.MaterialId);
            if (material is not null)
            {
                return BuildMaterialPackage(evaluation, material, classroom, sequence);
            }
        }

        if (!string.IsNullOrWhiteSpace(evaluation.WorksheetId))
        {
            var worksheet = _worksheetRepository.GetById(evaluation.WorksheetId);
            if (worksheet is not null)
            {
                return BuildWorksheetPackage(evaluation, worksheet, classroom, sequence);
            }
        }

        if (!string.IsNullOrWhiteSpace(evaluation.LessonId))
        {
            var lesson = _lessonRepository.GetById(evaluation.LessonId);
            if (lesson is not null)
            {
                return BuildLessonPackage(evaluation, lesson, classroom, sequence);
            }
        }

        // Only the id is passed on, without an existence check; the lookup, the student-work block
        // and the missing-item result are all handled in BuildContextItemPackage.
        if (!string.IsNullOrWhiteSpace(evaluation.TeachingMaterialContextItemId))
        {
            return BuildContextItemPackage(evaluation, evaluation.TeachingMaterialContextItemId, classroom, sequence);
        }

        // Reached when no id is set or every set id failed to resolve, except the context item id,
        // which always wins once present.
        return BuildManualNotesPackage(evaluation, classroom, sequence);
    }

    /// <summary>
    /// Builds a package from one material and its parts, listing the parts by review priority
    /// rather than stored order, then appending any linked source material and the manual notes.
    /// SectionCount reports every part, including RawOutput parts that are left out of the text.
    /// </summary>
    private TeachingMaterialReviewPackage BuildMaterialPackage(
        TeachingEvaluation evaluation,
        Material material,
        Classroom? classroom,
        Sequence? sequence)
    {
        // Sorted by SortOrder and then by title, ignoring case, so the solution lookup below and
        // the tie-breaks in the loop give the same result on each run.
        var parts = _materialPartRepository.GetByMaterialId(material.Id)
            .OrderBy(part => part.SortOrder)
            .ThenBy(part => part.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var warnings = new List<string>();
        var builder = CreatePackageHeader("Material", material.Title, evaluation, classroom, sequence);
        // StudioMaterialType wins when it is set; otherwise the enum name of MaterialType is
        // printed.
        AppendLineIfPresent(builder, "Material type", FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString()));
        AppendLineIfPresent(builder, "Source kind", material.SourceType.ToString());
        AppendLineIfPresent(builder, "Subject", ResolveSubject(classroom, material.SubjectText, material.SubjectId));
        AppendLineIfPresent(builder, "Target group", FirstNonEmpty(material.TargetGroup, classroom?.GradeLevel));
        // Objectives typed on the evaluation take precedence over the material's stored objective,
        // both here and in the returned LearningObjective.
        AppendLineIfPresent(builder, "Learning objective", FirstNonEmpty(evaluation.EvaluationObjectives, material.LearningObjective));
        AppendLineIfPresent(builder, "Length", material.Length);
        AppendLineIfPresent(builder, "Language code", material.LanguageCode);
        // Only the first Solution part in sort order is checked, so a Solution part with blank
        // content reports as not available even if a later one has text.
        var solutionPart = parts.FirstOrDefault(part => string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase));
        builder.AppendLine($"Solution availability: {(HasText(solutionPart?.Content) ? "Solution part available." : "No explicit solution part found.")}");
        builder.AppendLine("Review priority: analyze the actual studentPage/activity first, solution second, and use didacticRemarks/teacherNotes/warnings only as supporting context.");
        builder.AppendLine($"Structured material parts in review order:");
        // With no parts, ContentText (or SummaryText when that is blank) becomes the single
        // excerpt and a warning records the fallback; the loop below then writes nothing.
        if (parts.Count == 0)
        {
            AppendLineIfPresent(builder, "Content excerpt", Excerpt(FirstNonEmpty(material.ContentText, material.SummaryText), MaxExcerptCharacters));
            warnings.Add("No structured material_parts were available; fallback content was used.");
        }

        // RawOutput parts are dropped from this listing, and the rest follow
        // MaterialPartReviewRank before SortOrder. For example, TeacherNotes at sort 0, a part of
        // another kind at sort 1 and StudentPage at sort 2 print as StudentPage, the other part,
        // then TeacherNotes.
        foreach (var part in parts
            .Where(part => !string.Equals(part.PartKind, "RawOutput", StringComparison.OrdinalIgnoreCase))
            .OrderBy(MaterialPartReviewRank)
            .ThenBy(part => part.SortOrder)
            .ThenBy(part => part.Title, StringComparer.OrdinalIgnoreCase))
        {
            builder.AppendLine();
            builder.AppendLine($"- {FirstNonEmpty(part.Title, part.PartKind)} [{part.PartKind}]");
            // DidacticRemarks and TeacherNotes count only as supporting context, so their excerpts
            // are cut at 700 characters instead of 1800.
            var partExcerptCharacters = string.Equals(part.PartKind, "DidacticRemarks", StringComparison.OrdinalIgnoreCase)
                || string.Equals(part.PartKind, "TeacherNotes", StringComparison.OrdinalIgnoreCase)
                ? 700
                : MaxExcerptCharacters;
            AppendLineIfPresent(builder, "  Content excerpt", Excerpt(part.Content, partExcerptCharacters));
        }

        // Linked source text and manual notes come after the parts, so the package-level cap trims
        // them before any part text.
        AppendLinkedSourceMaterial(builder, warnings, material);
        AppendManualNotes(builder, evaluation);
        // Subject, target group and objective are resolved again with the same fallbacks as the
        // header lines, so the package fields match the text.
        return FinishPackage(
            "Material",
            material.Title,
            ResolveSubject(classroom, material.SubjectText, material.SubjectId),
            FirstNonEmpty(material.TargetGroup, classroom?.GradeLevel),
            FirstNonEmpty(evaluation.EvaluationObjectives, material.LearningObjective),
            "NorraVio Material record",
            builder.ToString(),
            warnings,
            metadataOnly: false,
            sectionCount: parts.Count);
    }

    /// <summary>
    /// Builds a package from a worksheet's sections, resolving each section's linked material for
    /// content and solution text. Along the way it counts references, sections with content and
    /// sections with a solution indication, and returns these counts as package statistics.
    /// </summary>
    private TeachingMaterialReviewPackage BuildWorksheetPackage(
        TeachingEvaluation evaluation,
        TeachingWorksheet worksheet,
        Classroom? classroom,
        Sequence? sequence)
    {
        // Sections are printed in SortOrder, with ties broken by title ignoring case.
        var sections = _worksheetSectionRepository.GetByWorksheetId(worksheet.Id)
            .OrderBy(section => section.SortOrder)
            .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var warnings = new List<string>();
        // These counters grow once per matching section in the loop and are passed to
        // FinishPackage as worksheet statistics.
        int materialReferenceCount = 0;
        int resolvedContentSectionCount = 0;
        int solutionAvailableCount = 0;
        // A worksheet counts as having content if it has any section, or non-blank notes or
        // objectives, even when no section resolved to text.
        bool hasContent = sections.Count > 0
            || HasText(worksheet.Notes)
            || HasText(worksheet.LearningObjectives);
        var builder = CreatePackageHeader("Worksheet", worksheet.Title, evaluation, classroom, sequence);
        AppendLineIfPresent(builder, "Worksheet type", worksheet.WorksheetType);
        // No subject fields are passed for worksheets, so the subject comes only from the
        // classroom's SubjectId.
        AppendLineIfPresent(builder, "Subject", ResolveSubject(classroom, null, null));
        AppendLineIfPresent(builder, "Target group", classroom?.GradeLevel);
        AppendLineIfPresent(builder, "Learning objectives", FirstNonEmpty(evaluation.EvaluationObjectives, worksheet.LearningObjectives));
        // A zero or negative length is omitted rather than printed as 0.
        AppendLineIfPresent(builder, "Expected length minutes", worksheet.LengthMinutes > 0 ? worksheet.LengthMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        AppendLineIfPresent(builder, "Worksheet notes", worksheet.Notes);
        builder.AppendLine("Audience separation: student-facing worksheet sections are reviewed together with solution availability metadata for teacher review; originals are not overwritten.");
        builder.AppendLine("Worksheet sections:");

        foreach (var section in sections)
        {
            Material? linkedMaterial = null;
            IReadOnlyList<MaterialPart> linkedParts = Array.Empty<MaterialPart>();
            string linkedContent = "";
            string linkedSolution = "";
            // A non-blank MaterialId counts as a reference even if the material no longer exists;
            // only a found material contributes content and solution text.
            if (HasText(section.MaterialId))
            {
                materialReferenceCount++;
                linkedMaterial = _materialRepository.GetById(section.MaterialId);
                if (linkedMaterial is not null)
                {
                    linkedParts = _materialPartRepository.GetByMaterialId(linkedMaterial.Id)
                        .OrderBy(part => part.SortOrder)
                        .ToList();
                    // Linked content prefers the StudentPage part, then RawOutput, then the
                    // material's ContentText and SummaryText; the first non-blank value wins,
                    // trimmed.
                    linkedContent = FirstNonEmpty(
                        FindPartContent(linkedParts, "StudentPage"),
                        FindPartContent(linkedParts, "RawOutput"),
                        linkedMaterial.ContentText,
                        linkedMaterial.SummaryText);
                    linkedSolution = FindPartContent(linkedParts, "Solution");
                }
            }

            // Local text is taken from Content, then from the material display string, then from
            // the items display string.
            var localContent = FirstNonEmpty(section.Content, section.MaterialContentDisplay, section.ItemsDisplay);
            // A section counts as resolved when either its own text or its linked material's text
            // is present.
            if (HasText(localContent) || HasText(linkedContent))
            {
                resolvedContentSectionCount++;
            }

            // Any of the three solution fields on the section, or a Solution part on the linked
            // material, marks the section as having a solution; the referenced solution itself is
            // not looked up.
            var hasSolution = HasText(section.SolutionReference)
                || HasText(section.SolutionReferenceId)
                || HasText(section.SolutionStatusDisplay)
                || HasText(linkedSolution);
            if (hasSolution)
            {
                solutionAvailableCount++;
            }

            builder.AppendLine();
            // SortOrder is zero-based, so a section stored with SortOrder 0 prints as Section 1.
            builder.AppendLine($"Section {section.SortOrder + 1}: {FirstNonEmpty(section.Title, "Untitled section")}");
            AppendLineIfPresent(builder, "  Type", section.SectionType);
            AppendLineIfPresent(builder, "  Instructions", section.Instructions);
            AppendLineIfPresent(builder, "  Local content", localContent);
            AppendLineIfPresent(builder, "  Referenced material content", linkedContent);
            // Null points or item limits produce no line, because AppendLineIfPresent skips blank
            // values.
            AppendLineIfPresent(builder, "  Points", section.Points?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendLineIfPresent(builder, "  Item limit", section.ItemLimit?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendLineIfPresent(builder, "  Item selection", section.ItemSelection);
            // The display title wins, then the linked material's title, and finally the raw
            // MaterialId, so an unresolved reference still shows which id it pointed to.
            AppendLineIfPresent(builder, "  Material", FirstNonEmpty(section.MaterialDisplayTitle, linkedMaterial?.Title, section.MaterialId));
            builder.AppendLine($"  Solution availability: {(hasSolution ? "available or referenced" : "not indicated")}");
            AppendLineIfPresent(builder, "  Solution note", FirstNonEmpty(section.SolutionStatusDisplay, section.SolutionReference));
            AppendLineIfPresent(builder, "  Referenced material solution", linkedSolution);
        }

        // The two warnings exclude each other: an empty worksheet gets only the no-sections
        // warning, and the metadata warning needs at least one section with none resolved.
        if (sections.Count == 0)
        {
            warnings.Add("Worksheet has no saved sections.");
        }
        else if (resolvedContentSectionCount == 0)
        {
            warnings.Add("Worksheet has saved sections, but only metadata/references were resolved; review structure and note content limits.");
        }

        AppendManualNotes(builder, evaluation);
        return FinishPackage(
            "Worksheet",
            worksheet.Title,
            ResolveSubject(classroom, null, null),
            classroom?.GradeLevel ?? "",
            FirstNonEmpty(evaluation.EvaluationObjectives, worksheet.LearningObjectives),
            "TeachingWorksheet record",
            builder.ToString(),
            warnings,
            metadataOnly: false,
            sectionCount: sections.Count,
            worksheetSectionCount: sections.Count,
            worksheetResolvedContentSectionCount: resolvedContentSectionCount,
            worksheetMaterialReferenceCount: materialReferenceCount,
            worksheetSolutionAvailableCount: solutionAvailableCount,
            worksheetPackageHasContent: hasContent);
    }

    /// <summary>
    /// Builds a package scoped to a single lesson: its own phase rows, the materials attached to
    /// those rows or owned by the lesson, and sequence metadata for orientation only. It also
    /// counts what it leaves out, such as sibling lessons and sequence materials, and records the
    /// included phase and material ids with their durations so the review scope can be checked
    /// afterwards.
    /// </summary>
    private TeachingMaterialReviewPackage BuildLessonPackage(
        TeachingEvaluation evaluation,
        TeachingLesson lesson,
        Classroom? classroom,
        Sequence? sequence)
    {
        // The lesson's own classroom and sequence ids override the evaluation's. An id that is set
        // but does not resolve yields null, not the evaluation's record.
        var lessonClassroom = !string.IsNullOrWhiteSpace(lesson.ClassroomId)
            ? _classroomRepository.GetById(lesson.ClassroomId)
            : classroom;
        var lessonSequence = !string.IsNullOrWhiteSpace(lesson.SequenceId)
            ? _sequenceRepository.GetById(lesson.SequenceId)
            : sequence;
        // Every row returned is kept in this list so that rows belonging to another lesson can
        // later be reported as rejected foreign lesson ids.
        var rows = _lessonPlanItemRepository.GetByLessonId(lesson.Id).ToList();
        // Only rows whose LessonId equals this lesson's id, ignoring case, become phases, ordered
        // by SortOrder and then by stage name.
        var lessonPhaseRows = rows
            .Where(row => string.Equals(row.LessonId, lesson.Id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.SortOrder)
            .ThenBy(row => row.Stage, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Attachments are fetched only for the kept rows, keyed by row id, and are used both for
        // counting and for the per-phase listing.
        var attachmentsByRow = _lessonPlanItemMaterialRepository.GetByLessonPlanItemIds(lessonPhaseRows.Select(row => row.Id));
        // Total attachment entries across all rows, duplicates included; this becomes
        // LessonAttachmentCount.
        int rowAttachmentCount = attachmentsByRow.Values.Sum(rowAttachments => rowAttachments.Count);
        // Blank ids are dropped and the rest de-duplicated ignoring case, so a material attached
        // to two phases is loaded once here.
        var materialIds = attachmentsByRow.Values
            .SelectMany(rowAttachments => rowAttachments)
            .Select(attachment => attachment.MaterialId)
            .Where(HasText)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Owned materials are filtered again on LessonId, and a null LessonId is treated as empty
        // so it never matches.
        var lessonMaterials = _materialRepository.GetByLessonId(lesson.Id)
            .Where(material => string.Equals(material.LessonId ?? "", lesson.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Deferred query: each attached material is loaded while the merge below runs, and ids
        // that no longer resolve are dropped.
        var attachedMaterials = materialIds
            .Select(id => _materialRepository.GetById(id))
            .Where(material => material is not null)
            .Cast<Material>();
        // Owned and attached materials are merged and de-duplicated by id ignoring case. The first
        // entry wins, and owned materials come first because of the Concat order; the result is
        // sorted by title.
        var materials = lessonMaterials
            .Concat(attachedMaterials)
            .GroupBy(material => material.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(material => material.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        int lessonPackageMaterialCount = materials.Count;
        // The duration is the sum of each kept phase's parsed TimeMark. For example, '08:00-08:45'
        // and '10 min' give 45 + 10 = 55, and unparseable marks add 0.
        int lessonDurationSum = lessonPhaseRows.Sum(row => ParseDurationMinutes(row.TimeMark));
        // Any phase, non-blank objectives, criteria or notes, or at least one material makes the
        // lesson count as having content.
        bool hasContent = lessonPhaseRows.Count > 0
            || HasText(lesson.LearningObjectives)
            || HasText(lesson.SuccessCriteria)
            || HasText(lesson.Notes)
            || materials.Count > 0;
        // Counts the other lessons in the same sequence, comparing ids without case; they are
        // reported as excluded and are not read. Without a sequence id the count is 0.
        int siblingSequenceLessonCount = !string.IsNullOrWhiteSpace(lesson.SequenceId)
            ? _lessonRepository.GetBySequenceId(lesson.SequenceId)
                .Count(candidate => !string.Equals(candidate.Id, lesson.Id, StringComparison.OrdinalIgnoreCase))
            : 0;
        // Case-insensitive id set used to keep the materials already in this package out of the
        // neighbour count below.
        var includedMaterialIds = materials.Select(material => material.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each phase is written as id|stage|time mark|minutes, joined by '; ', for example
        // 'p1|Intro|08:00-08:10|10m'.
        var lessonFinalPhaseIds = string.Join(
            "; ",
            lessonPhaseRows.Select(row => $"{row.Id}|{FirstNonEmpty(row.Stage, "Untitled phase")}|{row.TimeMark}|{ParseDurationMinutes(row.TimeMark).ToString(System.Globalization.CultureInfo.InvariantCulture)}m"));
        // Each material is written as id|title, with 'Untitled material' standing in for a blank
        // title.
        var lessonFinalMaterialIds = string.Join(
            "; ",
            materials.Select(material => $"{material.Id}|{FirstNonEmpty(material.Title, "Untitled material")}"));
        // A sequence material counts as an excluded neighbour only when it is neither in this
        // package nor owned by this lesson.
        int siblingSequenceMaterialCount = !string.IsNullOrWhiteSpace(lesson.SequenceId)
            ? _materialRepository.GetBySequenceId(lesson.SequenceId)
                .Count(material =>
                    !includedMaterialIds.Contains(material.Id)
                    && !string.Equals(material.LessonId ?? "", lesson.Id, StringComparison.OrdinalIgnoreCase))
            : 0;
        // The warnings list stays mutable because linked-source warnings from the resource section
        // are added to it later.
        var warnings = lessonPhaseRows.Count == 0
            ? new List<string> { "Lesson plan has no saved phase rows." }
            : new List<string>();
        // The header uses the lesson's classroom and sequence, which may differ from the ones
        // Build resolved.
        var builder = CreatePackageHeader("LessonPlan", lesson.Title, evaluation, lessonClassroom, lessonSequence);
        // These fixed lines state the review scope inside the text itself, next to the same values
        // returned as package fields.
        builder.AppendLine("Scope mode: SelectedLessonOnly");
        builder.AppendLine("Review target: Type=LessonPlan");
        builder.AppendLine($"LessonId: {lesson.Id}");
        builder.AppendLine($"Selected lesson id: {lesson.Id}");
        AppendLineIfPresent(builder, "Selected lesson title", lesson.Title);
        // The date is written as yyyy-MM-dd in invariant culture; a null date is omitted.
        AppendLineIfPresent(builder, "Selected lesson date", lesson.LessonDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        AppendLineIfPresent(builder, "Selected lesson length minutes", lesson.LengthMinutes > 0 ? lesson.LengthMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        // Always printed, even as 0 minutes, so the text states the phase total explicitly.
        builder.AppendLine($"Selected lesson phase duration sum: {lessonDurationSum.ToString(System.Globalization.CultureInfo.InvariantCulture)} minutes");
        builder.AppendLine("Duration source: selected lesson phase rows only");
        AppendLineIfPresent(builder, "Sequence metadata title", lessonSequence?.Title);
        AppendLineIfPresent(builder, "Sequence learning objective", lessonSequence?.GoalText);
        AppendLineIfPresent(builder, "Sequence success criteria", lessonSequence?.SuccessCriteria);
        builder.AppendLine("Sequence metadata is orientation only. Neighboring sequence lessons are not reviewed and their phases/materials are excluded.");
        AppendLineIfPresent(builder, "Subject", ResolveSubject(lessonClassroom, null, null));
        AppendLineIfPresent(builder, "Target group", lessonClassroom?.GradeLevel);
        AppendLineIfPresent(builder, "Learning objectives", FirstNonEmpty(evaluation.EvaluationObjectives, lesson.LearningObjectives));
        AppendLineIfPresent(builder, "Success criteria", lesson.SuccessCriteria);
        // Teacher aid lines come from the lesson's classroom and are skipped when blank or when no
        // classroom resolved.
        AppendLineIfPresent(builder, "Available teacher aids", lessonClassroom?.AvailableSoldeRends);
        AppendLineIfPresent(builder, "Excluded teacher aids", lessonClassroom?.ExcludedSoldeRends);
        AppendLineIfPresent(builder, "Teacher aids note", lessonClassroom?.SoldeRendsNote);
        AppendLineIfPresent(builder, "Lesson notes", lesson.Notes);

        builder.AppendLine("Selected lesson phases:");
        foreach (var row in lessonPhaseRows)
        {
            builder.AppendLine();
            // Phase numbers are SortOrder plus one, so gaps in SortOrder appear as gaps in the
            // numbering.
            builder.AppendLine($"Phase {row.SortOrder + 1}: {FirstNonEmpty(row.Stage, "Untitled phase")}");
            AppendLineIfPresent(builder, "  Time/duration", row.TimeMark);
            AppendLineIfPresent(builder, "  Activity", Excerpt(row.Activity, MaxExcerptCharacters));
            AppendLineIfPresent(builder, "  Materials", row.Material);
            AppendLineIfPresent(builder, "  Social form", row.SocialForm);
            AppendLineIfPresent(builder, "  Teacher aids", row.SoldeRends);
            // Attachments are listed only for rows that have at least one, and each material is
            // looked up again to supply a title for FormatAttachment.
            if (attachmentsByRow.TryGetValue(row.Id, out var attachments) && attachments.Count > 0)
            {
                builder.AppendLine("  Material attachments: " + string.Join(", ", attachments.Select(attachment =>
                    FormatAttachment(attachment, _materialRepository.GetById(attachment.MaterialId)))));
            }
        }

        // Resources come after the phases and before the manual notes; warnings raised for their
        // linked sources go into the same list.
        AppendSelectedLessonMaterials(builder, warnings, materials);
        AppendManualNotes(builder, evaluation);
        // SectionCount is 0 because lessons report phases instead. The included attachment count
        // is set to the number of distinct materials in the package, and rejected foreign lesson
        // ids are the distinct non-blank LessonIds of fetched rows that did not match.
        return FinishPackage(
            "LessonPlan",
            lesson.Title,
            ResolveSubject(lessonClassroom, null, null),
            lessonClassroom?.GradeLevel ?? "",
            FirstNonEmpty(evaluation.EvaluationObjectives, lesson.LearningObjectives),
            "TeachingLesson and LessonPlanItems",
            builder.ToString(),
            warnings,
            metadataOnly: false,
            sectionCount: 0,
            phaseCount: lessonPhaseRows.Count,
            lessonPhaseCount: lessonPhaseRows.Count,
            lessonDurationSum: lessonDurationSum,
            lessonAttachmentCount: rowAttachmentCount,
            lessonPackageHasContent: hasContent,
            reviewLessonTargetLessonId: lesson.Id,
            reviewLessonTargetSequenceId: lesson.SequenceId ?? "",
            reviewLessonIncludedPhaseCount: lessonPhaseRows.Count,
            reviewLessonIncludedAttachmentCount: lessonPackageMaterialCount,
            reviewLessonNeighborLessonsExcludedCount: siblingSequenceLessonCount,
            reviewLessonNeighborMaterialsExcludedCount: siblingSequenceMaterialCount,
            reviewLessonScopeMode: "SelectedLessonOnly",
            lessonReviewFinalPhaseIds: lessonFinalPhaseIds,
            lessonReviewFinalPhaseDurationSum: lessonDurationSum,
            lessonReviewFinalMaterialIds: lessonFinalMaterialIds,
            lessonReviewRejectedForeignLessonIds: string.Join(
                "; ",
                rows.Where(row => !string.Equals(row.LessonId, lesson.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(row => row.LessonId)
                    .Where(HasText)
                    .Distinct(StringComparer.OrdinalIgnoreCase)),
            lessonReviewRejectedWorksheetSectionCount: 0,
            lessonReviewRejectedSequencePlanRowCount: 0,
            lessonReviewPackageContainsWorksheetSections: false,
            lessonReviewPackageContainsPlanningWarnings: false,
            lessonReviewDurationSource: "LessonPlanItemsOnly");
    }

    /// <summary>
    /// Builds a package from a context item. It returns early with a metadata-only package when the
    /// item is not found and with a blocked package for student work; otherwise it uses the best
    /// available text or marks the package as metadata only.
    /// </summary>
    private TeachingMaterialReviewPackage BuildContextItemPackage(
        TeachingEvaluation evaluation,
        string contextItemId,
        Classroom? classroom,
        Sequence? sequence)
    {
        // The item is searched among non-workspace items with a case-insensitive id match, so an
        // id found only among workspace items is treated as missing.
        var item = _contextItemRepository.GetAllNonWorkspace()
            .FirstOrDefault(candidate => string.Equals(candidate.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            // A missing item still yields a package, marked metadata-only with a warning, so the
            // caller gets a result rather than null.
            return FinishPackage(
                "ContextItem",
                "Missing context item",
                ResolveSubject(classroom, null, null),
                classroom?.GradeLevel ?? "",
                evaluation.EvaluationObjectives ?? "",
                "Unavailable context item",
                "Previously selected context item is not available.",
                ["Previously selected context item is not available."],
                metadataOnly: true);
        }

        // Student work is refused before any content is read, and blocked makes
        // HasReviewableContent false in FinishPackage.
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return FinishPackage(
                "ContextItem",
                item.DisplayName,
                ResolveSubject(classroom, null, null),
                classroom?.GradeLevel ?? "",
                evaluation.EvaluationObjectives ?? "",
                "Blocked student work context",
                "Student work context was selected, but Teaching Material Review must not process student work.",
                ["Student work context is blocked. Use Student Work Review with Privacy Pass instead."],
                metadataOnly: true,
                blocked: true);
        }

        // When the data row is absent, only the item's own fields are tried below.
        var content = _contextItemDataRepository.GetByContextItemId(contextItemId);
        // Full extracted text is preferred over summaries, and summaries over previews; at each
        // level the data row is checked before the item.
        var contentText = FirstNonEmpty(
            content?.ExtractedText,
            item.ExtractedText,
            content?.Summary,
            item.Summary,
            content?.ExtractedPreview,
            item.ExtractedPreview);
        // Any of three conditions forces metadata-only: no text found, the item flagged as
        // metadata-only, or processing not finished. Text found on an unprocessed item is
        // therefore still withheld.
        var metadataOnly = !HasText(contentText) || item.IsMetadataOnly || item.ProcessingState != ContextProcessingState.Processed;
        var sourceKindLabel = ResolveContextSourceLabel(item);
        // Notes get the package type Note, the same type used for manual notes; every other kind
        // stays ContextItem.
        var packageType = item.SourceKind == ContextSourceKind.Note ? "Note" : "ContextItem";
        var builder = CreatePackageHeader(packageType, item.DisplayName, evaluation, classroom, sequence);
        AppendLineIfPresent(builder, "Source kind", sourceKindLabel);
        AppendLineIfPresent(builder, "Processing state", item.MainStatusText);
        if (metadataOnly)
        {
            builder.AppendLine("Content limitation: metadata only; file/content text is unavailable and must not be inferred.");
        }
        else
        {
            // Capped at 9000 characters, half the package cap, leaving the rest for the header and
            // manual notes.
            AppendLineIfPresent(builder, "Processed content excerpt", Excerpt(contentText, 9000));
        }

        AppendManualNotes(builder, evaluation);
        return FinishPackage(
            packageType,
            item.DisplayName,
            ResolveSubject(classroom, null, null),
            classroom?.GradeLevel ?? "",
            evaluation.EvaluationObjectives ?? "",
            sourceKindLabel,
            builder.ToString(),
            metadataOnly ? ["Selected context item is metadata-only or not processed; content was not read."] : Array.Empty<string>(),
            metadataOnly);
    }

    /// <summary>
    /// Fallback when no target record applies. The package holds only the header and the manual
    /// observation and teacher notes, titled by the evaluation or 'Teacher notes'. If both note
    /// fields are blank the text is the header alone, which still counts as reviewable.
    /// </summary>
    private TeachingMaterialReviewPackage BuildManualNotesPackage(
        TeachingEvaluation evaluation,
        Classroom? classroom,
        Sequence? sequence)
    {
        var builder = CreatePackageHeader(
            "Note",
            FirstNonEmpty(evaluation.Title, "Teacher notes"),
            evaluation,
            classroom,
            sequence);
        AppendManualNotes(builder, evaluation);
        return FinishPackage(
            "Note",
            FirstNonEmpty(evaluation.Title, "Teacher notes"),
            ResolveSubject(classroom, null, null),
            classroom?.GradeLevel ?? "",
            evaluation.EvaluationObjectives ?? "",
            "Manual teacher-created notes",
            builder.ToString(),
            Array.Empty<string>(),
            metadataOnly: false);
    }

    /// <summary>
    /// Starts the text for the builders that write one. School year and term fall back from the
    /// evaluation to the classroom, and callers keep appending to the returned builder.
    /// </summary>
    private StringBuilder CreatePackageHeader(
        string targetType,
        string title,
        TeachingEvaluation evaluation,
        Classroom? classroom,
        Sequence? sequence)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Teaching Material Review compact package");
        builder.AppendLine($"Target type: {targetType}");
        AppendLineIfPresent(builder, "Title", title);
        AppendLineIfPresent(builder, "Classroom", classroom?.Name);
        AppendLineIfPresent(builder, "Sequence", sequence?.Title);
        AppendLineIfPresent(builder, "School year", FirstNonEmpty(evaluation.SchoolYear, classroom?.SchoolYear));
        AppendLineIfPresent(builder, "Term", FirstNonEmpty(evaluation.Term, classroom?.Term));
        AppendLineIfPresent(builder, "Review focus", evaluation.ReviewFocus);
        return builder;
    }

    /// <summary>
    /// Single exit point for every builder: it caps the text, copies each argument onto the package
    /// and derives two more values. Optional parameters default to zero, empty or false, so each
    /// builder passes only the statistics it tracks.
    /// </summary>
    private TeachingMaterialReviewPackage FinishPackage(
        string targetType,
        string title,
        string subject,
        string targetGroup,
        string learningObjective,
        string sourceKind,
        string text,
        IReadOnlyList<string> warnings,
        bool metadataOnly,
        int sectionCount = 0,
        int phaseCount = 0,
        int worksheetSectionCount = 0,
        int worksheetResolvedContentSectionCount = 0,
        int worksheetMaterialReferenceCount = 0,
        int worksheetSolutionAvailableCount = 0,
        bool worksheetPackageHasContent = false,
        int lessonPhaseCount = 0,
        int lessonDurationSum = 0,
        int lessonAttachmentCount = 0,
        bool lessonPackageHasContent = false,
        string reviewLessonTargetLessonId = "",
        string reviewLessonTargetSequenceId = "",
        int reviewLessonIncludedPhaseCount = 0,
        int reviewLessonIncludedAttachmentCount = 0,
        int reviewLessonNeighborLessonsExcludedCount = 0,
        int reviewLessonNeighborMaterialsExcludedCount = 0,
        string reviewLessonScopeMode = "",
        string lessonReviewFinalPhaseIds = "",
        int lessonReviewFinalPhaseDurationSum = 0,
        string lessonReviewFinalMaterialIds = "",
        string lessonReviewRejectedForeignLessonIds = "",
        int lessonReviewRejectedWorksheetSectionCount = 0,
        int lessonReviewRejectedSequencePlanRowCount = 0,
        bool lessonReviewPackageContainsWorksheetSections = false,
        bool lessonReviewPackageContainsPlanningWarnings = false,
        string lessonReviewDurationSource = "",
        bool blocked = false)
    {
        // A cut text keeps its first 18000 characters after trimming and gains a truncation
        // marker, so CompactText can slightly exceed the cap.
        var safeText = Truncate(text, MaxPackageCharacters);
        // TokenEstimate is a quarter of the character count with a floor of 1, so 6000 characters
        // give 1500 and an empty text gives 1. HasReviewableContent is false whenever the package
        // is blocked; otherwise it needs text or the metadata-only flag.
        return new TeachingMaterialReviewPackage
        {
            TargetType = targetType,
            Title = title,
            Subject = subject,
            TargetGroup = targetGroup,
            LearningObjective = learningObjective,
            SourceKind = sourceKind,
            CompactText = safeText,
            Warnings = warnings,
            MetadataOnly = metadataOnly,
            Blocked = blocked,
            SectionCount = sectionCount,
            PhaseCount = phaseCount,
            WorksheetSectionCount = worksheetSectionCount,
            WorksheetResolvedContentSectionCount = worksheetResolvedContentSectionCount,
            WorksheetMaterialReferenceCount = worksheetMaterialReferenceCount,
            WorksheetSolutionAvailableCount = worksheetSolutionAvailableCount,
            WorksheetPackageHasContent = worksheetPackageHasContent,
            LessonPhaseCount = lessonPhaseCount,
            LessonDurationSum = lessonDurationSum,
            LessonAttachmentCount = lessonAttachmentCount,
            LessonPackageHasContent = lessonPackageHasContent,
            ReviewLessonTargetLessonId = reviewLessonTargetLessonId,
            ReviewLessonTargetSequenceId = reviewLessonTargetSequenceId,
            ReviewLessonIncludedPhaseCount = reviewLessonIncludedPhaseCount,
            ReviewLessonIncludedAttachmentCount = reviewLessonIncludedAttachmentCount,
            ReviewLessonNeighborLessonsExcludedCount = reviewLessonNeighborLessonsExcludedCount,
            ReviewLessonNeighborMaterialsExcludedCount = reviewLessonNeighborMaterialsExcludedCount,
            ReviewLessonScopeMode = reviewLessonScopeMode,
            LessonReviewFinalPhaseIds = lessonReviewFinalPhaseIds,
            LessonReviewFinalPhaseDurationSum = lessonReviewFinalPhaseDurationSum,
            LessonReviewFinalMaterialIds = lessonReviewFinalMaterialIds,
            LessonReviewRejectedForeignLessonIds = lessonReviewRejectedForeignLessonIds,
            LessonReviewRejectedWorksheetSectionCount = lessonReviewRejectedWorksheetSectionCount,
            LessonReviewRejectedSequencePlanRowCount = lessonReviewRejectedSequencePlanRowCount,
            LessonReviewPackageContainsWorksheetSections = lessonReviewPackageContainsWorksheetSections,
            LessonReviewPackageContainsPlanningWarnings = lessonReviewPackageContainsPlanningWarnings,
            LessonReviewDurationSource = lessonReviewDurationSource,
            TokenEstimate = Math.Max(1, safeText.Length / 4),
            HasReviewableContent = !blocked && (HasText(safeText) || metadataOnly),
        };
    }

    /// <summary>
    /// Picks the first non-blank of free subject text, subject id and the classroom's SubjectId,
    /// trimmed, and tries it as a subject id. A match returns the subject's display name; otherwise
    /// the value itself is returned, so free text passes through. Blank input returns an empty
    /// string without a lookup.
    /// </summary>
    private string ResolveSubject(Classroom? classroom, string? subjectText, string? subjectId)
    {
        var value = FirstNonEmpty(subjectText, subjectId, classroom?.SubjectId);
        if (!HasText(value))
        {
            return "";
        }

        return _subjectRepository.GetById(value)?.DisplayName ?? value;
    }

    /// <summary>
    /// Shared tail of the text packages; blank observation or notes add no lines.
    /// </summary>
    private static void AppendManualNotes(StringBuilder builder, TeachingEvaluation evaluation)
    {
        AppendLineIfPresent(builder, "Manual observation", evaluation.ManualObservation);
        AppendLineIfPresent(builder, "Teacher notes", evaluation.TeacherNotes);
    }

    /// <summary>
    /// The title falls back from the attachment's stored title to the material's title and then to
    /// the raw id. A missing attachment gets a suffix, for example 'Map task (missing)'.
    /// </summary>
    private static string FormatAttachment(LessonPlanItemMaterialAttachment attachment, Material? material)
    {
        var title = FirstNonEmpty(attachment.MaterialTitle, material?.Title, attachment.MaterialId);
        return attachment.IsMissing ? $"{title} (missing)" : title;
    }

    /// <summary>
    /// Writes each lesson material as a resource block with short student and solution excerpts and
    /// any linked source. An empty list writes nothing, not even the heading.
    /// </summary>
    private void AppendSelectedLessonMaterials(StringBuilder builder, List<string> warnings, IReadOnlyList<Material> materials)
    {
        if (materials.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Selected lesson attached/owned materials as resources:");
        builder.AppendLine("Attached materials are resources for the selected lesson. They are not additional lesson phases and their section/item count must not be added to lesson duration.");
        foreach (var material in materials)
        {
            builder.AppendLine();
            builder.AppendLine($"- Resource: {FirstNonEmpty(material.Title, material.Id)}");
            AppendLineIfPresent(builder, "  Material id", material.Id);
            AppendLineIfPresent(builder, "  Material type", FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString()));
            AppendLineIfPresent(builder, "  Learning objective", material.LearningObjective);
            var materialParts = _materialPartRepository.GetByMaterialId(material.Id)
                .OrderBy(part => part.SortOrder)
                .ToList();
            // Uses the same content preference as worksheet links: StudentPage, RawOutput,
            // ContentText, then SummaryText.
            var studentContent = FirstNonEmpty(
                FindPartContent(materialParts, "StudentPage"),
                FindPartContent(materialParts, "RawOutput"),
                material.ContentText,
                material.SummaryText);
            var solution = FindPartContent(materialParts, "Solution");
            // Excerpts here are shorter than the 1800 default, 1000 for content and 700 for
            // solutions, because several resources may share one package.
            AppendLineIfPresent(builder, "  Student/content excerpt", Excerpt(studentContent, 1000));
            AppendLineIfPresent(builder, "  Solution excerpt", Excerpt(solution, 700));
            AppendLinkedSourceMaterial(builder, warnings, material);
        }
    }

    /// <summary>
    /// Returns the content of the first part of the given kind, compared without case, or an empty
    /// string when none matches or its content is null. Callers pass lists sorted by SortOrder, so
    /// the lowest-ordered part wins even if its content is blank.
    /// </summary>
    private static string FindPartContent(IReadOnlyList<MaterialPart> parts, string partKind)
    {
        return parts.FirstOrDefault(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))?.Content ?? "";
    }

    /// <summary>
    /// Sort key for material parts: StudentPage 0, Solution 1, any other kind 2, and
    /// DidacticRemarks and TeacherNotes 3. This matches the review priority line written into the
    /// material package.
    /// </summary>
    private static int MaterialPartReviewRank(MaterialPart part)
    {
        if (string.Equals(part.PartKind, "StudentPage", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (string.Equals(part.PartKind, "DidacticRemarks", StringComparison.OrdinalIgnoreCase)
            || string.Equals(part.PartKind, "TeacherNotes", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 2;
    }

    /// <summary>
    /// Adds text from the material this one names as its source, one level only. A blank
    /// SourceMaterialId, or one pointing at the material itself, is skipped so its own content is
    /// not repeated; an unresolved source or one without text only adds a warning.
    /// </summary>
    private void AppendLinkedSourceMaterial(StringBuilder builder, List<string> warnings, Material material)
    {
        if (string.IsNullOrWhiteSpace(material.SourceMaterialId) || string.Equals(material.SourceMaterialId, material.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var sourceMaterial = _materialRepository.GetById(material.SourceMaterialId);
        if (sourceMaterial is null)
        {
            warnings.Add("Linked source material could not be recovered.");
            return;
        }

        var parts = _materialPartRepository.GetByMaterialId(sourceMaterial.Id)
            .OrderBy(part => part.SortOrder)
            .ToList();
        // The source content follows the same StudentPage, RawOutput, ContentText, SummaryText
        // order as other linked materials.
        var sourceContent = FirstNonEmpty(
            FindPartContent(parts, "StudentPage"),
            FindPartContent(parts, "RawOutput"),
            sourceMaterial.ContentText,
            sourceMaterial.SummaryText);
        if (!HasText(sourceContent))
        {
            warnings.Add("Linked source material was found but contains no readable text.");
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Recovered linked source material for context:");
        AppendLineIfPresent(builder, "  Source title", sourceMaterial.Title);
        AppendLineIfPresent(builder, "  Source excerpt", Excerpt(sourceContent, 1200));
    }

    /// <summary>
    /// Turns a free-form time mark into minutes. A clock range such as '08:00-08:45' gives 525 -
    /// 480 = 45; otherwise bare numbers are used, where a dash makes a span such as '10-25 min' =
    /// 15 and a single number such as '15 min' is taken as is. Blank or number-free input gives 0.
    /// </summary>
    private static int ParseDurationMinutes(string? timeMark)
    {
        if (!HasText(timeMark))
        {
            return 0;
        }

        // En dash, em dash and minus sign are mapped to a hyphen, so ranges typed with any of them
        // match the patterns below.
        var normalized = timeMark!
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace('−', '-');
        var rangeMatch = System.Text.RegularExpressions.Regex.Match(
            normalized,
            @"(?<startHour>\d{1,2}):(?<startMinute>\d{2})\s*-\s*(?<endHour>\d{1,2}):(?<endMinute>\d{2})",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (rangeMatch.Success
            && int.TryParse(rangeMatch.Groups["startHour"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sh)
            && int.TryParse(rangeMatch.Groups["startMinute"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sm)
            && int.TryParse(rangeMatch.Groups["endHour"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var eh)
            && int.TryParse(rangeMatch.Groups["endMinute"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var em))
        {
            var start = sh * 60 + sm;
            var end = eh * 60 + em;
            // A range that does not end after it starts is not used here and falls through to the
            // number rules below.
            if (end > start)
            {
                return end - start;
            }
        }

        // Numbers are read from the original text and zeros are dropped, so a mark of '0' alone
        // yields 0.
        var numbers = System.Text.RegularExpressions.Regex.Matches(timeMark!, @"\d+")
            .Select(match => int.TryParse(match.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0)
            .Where(value => value > 0)
            .ToList();
        if (numbers.Count == 0)
        {
            return 0;
        }

        // With a dash and at least two numbers, the first two form a span; if the difference is
        // not positive, the second number is returned, so '25-10' gives 10.
        if (numbers.Count >= 2 && normalized.Contains("-", StringComparison.Ordinal))
        {
            var durationMinutes = numbers[1] - numbers[0];
            return durationMinutes > 0 ? durationMinutes : numbers[1];
        }

        return numbers[0];
    }

    /// <summary>
    /// Maps the listed source kinds to readable labels; any other kind falls back to its enum name.
    /// </summary>
    private static string ResolveContextSourceLabel(ContextItem item)
    {
        return item.SourceKind switch
        {
            ContextSourceKind.ExternalDocument => "Processed teacher resource / file",
            ContextSourceKind.TeacherMaterial => "Teacher material",
            ContextSourceKind.Note => "Teacher note",
            ContextSourceKind.Worksheet => "Worksheet",
            ContextSourceKind.Lesson => "Lesson plan",
            _ => item.SourceKind.ToString(),
        };
    }

    /// <summary>
    /// Writes 'label: value' with the value trimmed, and nothing at all for null or whitespace, so
    /// optional fields never produce empty lines.
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (HasText(value))
        {
            builder.AppendLine($"{label}: {value!.Trim()}");
        }
    }

    /// <summary>
    /// Thin wrapper over Truncate that applies the 1800-character excerpt default.
    /// </summary>
    private static string Excerpt(string text, int maxCharacters = MaxExcerptCharacters)
    {
        return Truncate(text, maxCharacters);
    }

    /// <summary>
    /// Trims first, then cuts to maxCharacters and appends a newline and marker, so a cut result is
    /// longer than the limit by that marker. A 2000-character text with a limit of 1800 keeps 1800
    /// characters plus the marker; blank input yields an empty string.
    /// </summary>
    private static string Truncate(string? text, int maxCharacters)
    {
        if (!HasText(text))
        {
            return "";
        }

        var normalized = text!.Trim();
        return normalized.Length <= maxCharacters
            ? normalized
            : normalized[..maxCharacters] + Environment.NewLine + "[Truncated for compact eldeNor review.]";
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies. The argument order is the precedence used by every fallback in the builders.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (HasText(value))
            {
                return value!.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Whitespace-only strings count as empty throughout this class.
    /// </summary>
    private static bool HasText(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }
}

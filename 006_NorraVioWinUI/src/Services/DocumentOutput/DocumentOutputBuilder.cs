/*
 * Turns stored materials, worksheets, lesson plans and teacher-reviewed student feedback into
 * DocumentOutputPackage objects for one of three audiences: Student, Teacher or Documentation.
 * Each Build method fills the package header, then adds sections through AddSection,
 * AddMetadataSection or the kind-specific Add*Section helpers. All of these end in CreateSection,
 * which sets a section's student, teacher and documentation visibility flags and runs
 * DocumentStructuredRenderer detection and cleanup. Every Build path ends in FilterForAudience,
 * which returns a new package holding only the cloned sections visible to the normalized audience,
 * sorted by SortOrder and title, plus summary flags. Text fields pass through line-based cleaners
 * that drop lines matching technical, placeholder or teacher-only markers before they reach a
 * section.
 */
using System.Text;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Infrastructure;

namespace NorraVio.WinUI.Services.DocumentOutput;

/// <summary>
/// Holds no fields, and every helper is static, so one instance can serve any number of builds.
/// </summary>
public sealed class DocumentOutputBuilder
{
    /// <summary>
    /// Header values fall back through FirstNonEmpty, so a material with no title gets "Untitled
    /// material". Blank optional fields end up as null through EmptyToNull rather than as empty
    /// strings.
    /// </summary>
    public DocumentOutputPackage BuildMaterialPackage(Material material, IReadOnlyList<MaterialPart> parts, string audience)
    {
        var package = new DocumentOutputPackage
        {
            Kind = "Material",
            Audience = NormalizeAudience(audience),
            Title = FirstNonEmpty(material.Title, "Untitled material"),
            Subtitle = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material"),
            Subject = EmptyToNull(FirstNonEmpty(material.SubjectText, material.SubjectId)),
            GradeLevel = EmptyToNull(material.TargetGroup),
            SchoolYear = EmptyToNull(material.SchoolYear),
            LearningObjective = EmptyToNull(material.LearningObjective),
            CreatedAt = material.CreatedAt == default ? DateTime.UtcNow : material.CreatedAt
        };

        // Blank parts are dropped before sorting and never reach AddMaterialPartSection. The order
        // also matters for RawOutput parts: their visibility depends on which StudentContent
        // sections were already added by parts that sort earlier.
        var orderedParts = parts
            .Where(part => !string.IsNullOrWhiteSpace(part.Content))
            .OrderBy(part => part.SortOrder)
            .ThenBy(part => part.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no usable parts, one StudentContent section is built from ContentText or
        // SummaryText. If both are blank, FirstNonEmpty yields "" and AddSection adds nothing, so
        // the package has no sections.
        if (orderedParts.Count == 0)
        {
            AddSection(package, "StudentContent", "Material", FirstNonEmpty(material.ContentText, material.SummaryText), 0, material.Id, "Material");
        }
        else
        {
            foreach (var part in orderedParts)
            {
                AddMaterialPartSection(package, part);
            }
        }

        // The raw audience is passed on, and FilterForAudience normalizes it again itself.
        return FilterForAudience(package, audience);
    }

    /// <summary>
    /// Worksheet sections get SortOrder * 10, and the metadata block uses -10, so metadata sorts
    /// ahead of every section whose SortOrder is 0 or more.
    /// </summary>
    public DocumentOutputPackage BuildWorksheetPackage(TeachingWorksheet worksheet, IReadOnlyList<WorksheetSection> sections, string audience)
    {
        var package = new DocumentOutputPackage
        {
            Kind = "Worksheet",
            Audience = NormalizeAudience(audience),
            Title = FirstNonEmpty(worksheet.Title, "Untitled worksheet"),
            Subtitle = FirstNonEmpty(worksheet.WorksheetType, "Worksheet"),
            SchoolYear = EmptyToNull(worksheet.SchoolYear),
            LearningObjective = EmptyToNull(worksheet.LearningObjectives),
            CreatedAt = worksheet.CreatedAt == default ? DateTime.UtcNow : worksheet.CreatedAt
        };

        AddMetadataSection(package, "Worksheet metadata", BuildWorksheetMetadata(worksheet), -10, true);

        // The normalized value lets AddWorksheetSection strip teacher-only lines at build time
        // when the target is Student. Teacher and Documentation builds keep those lines.
        var normalizedAudience = NormalizeAudience(audience);

        // Sections must be added in this order because AddWorksheetSection numbers untitled tasks
        // by counting the worksheet sections already in the package.
        foreach (var section in sections.OrderBy(section => section.SortOrder).ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase))
        {
            AddWorksheetSection(package, section, normalizedAudience);
        }

        return FilterForAudience(package, audience);
    }

    /// <summary>
    /// Phases are numbered 1, 2, 3 in sorted row order, whatever the SortOrder values are.
    /// Attachments sort at 800 and teacher notes at 900, so both follow every phase whose SortOrder
    /// is below 80. For example, a row with SortOrder 5 sorts at 50.
    /// </summary>
    public DocumentOutputPackage BuildLessonPlanPackage(TeachingLesson lesson, IReadOnlyList<LessonPlanItem> rows, string audience)
    {
        var package = new DocumentOutputPackage
        {
            Kind = "LessonPlan",
            Audience = NormalizeAudience(audience),
            Title = FirstNonEmpty(lesson.Title, "Untitled lesson"),
            Subtitle = "Lesson Plan",
            LearningObjective = EmptyToNull(FirstNonEmpty(lesson.LearningObjectives, lesson.SuccessCriteria)),
            CreatedAt = lesson.CreatedAt == default ? DateTime.UtcNow : lesson.CreatedAt
        };

        AddMetadataSection(package, "Lesson metadata", BuildLessonMetadata(lesson), -10, true);

        // OrderBy is a stable sort, so rows with equal SortOrder keep their input order and phase
        // numbers follow that order.
        var orderedRows = rows.OrderBy(row => row.SortOrder).ToList();
        if (orderedRows.Count == 0)
        {
            // The placeholder text is not blank, so AddSection keeps it. It is hidden from
            // students like the phases it stands in for.
            AddSection(package, "LessonPhase", "Lesson phases", "No lesson phases available.", 0, lesson.Id, "TeachingLesson", studentVisible: false, teacherVisible: true, documentationVisible: true);
        }
        else
        {
            var phaseNumber = 1;
            foreach (var row in orderedRows)
            {
                AddLessonPlanSection(package, row, phaseNumber++);
            }
        }

        // Runs even when there are no rows. It adds nothing when no attachment produces a usable
        // line.
        AddLessonAttachmentsSection(package, orderedRows);

        if (!string.IsNullOrWhiteSpace(lesson.Notes))
        {
            // If CleanTeacherSafeText removes every line, the empty result makes AddSection skip
            // the section.
            AddSection(package, "TeacherNotes", "Teacher notes", CleanTeacherSafeText(lesson.Notes), 900, lesson.Id, "TeachingLesson", studentVisible: false, teacherVisible: true, documentationVisible: true);
        }

        return FilterForAudience(package, audience);
    }

    /// <summary>
    /// Copies the evaluation's feedback fields into a StudentWorkItem, falling back to "Student
    /// feedback" as display name when no alias is set. It then uses the overload below, so both
    /// paths build identical sections.
    /// </summary>
    public DocumentOutputPackage BuildStudentFeedbackPackage(TeachingEvaluation evaluation, string audience, bool privacyAuthorizationVerified = false)
    {
        var item = new StudentWorkItem
        {
            EvaluationId = evaluation.Id,
            StudentProfileId = evaluation.StudentProfileId,
            StudentAlias = evaluation.StudentAlias,
            DisplayName = string.IsNullOrWhiteSpace(evaluation.StudentAlias) ? "Student feedback" : evaluation.StudentAlias!,
            ReviewedFeedbackText = evaluation.StudentFeedbackReviewedText,
            ReviewerNote = evaluation.StudentFeedbackReviewerNote,
            ReviewStatus = evaluation.StudentFeedbackReviewStatus,
            ReviewedAt = evaluation.StudentFeedbackReviewedAt,
            FeedbackCreatedAt = evaluation.StudentFeedbackCreatedAt,
            UpdatedAt = evaluation.UpdatedAt
        };

        return BuildStudentFeedbackPackage(evaluation, item, audience, privacyAuthorizationVerified);
    }

    /// <summary>
    /// The header date prefers the review time, then the feedback creation time, then the
    /// evaluation's UpdatedAt. The notice (-20) and the feedback text (0) are visible to students.
    /// Metadata (-10) and the reviewer note (10) are not. Sections carry no source id.
    /// </summary>
    public DocumentOutputPackage BuildStudentFeedbackPackage(
        TeachingEvaluation evaluation,
        StudentWorkItem item,
        string audience,
        bool privacyAuthorizationVerified = false)
    {
        var package = new DocumentOutputPackage
        {
            Kind = "StudentFeedback",
            Audience = NormalizeAudience(audience),
            Title = string.IsNullOrWhiteSpace(evaluation.Title) ? "Student Feedback" : evaluation.Title.Trim() + " - Feedback",
            Subtitle = "Teacher-reviewed feedback",
            StudentPrivacyAuthorizationVerified = privacyAuthorizationVerified,
            SchoolYear = EmptyToNull(evaluation.SchoolYear),
            LearningObjective = EmptyToNull(evaluation.EvaluationObjectives),
            CreatedAt = item.ReviewedAt ?? item.FeedbackCreatedAt ?? evaluation.UpdatedAt
        };

        // studentVisible is left at its default of true, so students see this notice together with
        // the feedback.
        AddSection(package, "TeacherReviewedNotice", "Teacher-reviewed feedback", "This feedback was reviewed by the teacher. No grade or score is included.", -20, null, null, teacherVisible: true, documentationVisible: true);
        AddSection(package, "FeedbackMetadata", "Feedback metadata", BuildStudentFeedbackMetadata(evaluation, item), -10, null, null, studentVisible: false, teacherVisible: true, documentationVisible: true);
        // A null or blank feedback text becomes "", and AddSection then skips the section. The
        // same applies to the reviewer note below.
        AddSection(package, "Feedback", "Feedback", item.ReviewedFeedbackText ?? "", 0, null, null, teacherVisible: true, documentationVisible: true);
        AddSection(package, "TeacherNotes", "Teacher reviewer note", item.ReviewerNote ?? "", 10, null, null, studentVisible: false, teacherVisible: true, documentationVisible: true);

        return FilterForAudience(package, audience);
    }

    /// <summary>
    /// Builds a new package rather than changing the input. A section survives only if it is
    /// visible to the audience and has content or an OriginalAssetPath, or is a Source section.
    /// Survivors are cloned and sorted by SortOrder, then by title case-insensitively. Sections
    /// dropped here cannot come back: re-filtering a Student package for Teacher will not restore
    /// its solutions.
    /// </summary>
    public DocumentOutputPackage FilterForAudience(DocumentOutputPackage package, string audience)
    {
        var normalizedAudience = NormalizeAudience(audience);
        return new DocumentOutputPackage
        {
            Provenance = package.Provenance,
            Id = package.Id,
            Kind = package.Kind,
            Audience = normalizedAudience,
            Title = package.Title,
            Subtitle = package.Subtitle,
            Subject = package.Subject,
            GradeLevel = package.GradeLevel,
            SchoolYear = package.SchoolYear,
            ClassroomName = package.ClassroomName,
            SequenceName = package.SequenceName,
            LessonName = package.LessonName,
            LearningObjective = package.LearningObjective,
            CreatedAt = package.CreatedAt,
            DocumentAudienceDebug = normalizedAudience,
            TeacherOnlySectionsFiltered = package.Sections.Count(section => !IsVisibleForAudience(section, normalizedAudience)),
            SolutionsIncluded = package.Sections.Any(section =>
                string.Equals(section.Kind, "Solution", StringComparison.OrdinalIgnoreCase) &&
                IsVisibleForAudience(section, normalizedAudience)),
            DidacticRemarksIncluded = package.Sections.Any(section =>
                string.Equals(section.Kind, "DidacticRemarks", StringComparison.OrdinalIgnoreCase) &&
                IsVisibleForAudience(section, normalizedAudience)),
            FocusIncluded = package.Sections.Any(section =>
                string.Equals(section.Kind, "Vocabulary", StringComparison.OrdinalIgnoreCase) &&
                IsVisibleForAudience(section, normalizedAudience)),
            StudentPrivacyAuthorizationVerified = package.StudentPrivacyAuthorizationVerified,
            Sections = package.Sections
                .Where(section => IsVisibleForAudience(section, normalizedAudience))
                .Where(section => !string.IsNullOrWhiteSpace(section.Content) ||
                    !string.IsNullOrWhiteSpace(section.OriginalAssetPath) ||
                    string.Equals(section.Kind, "Source", StringComparison.OrdinalIgnoreCase))
                .OrderBy(section => section.SortOrder)
                .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase)
                .Select(CloneSection)
                .ToList()
        };
    }

    /// <summary>
    /// Any audience other than Student or Documentation is checked against TeacherVisible,
    /// including null or unknown values.
    /// </summary>
    internal static bool IsVisibleForAudience(DocumentOutputSection section, string audience)
    {
        return NormalizeAudience(audience) switch
        {
            "Student" => section.StudentVisible,
            "Documentation" => section.DocumentationVisible,
            _ => section.TeacherVisible
        };
    }

    /// <summary>
    /// Matching is case-insensitive, and the result is always one of three canonical strings. For
    /// example, "student" gives "Student", while "Parent", "" and null all give "Teacher".
    /// </summary>
    internal static string NormalizeAudience(string? audience)
    {
        if (string.Equals(audience, "Student", StringComparison.OrdinalIgnoreCase))
        {
            return "Student";
        }

        return string.Equals(audience, "Documentation", StringComparison.OrdinalIgnoreCase)
            ? "Documentation"
            : "Teacher";
    }

    /// <summary>
    /// A string switch matches PartKind exactly and is case-sensitive, so "solution" falls to the
    /// default arm as student content. Solutions are hidden from documentation. A Vocabulary part
    /// reaches students only if its title carries a student-visible marker. A RawOutput part is
    /// shown to students and teachers only while no non-empty StudentContent section has been
    /// added, and never to documentation.
    /// </summary>
    private static void AddMaterialPartSection(DocumentOutputPackage package, MaterialPart part)
    {
        DocumentOutputSection? section = part.PartKind switch
        {
            "StudentPage" => CreateSection("StudentContent", ResolveMaterialStudentTitle(part), part.Content, part.SortOrder, part.Id, "MaterialPart"),
            "Solution" => CreateSection("Solution", "Lösung", BuildSolutionContent(part.Content), part.SortOrder, part.Id, "MaterialPart", studentVisible: false, teacherVisible: true, documentationVisible: false),
            "TeacherNotes" => CreateSection("TeacherNotes", "Hinweise für Lehrkräfte", part.Content, part.SortOrder, part.Id, "MaterialPart", studentVisible: false, teacherVisible: true, documentationVisible: true),
            "DidacticRemarks" => CreateSection("DidacticRemarks", "Didaktische Hinweise", part.Content, part.SortOrder, part.Id, "MaterialPart", studentVisible: false, teacherVisible: true, documentationVisible: true),
            "Vocabulary" => CreateSection("Vocabulary", "Fokus", part.Content, part.SortOrder, part.Id, "MaterialPart", studentVisible: IsFocusStudentVisible(part), teacherVisible: true, documentationVisible: true),
            "Warnings" => CreateSection("Warnings", "Hinweise", CleanMaterialWarningContent(part.Content), part.SortOrder, part.Id, "MaterialPart", studentVisible: false, teacherVisible: true, documentationVisible: true),
            "RawOutput" => CreateSection("StudentContent", "Material", part.Content, part.SortOrder, part.Id, "MaterialPart", studentVisible: !HasStudentFacingMaterialSection(package), teacherVisible: !HasStudentFacingMaterialSection(package), documentationVisible: false),
            _ => CreateSection("StudentContent", ResolveMaterialFallbackTitle(part), part.Content, part.SortOrder, part.Id, "MaterialPart")
        };

        // The check runs after CreateSection's cleanup. A Warnings part whose lines are all
        // technical, or a Solution part with blank text, is therefore dropped.
        if (!string.IsNullOrWhiteSpace(section.Content))
        {
            package.Sections.Add(section);
        }
    }

    /// <summary>
    /// Looks at kind and content only, not visibility. With two RawOutput parts, the first is added
    /// visible as StudentContent, so the second finds it and is hidden from both students and
    /// teachers.
    /// </summary>
    private static bool HasStudentFacingMaterialSection(DocumentOutputPackage package)
    {
        return package.Sections.Any(section =>
            string.Equals(section.Kind, "StudentContent", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(section.Content));
    }

    /// <summary>
    /// Student pages with a placeholder or technical title fall back to "Aufgabe". Other kinds use
    /// "Material", as in ResolveMaterialFallbackTitle below.
    /// </summary>
    private static string ResolveMaterialStudentTitle(MaterialPart part)
    {
        var title = FirstNonEmpty(part.Title);
        return IsUsableMaterialTitle(title, part.PartKind) ? title : "Aufgabe";
    }

    private static string ResolveMaterialFallbackTitle(MaterialPart part)
    {
        var title = FirstNonEmpty(part.Title);
        return IsUsableMaterialTitle(title, part.PartKind) ? title : "Material";
    }

    /// <summary>
    /// Rejects blank titles, a title equal to the part's own kind, fixed generator labels, and
    /// titles containing technical words. For example, "StudentPage" is rejected, and so is "Prompt
    /// ideas" because it contains "Prompt".
    /// </summary>
    private static bool IsUsableMaterialTitle(string title, string partKind)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var normalized = title.Trim();
        if (normalized.Equals(partKind?.Trim() ?? "", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("StudentPage", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("RawOutput", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Generated Output", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Activity / Student Page", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !LooksLikeTechnicalMaterialLabel(normalized);
    }

    /// <summary>
    /// Normalizes CRLF and CR to LF, trims each line, and drops empty lines and any line with a
    /// technical marker. The rest is joined with Environment.NewLine, giving "" when nothing is
    /// left.
    /// </summary>
    private static string CleanMaterialWarningContent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !LooksLikeTechnicalMaterialWarning(line))
            .ToList();

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Matches are case-insensitive substrings, so ordinary words qualify as well. "Check the
    /// prompting steps" is dropped because it contains "prompt".
    /// </summary>
    private static bool LooksLikeTechnicalMaterialWarning(string line)
    {
        return line.Contains("parser", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("prompt", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("debug", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("metadata_json", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("sourceMaterialId", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("MaterialId", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("RawOutput", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Validation", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Guardrail", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeTechnicalMaterialLabel(string value)
    {
        return value.Contains("MaterialId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("SourceMaterialId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("metadata_json", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Prompt", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Debug", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The marker is looked for only in the part title, with a hyphen or a space. Without it, a
    /// focus section stays hidden from students.
    /// </summary>
    private static bool IsFocusStudentVisible(MaterialPart part)
    {
        var title = part.Title ?? string.Empty;
        return title.Contains("student-visible", StringComparison.OrdinalIgnoreCase) ||
               title.Contains("student visible", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// taskNumber is 1 plus the number of content sections already added from earlier worksheet
    /// sections. Solution and teacher-notes sections do not count, and neither does the metadata
    /// section, whose SourceKind is "Worksheet". For example: an exercise with a solution
    /// reference, then a Solution section, then an untitled task. The third gets "Aufgabe 2".
    /// </summary>
    private static void AddWorksheetSection(DocumentOutputPackage package, WorksheetSection section, string audience)
    {
        var isSolution = string.Equals(section.SectionType, "Solution", StringComparison.OrdinalIgnoreCase);
        var isTeacherNotes = string.Equals(section.SectionType, "Teacher Notes", StringComparison.OrdinalIgnoreCase);
        var taskNumber = package.Sections.Count(existing =>
            string.Equals(existing.SourceKind, "WorksheetSection", StringComparison.Ordinal) &&
            !string.Equals(existing.Kind, "Solution", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(existing.Kind, "TeacherNotes", StringComparison.OrdinalIgnoreCase)) + 1;
        var contentKind = isSolution ? "Solution" : isTeacherNotes ? "TeacherNotes" : ResolveWorksheetContentKind(section.SectionType);
        // Multiplying by 10 leaves room for the section's solution at sortOrder + 1. SortOrder 3
        // puts the task at 30 and its solution at 31.
        var sortOrder = section.SortOrder * 10;
        var studentAudience = string.Equals(audience, "Student", StringComparison.OrdinalIgnoreCase);
        // Solution references are not folded into the content here. They become a separate
        // Solution section below so that visibility can differ.
        var content = BuildWorksheetSectionContent(section, includeSolutionReference: false, studentAudience);
        var title = ResolveWorksheetSectionTitle(section, taskNumber, isSolution, isTeacherNotes);
        var contentSection = CreateSection(
            contentKind,
            title,
            content,
            sortOrder,
            section.Id,
            "WorksheetSection",
            points: section.Points is > 0 ? section.Points : null,
            studentVisible: !isSolution && !isTeacherNotes,
            teacherVisible: true,
            documentationVisible: !isSolution || isTeacherNotes);

        if (!string.IsNullOrWhiteSpace(contentSection.Content))
        {
            // Only student-facing kinds go through WorksheetResponseSpace, and only when cleanup
            // left some content.
            if (!isSolution && !isTeacherNotes)
            {
                contentSection.Content = WorksheetResponseSpace.AddIfNeeded(WorksheetResponseSpace.Clean(contentSection.Content));
            }

            package.Sections.Add(contentSection);
        }

        // A solution reference is added even when the content section above was dropped as empty.
        // A Solution-type section's own SolutionReference is ignored.
        if (!isSolution && !string.IsNullOrWhiteSpace(section.SolutionReference))
        {
            package.Sections.Add(CreateSection(
                "Solution",
                "Lösung",
                BuildSolutionContent(section.SolutionReference),
                sortOrder + 1,
                section.Id,
                "WorksheetSection",
                studentVisible: false,
                teacherVisible: true,
                documentationVisible: false));
        }
    }

    /// <summary>
    /// The homework check uses the raw Stage and Activity text before cleaning, with
    /// case-insensitive English or German keywords. No blank check is made because the content
    /// builder substitutes a placeholder.
    /// </summary>
    private static void AddLessonPlanSection(DocumentOutputPackage package, LessonPlanItem row, int phaseNumber)
    {
        var contentKind = ContainsHomework(row.Stage) || ContainsHomework(row.Activity)
            ? "Homework"
            : "LessonPhase";

        package.Sections.Add(CreateSection(
            contentKind,
            BuildLessonPhaseTitle(row, phaseNumber),
            BuildLessonPlanItemContent(row),
            row.SortOrder * 10,
            row.Id,
            "LessonPlanItem",
            studentVisible: false,
            teacherVisible: true,
            documentationVisible: true));
    }

    /// <summary>
    /// Flattens attachments across rows, keeping row order and then each attachment's SortOrder. It
    /// formats them, drops lines without a usable title, and removes case-insensitive duplicates
    /// while keeping the first. Each surviving line is prefixed with "- ".
    /// </summary>
    private static void AddLessonAttachmentsSection(DocumentOutputPackage package, IReadOnlyList<LessonPlanItem> rows)
    {
        var resources = rows
            .SelectMany((row, rowIndex) => row.AttachedMaterials.Select(attachment => new { RowIndex = rowIndex, Attachment = attachment }))
            .OrderBy(item => item.RowIndex)
            .ThenBy(item => item.Attachment.SortOrder)
            .Select(item => FormatLessonAttachment(item.Attachment))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (resources.Count == 0)
        {
            return;
        }

        AddSection(
            package,
            "Resources",
            "Materials and attachments",
            string.Join(Environment.NewLine, resources.Select(resource => "- " + resource)),
            800,
            package.Id,
            package.Kind,
            studentVisible: false,
            teacherVisible: true,
            documentationVisible: true);
    }

    /// <summary>
    /// Skips null or whitespace content before any section is created. CreateSection itself adds
    /// nothing to the package and performs no such check.
    /// </summary>
    private static void AddSection(
        DocumentOutputPackage package,
        string kind,
        string title,
        string? content,
        int sortOrder,
        string? sourceId,
        string? sourceKind,
        bool studentVisible = true,
        bool teacherVisible = true,
        bool documentationVisible = true)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        package.Sections.Add(CreateSection(
            kind,
            title,
            content,
            sortOrder,
            sourceId,
            sourceKind,
            studentVisible: studentVisible,
            teacherVisible: teacherVisible,
            documentationVisible: documentationVisible));
    }

    /// <summary>
    /// Metadata is never visible to students. The section takes the package's own Id and Kind as
    /// its source.
    /// </summary>
    private static void AddMetadataSection(
        DocumentOutputPackage package,
        string title,
        string? content,
        int sortOrder,
        bool documentationVisible)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        package.Sections.Add(CreateSection(
            "Metadata",
            title,
            content,
            sortOrder,
            package.Id,
            package.Kind,
            studentVisible: false,
            teacherVisible: true,
            documentationVisible: documentationVisible));
    }

    /// <summary>
    /// Each call generates a fresh 32-hex-character Id, so ids differ between builds of the same
    /// data. Only student-visible content goes through WorksheetResponseSpace.Clean, and
    /// teacher-only text is kept as given. DetectProfile runs before FormatTitle and
    /// CleanForDisplay, so it sees the title and content as set in the initializer.
    /// </summary>
    private static DocumentOutputSection CreateSection(
        string kind,
        string title,
        string? content,
        int sortOrder,
        string? sourceId,
        string? sourceKind,
        int? points = null,
        bool studentVisible = true,
        bool teacherVisible = true,
        bool documentationVisible = true)
    {
        var section = new DocumentOutputSection
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            Title = FirstNonEmpty(title, kind),
            Content = studentVisible ? WorksheetResponseSpace.Clean(content) : content,
            SortOrder = sortOrder,
            Points = points,
            SourceId = sourceId,
            SourceKind = sourceKind,
            StudentVisible = studentVisible,
            TeacherVisible = teacherVisible,
            DocumentationVisible = documentationVisible
        };
        var profileResult = DocumentStructuredRenderer.DetectProfile(section, null);
        section.Title = DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind);
        section.Content = DocumentStructuredRenderer.CleanForDisplay(section.Content, profileResult.Profile, preserveMarkdown: true);
        section.DocumentRenderProfile = profileResult.Profile;
        section.DocumentRenderProfileSource = profileResult.Source;
        section.DocumentStructuredRendererUsed = profileResult.StructuredRendererUsed;
        return section;
    }

    /// <summary>
    /// Copies every listed property into a new section, keeping the same Id. Points of zero or less
    /// become null, so a clone never reports a non-positive score.
    /// </summary>
    private static DocumentOutputSection CloneSection(DocumentOutputSection section)
    {
        return new DocumentOutputSection
        {
            Id = section.Id,
            Kind = section.Kind,
            Title = section.Title,
            Content = section.Content,
            SortOrder = section.SortOrder,
            Points = section.Points is > 0 ? section.Points : null,
            SourceId = section.SourceId,
            SourceKind = section.SourceKind,
            StudentVisible = section.StudentVisible,
            TeacherVisible = section.TeacherVisible,
            DocumentationVisible = section.DocumentationVisible,
            PageBreakBefore = section.PageBreakBefore,
            DocumentRenderProfile = section.DocumentRenderProfile,
            DocumentRenderProfileSource = section.DocumentRenderProfileSource,
            DocumentStructuredRendererUsed = section.DocumentStructuredRendererUsed,
            OriginalAssetPath = section.OriginalAssetPath,
            SourceAttribution = section.SourceAttribution,
            SourceRepresentation = section.SourceRepresentation
        };
    }

    /// <summary>
    /// Uses case-insensitive substring checks. "Fill in the blanks" and "Tasks" become Exercise,
    /// while "Reading text" stays StudentContent.
    /// </summary>
    private static string ResolveWorksheetContentKind(string sectionType)
    {
        return sectionType.Contains("Exercise", StringComparison.OrdinalIgnoreCase)
            || sectionType.Contains("Task", StringComparison.OrdinalIgnoreCase)
            || sectionType.Contains("Multiple Choice", StringComparison.OrdinalIgnoreCase)
            || sectionType.Contains("Fill", StringComparison.OrdinalIgnoreCase)
            || sectionType.Contains("Matching", StringComparison.OrdinalIgnoreCase)
            ? "Exercise"
            : "StudentContent";
    }

    /// <summary>
    /// Joins instructions, content, material display and an optional solution as blocks separated
    /// by blank lines. For students, instructions and content lose teacher-only lines. The material
    /// display is appended unless its text overlaps the raw section content or is a technical
    /// fallback. The missing-material note appears only in non-student builds with a MaterialId and
    /// both display fields blank. A display that is redundant or technical adds nothing at all.
    /// </summary>
    private static string BuildWorksheetSectionContent(WorksheetSection section, bool includeSolutionReference, bool studentAudience = false)
    {
        var builder = new StringBuilder();
        AppendBlockIfPresent(builder, studentAudience ? StripTeacherOnlyWorksheetText(section.Instructions) : section.Instructions);
        AppendBlockIfPresent(builder, studentAudience ? StripTeacherOnlyWorksheetText(section.Content) : section.Content);
        var materialDisplay = CleanWorksheetMaterialDisplayForDocument(FirstNonEmpty(
            section.MaterialContentDisplay,
            section.MaterialDisplayTitle));
        if (!string.IsNullOrWhiteSpace(materialDisplay) &&
            !IsRedundantMaterialDisplay(materialDisplay, section.Content) &&
            !LooksLikeTechnicalMaterialFallback(materialDisplay))
        {
            AppendBlockIfPresent(builder, materialDisplay);
        }
        else if (
            !studentAudience &&
            !string.IsNullOrWhiteSpace(section.MaterialId) &&
            string.IsNullOrWhiteSpace(section.MaterialDisplayTitle) &&
            string.IsNullOrWhiteSpace(section.MaterialContentDisplay))
        {
            AppendBlockIfPresent(builder, "Note: A referenced material could not be resolved. Check the worksheet material link before printing.");
        }

        if (includeSolutionReference)
        {
            AppendBlockIfPresent(builder, BuildSolutionContent(section.SolutionReference));
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Solutions are always titled "Lösung", whatever their stored title. Teacher notes keep their
    /// title or default to "Teacher notes". Other sections keep a usable title, otherwise "Aufgabe
    /// n" with n clamped to at least 1.
    /// </summary>
    private static string ResolveWorksheetSectionTitle(
        WorksheetSection section,
        int taskNumber,
        bool isSolution,
        bool isTeacherNotes)
    {
        if (isSolution)
        {
            return "Lösung";
        }

        if (isTeacherNotes)
        {
            return FirstNonEmpty(section.Title, "Teacher notes");
        }

        var title = FirstNonEmpty(section.Title);
        return IsUsableWorksheetTitle(title, section.SectionType)
            ? title
            : $"Aufgabe {Math.Max(1, taskNumber)}";
    }

    /// <summary>
    /// A title equal to its section type counts as a placeholder. A section titled "Exercise" with
    /// SectionType "Exercise" is therefore renamed "Aufgabe n".
    /// </summary>
    private static bool IsUsableWorksheetTitle(string title, string sectionType)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var normalized = title.Trim();
        if (normalized.Equals("Untitled section", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("RawOutput", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Generated Output", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Section", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !normalized.Equals(sectionType?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a "Lösung:" heading unless the text already starts with "Lösung:" or "Solution:",
    /// case-insensitively. "42" becomes "Lösung:" followed by a newline and "42". Blank input
    /// returns "".
    /// </summary>
    private static string BuildSolutionContent(string? solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return string.Empty;
        }

        var trimmed = solution.Trim();
        return trimmed.StartsWith("Lösung:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Solution:", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"Lösung:{Environment.NewLine}{trimmed}";
    }

    /// <summary>
    /// Both texts are compared after line trimming and blank-line removal, and they count as
    /// redundant if either contains the other. Material "Text A" against content "Intro\nText
    /// A\nQuestions" is redundant. The comparison is ordinal, so letter case matters.
    /// </summary>
    private static bool IsRedundantMaterialDisplay(string materialContent, string? sectionContent)
    {
        if (string.IsNullOrWhiteSpace(sectionContent))
        {
            return false;
        }

        var materialNormalized = NormalizeForComparison(materialContent);
        var sectionNormalized = NormalizeForComparison(sectionContent);
        return materialNormalized.Length > 0 &&
               sectionNormalized.Length > 0 &&
               (sectionNormalized.Contains(materialNormalized, StringComparison.Ordinal) ||
                materialNormalized.Contains(sectionNormalized, StringComparison.Ordinal));
    }

    /// <summary>
    /// Catches display values that are only an id line or a generic label, so they are never
    /// printed as material.
    /// </summary>
    private static bool LooksLikeTechnicalMaterialFallback(string value)
    {
        var normalized = value.Trim();
        return normalized.StartsWith("MaterialId:", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("SolutionReferenceId:", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("SectionType:", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Local content", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Referenced material", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only labels at the very top are removed, one after another. A blank first line stops the
    /// loop because it is not a label. For example, "\nStudentPage\nText" keeps "StudentPage", and
    /// the final Trim then leaves "StudentPage\nText".
    /// </summary>
    private static string CleanWorksheetMaterialDisplayForDocument(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.TrimEnd())
            .ToList();

        while (lines.Count > 0 && IsRawWorksheetMaterialDisplayLabel(lines[0]))
        {
            lines.RemoveAt(0);
        }

        return string.Join(Environment.NewLine, lines).Trim();
    }

    private static bool IsRawWorksheetMaterialDisplayLabel(string line)
    {
        var normalized = line.Trim();
        return normalized.StartsWith("Activity / Student Page:", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Activity / Student Page", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("StudentPage", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Comparison table", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Comparison Table", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Note-taking table", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Note-taking Table", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims each line, drops blank ones and joins with "\n". The result does not depend on
    /// line-ending style or indentation.
    /// </summary>
    private static string NormalizeForComparison(string value)
    {
        return string.Join("\n",
            value.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0));
    }

    /// <summary>
    /// Public entry that applies the same teacher-only stripping used for Student worksheet builds,
    /// followed by WorksheetResponseSpace.Clean.
    /// </summary>
    public static string CleanWorksheetStudentText(string? value)
    {
        return WorksheetResponseSpace.Clean(StripTeacherOnlyWorksheetText(value));
    }

    /// <summary>
    /// Blank lines survive because IsTeacherOnlyWorksheetLine returns false for them, which keeps
    /// paragraph breaks. Only the joined result is trimmed.
    /// </summary>
    private static string StripTeacherOnlyWorksheetText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.TrimEnd())
            .Where(line => !IsTeacherOnlyWorksheetLine(line))
            .ToList();

        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// A line is dropped if it starts with one of the listed labels or contains one of the listed
    /// phrases, case-insensitively. "Group work: pairs" is dropped, while "Work in pairs" is kept.
    /// "Students:" lines count as teacher-only too.
    /// </summary>
    private static bool IsTeacherOnlyWorksheetLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var normalized = line.Trim();
        if (normalized.StartsWith("Teacher:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Students:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Notes:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Teacher notes:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Didactic remarks:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Teacher aids:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Social form:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Group Work:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Group work:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return normalized.Contains("circulate to help", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("teacher-only", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("teacher action", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("teacher instruction", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("classroom management", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes one "Label: value" line per present field, with dates as yyyy-MM-dd and length only
    /// when positive. When every field is empty the result is "", and AddMetadataSection then skips
    /// the block.
    /// </summary>
    private static string BuildWorksheetMetadata(TeachingWorksheet worksheet)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Type", worksheet.WorksheetType);
        AppendLineIfPresent(builder, "Date", worksheet.WorksheetDate?.ToString("yyyy-MM-dd"));
        AppendLineIfPresent(builder, "School year", worksheet.SchoolYear);
        AppendLineIfPresent(builder, "Term", worksheet.Term);
        AppendLineIfPresent(builder, "Length", worksheet.LengthMinutes > 0 ? $"{worksheet.LengthMinutes} minutes" : null);
        AppendLineIfPresent(builder, "Learning objectives", worksheet.LearningObjectives);
        AppendLineIfPresent(builder, "Evaluation objectives", worksheet.EvaluationObjectives);
        AppendLineIfPresent(builder, "Notes", worksheet.Notes);
        return builder.ToString().Trim();
    }

    private static string BuildLessonMetadata(TeachingLesson lesson)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Lesson date", lesson.LessonDate?.ToString("yyyy-MM-dd"));
        AppendLineIfPresent(builder, "Duration", lesson.LengthMinutes > 0 ? $"{lesson.LengthMinutes} min" : null);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// The review date is converted to local time before formatting, so a review near midnight UTC
    /// can show a different calendar day.
    /// </summary>
    private static string BuildStudentFeedbackMetadata(TeachingEvaluation evaluation, StudentWorkItem item)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Evaluation", evaluation.Title);
        AppendLineIfPresent(builder, "Assignment", evaluation.AssignmentTitle);
        AppendLineIfPresent(builder, "Student alias", item.StudentAlias);
        AppendLineIfPresent(builder, "School year", evaluation.SchoolYear);
        AppendLineIfPresent(builder, "Term", evaluation.Term);
        AppendLineIfPresent(builder, "Review date", item.ReviewedAt?.ToLocalTime().ToString("yyyy-MM-dd"));
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Every value is cleaned with CleanTeacherSafeText first. If nothing survives, the placeholder
    /// keeps the phase section from being empty.
    /// </summary>
    private static string BuildLessonPlanItemContent(LessonPlanItem row)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Time", CleanTeacherSafeText(row.TimeMark));
        AppendBlockWithLabelIfPresent(builder, BuildActivityLabel(row), CleanTeacherSafeText(row.Activity));
        AppendBlockWithLabelIfPresent(builder, "Social form", CleanTeacherSafeText(row.SocialForm));
        AppendBlockWithLabelIfPresent(builder, "Materials / Aids", BuildPhaseMaterialsAndAids(row));
        return FirstNonEmpty(builder.ToString().Trim(), "No phase details available.");
    }

    /// <summary>
    /// For example, phase 2 with stage "Warm-up" and time "10 min" gives "Phase 2 - Warm-up (10
    /// min)". Without a stage it gives "Phase 2 (10 min)".
    /// </summary>
    private static string BuildLessonPhaseTitle(LessonPlanItem row, int phaseNumber)
    {
        var stage = CleanTeacherSafeText(row.Stage);
        var timeMark = CleanTeacherSafeText(row.TimeMark);
        var title = string.IsNullOrWhiteSpace(stage) ? $"Phase {Math.Max(1, phaseNumber)}" : $"Phase {Math.Max(1, phaseNumber)} - {stage}";
        return string.IsNullOrWhiteSpace(timeMark) ? title : $"{title} ({timeMark})";
    }

    /// <summary>
    /// Order is Material, then SoldeRends, then attachments by SortOrder. Formatted attachment
    /// lines are cleaned again, so a line containing a filtered word such as "Provider" disappears.
    /// Case-insensitive duplicates keep their first occurrence.
    /// </summary>
    private static string BuildPhaseMaterialsAndAids(LessonPlanItem row)
    {
        var lines = new List<string>();
        AddCleanListValue(lines, row.Material);
        AddCleanListValue(lines, row.SoldeRends);
        foreach (var attachment in row.AttachedMaterials.OrderBy(attachment => attachment.SortOrder))
        {
            AddCleanListValue(lines, FormatLessonAttachment(attachment));
        }

        return string.Join(Environment.NewLine, lines.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Labels are ordered, cleaned, filtered and de-duplicated, then joined. References "Worksheet
    /// 1" and "Video" give "Activity - Worksheet 1 / Video". With none left the label is plain
    /// "Activity".
    /// </summary>
    private static string BuildActivityLabel(LessonPlanItem row)
    {
        var labels = row.ActivityReferences
            .OrderBy(reference => reference.SortOrder)
            .Select(reference => CleanTeacherSafeText(reference.DisplayLabel))
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Where(label => !LooksLikeUnsafeDocumentLine(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return labels.Count == 0 ? "Activity" : "Activity - " + string.Join(" / ", labels);
    }

    /// <summary>
    /// Produces "Kind: Title (role; note) [missing]", leaving out each empty part. Kind defaults to
    /// "Material", so role "Handout" gives "Material: Fractions (Handout)". Blank or id-like titles
    /// return "", which the callers drop.
    /// </summary>
    private static string FormatLessonAttachment(LessonPlanItemMaterialAttachment attachment)
    {
        var title = FirstNonEmpty(attachment.MaterialTitle);
        if (string.IsNullOrWhiteSpace(title) || LooksLikeInternalIdentifier(title))
        {
            return string.Empty;
        }

        var kind = CleanTeacherSafeText(attachment.MaterialKind);
        var role = CleanTeacherSafeText(attachment.Role);
        var note = CleanTeacherSafeText(attachment.Note);
        var prefix = string.IsNullOrWhiteSpace(kind) ? "Material" : kind;
        var suffixParts = new[] { role, note }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        var suffix = suffixParts.Count == 0 ? "" : " (" + string.Join("; ", suffixParts) + ")";
        var missing = attachment.IsMissing ? " [missing]" : "";
        return $"{prefix}: {title.Trim()}{suffix}{missing}";
    }

    private static void AddCleanListValue(List<string> lines, string? value)
    {
        var cleaned = CleanTeacherSafeText(value);
        if (!string.IsNullOrWhiteSpace(cleaned))
        {
            lines.Add(cleaned);
        }
    }

    /// <summary>
    /// Adds a blank line before every block except the first, then writes the label line and the
    /// trimmed value.
    /// </summary>
    private static void AppendBlockWithLabelIfPresent(StringBuilder builder, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.AppendLine($"{label}:");
        builder.AppendLine(value.Trim());
    }

    /// <summary>
    /// Unlike StripTeacherOnlyWorksheetText, blank lines are removed here as well. A value made
    /// only of placeholders or technical lines returns "".
    /// </summary>
    private static string CleanTeacherSafeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.TrimEnd())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Where(line => !LooksLikeUnsafeDocumentLine(line))
            .ToList();

        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// Drops exact placeholders such as "null" or "N/A", and any line containing a technical word
    /// as a case-insensitive substring. The whole line goes, so "Discuss the internet provider" is
    /// removed because of "Provider".
    /// </summary>
    private static bool LooksLikeUnsafeDocumentLine(string line)
    {
        var value = line.Trim();
        if (value.Equals("null", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("No notes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return value.Contains("Prompt", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Debug", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("metadata_json", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("RawOutput", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("diagnostic", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Privacy Pass", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("StudentWork", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Provider", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ModelName", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("SourceWorksheetId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("WorksheetId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("WorksheetSectionId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("LessonId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("SequenceId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ClassroomId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("MaterialId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("SourceMaterialId", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("SolutionReferenceId", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Anything of 16 or more characters made only of letters, digits, hyphens or underscores
    /// counts as an id. A 32-character hex GUID matches, and so does "Photosynthesis_Lab".
    /// "Fractions worksheet" does not, because of its space.
    /// </summary>
    private static bool LooksLikeInternalIdentifier(string value)
    {
        var normalized = value.Trim();
        return normalized.Length >= 16 &&
               normalized.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_');
    }

    /// <summary>
    /// Null-safe: a null stage or activity compares as false, never as a match.
    /// </summary>
    private static bool ContainsHomework(string? value)
    {
        return value?.Contains("homework", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Contains("hausaufgabe", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Separates blocks with one blank line and trims each value. Blank values leave the builder
    /// untouched.
    /// </summary>
    private static void AppendBlockIfPresent(StringBuilder builder, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.AppendLine(value.Trim());
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, and otherwise "", never null. Callers rely on
    /// this when they pass the result to string checks.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps blank input to null and trims the rest, so optional header fields are either null or
    /// hold real text.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

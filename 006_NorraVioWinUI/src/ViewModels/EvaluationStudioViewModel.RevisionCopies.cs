/*
 * Turns a teaching-material review held in TeachingMaterialFeedbackText into clipboard text,
 * revision notes, guided instructions and editable copies of the reviewed material, worksheet or
 * lesson. ExtractReviewSection pulls bullet lines from one headed section of the review. The two
 * builder methods join those lines into text capped at 5000 characters. The copy methods load an
 * original, clone it and its child rows with fresh ids, a non-colliding title and one shared
 * timestamp, attach the note, and save the whole aggregate. They return the new id, or an empty
 * string after setting StatusText when the original is gone. StampReviewRevisionDebug then records
 * the created copy on the review debug snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Provenance;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// The work is synchronous and the method returns an already completed task. Blank feedback
    /// yields an empty string, and the clipboard service still receives that empty string.
    /// Otherwise a fixed two-line header and a blank line come before the trimmed feedback.
    /// </summary>
    public Task CopyTeachingMaterialReviewAsync()
    {
        var textToCopy = string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText)
            ? string.Empty
            : "Teaching Material Review" + Environment.NewLine +
              "Teacher-facing didactic review. No student grades or scores are included." + Environment.NewLine +
              Environment.NewLine +
              TeachingMaterialFeedbackText.Trim();
        var snapshot = LastTeachingMaterialReviewDebugSnapshot;
        // Provenance is attached only when a debug snapshot exists and its run was not canceled.
        // In every other case the text is copied with a null provenance.
        var provenance = snapshot is { IsCanceled: false }
            ? new AiContentProvenanceService(null).CreateProvenance(
                AiContentOrigin.AiGenerated,
                "TeachingMaterialReview",
                snapshot.ModelName,
                snapshot.TaskKind.ToString())
            : null;
        var copied = _clipboardExportService.CopyText(textToCopy, provenance, out var clipboardError);
        // A failed copy shows the service's error message, or a generic message when the service
        // gave none.
        StatusText = copied
            ? "Teaching material review copied to clipboard."
            : clipboardError ?? "Could not copy teaching material review.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes a draft copy of a material that links back through SourceMaterialId and VariationKind
    /// and stores the guided instructions in VariationInstructions. It returns the new id, or an
    /// empty string when the original no longer loads.
    /// </summary>
    private string CreateReviewGuidedMaterialRevisionDraft(string materialId, string reviewGuidedInstructions)
    {
        var original = _materialRepository.GetById(materialId);
        if (original is null)
        {
            StatusText = "The reviewed material is no longer available.";
            return string.Empty;
        }

        // The copy and all its cloned parts share this one instant, so their CreatedAt and
        // UpdatedAt values match exactly.
        var utcNow = DateTime.UtcNow;
        // The "N" format gives 32 hex digits with no hyphens, the same id shape the clone helpers
        // use.
        var copyId = Guid.NewGuid().ToString("N");
        var copy = new Material
        {
            Id = copyId,
            UserProfileId = original.UserProfileId,
            ClassroomId = original.ClassroomId,
            SequenceId = original.SequenceId,
            LessonId = original.LessonId,
            SubjectId = original.SubjectId,
            SubjectText = original.SubjectText,
            SchoolYear = original.SchoolYear,
            Title = CreateDuplicateSafeTitle(
                original.Title,
                _materialRepository.GetAll(true).Select(material => material.Title),
                " - Improved Draft"),
            MaterialType = original.MaterialType,
            StudioMaterialType = original.StudioMaterialType,
            TargetGroup = original.TargetGroup,
            Length = original.Length,
            Tone = original.Tone,
            LearningObjective = original.LearningObjective,
            SourceType = original.SourceType,
            LanguageCode = original.LanguageCode,
            ContentText = original.ContentText,
            SummaryText = original.SummaryText,
            SourceUrl = original.SourceUrl,
            SourcePath = original.SourcePath,
            OcrConfidence = original.OcrConfidence,
            TagsJson = original.TagsJson,
            MetadataJson = original.MetadataJson,
            SourceMaterialId = original.Id,
            VariationKind = "ReviewGuidedRevision",
            VariationInstructions = reviewGuidedInstructions,
            IsArchived = false,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };

        // Parts keep their kind, content and SortOrder but get new ids and point at copyId instead
        // of the original.
        var copiedParts = _materialPartRepository
            .GetByMaterialId(original.Id)
            .Select(part => CloneMaterialPart(part, copyId, utcNow))
            .ToList();
        // The note goes into an existing TeacherNotes part, or into a new one added at the end.
        AttachRevisionNoteToMaterialParts(
            copiedParts,
            copyId,
            "Created as review-guided revision draft from " + FirstNonEmpty(original.Title, "Untitled material") + ". Review instructions were placed in Material Wizard Ideas/Instructions.",
            utcNow);
        _materialRepository.SaveAggregate(copy, copiedParts, true);
        return copyId;
    }

    /// <summary>
    /// Copies a worksheet and its sections and appends the revision note to the copy's Notes. The
    /// copy is saved with an empty list of source references.
    /// </summary>
    private string CreateImprovedWorksheetCopy(string worksheetId, string revisionNote)
    {
        var original = _worksheetRepository.GetById(worksheetId);
        if (original is null)
        {
            StatusText = "The reviewed worksheet is no longer available.";
            return string.Empty;
        }

        var utcNow = DateTime.UtcNow;
        var copyId = Guid.NewGuid().ToString("N");
        var copy = new TeachingWorksheet
        {
            Id = copyId,
            ClassroomId = original.ClassroomId,
            SequenceId = original.SequenceId,
            LessonId = original.LessonId,
            Title = CreateDuplicateSafeTitle(
                original.Title,
                _worksheetRepository.GetAll().Select(worksheet => worksheet.Title)),
            WorksheetType = original.WorksheetType,
            WorksheetDate = original.WorksheetDate,
            SchoolYear = original.SchoolYear,
            Term = original.Term,
            LengthMinutes = original.LengthMinutes,
            LearningObjectives = original.LearningObjectives,
            EvaluationObjectives = original.EvaluationObjectives,
            Notes = AppendRevisionNote(original.Notes, revisionNote),
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };

        // Sections are cloned in SortOrder order and keep their original SortOrder values.
        var copiedSections = _worksheetSectionRepository.GetByWorksheetId(original.Id)
            .OrderBy(section => section.SortOrder)
            .Select(section => CloneWorksheetSection(section, copyId, utcNow))
            .ToList();
        _worksheetRepository.SaveAggregate(copy, copiedSections, Array.Empty<NorraVio.WinUI.Models.WorksheetSourceReference>(), true);
        return copyId;
    }

    /// <summary>
    /// Copies a lesson, its plan rows and each row's material attachments. Attachments must be
    /// re-pointed at the new row ids, so the original ids are tracked through rowIdMap.
    /// </summary>
    private string CreateImprovedLessonCopy(string lessonId, string revisionNote)
    {
        var original = _lessonRepository.GetById(lessonId);
        if (original is null)
        {
            StatusText = "The reviewed lesson plan is no longer available.";
            return string.Empty;
        }

        var utcNow = DateTime.UtcNow;
        var copyId = Guid.NewGuid().ToString("N");
        var copy = new TeachingLesson
        {
            Id = copyId,
            ClassroomId = original.ClassroomId,
            SequenceId = original.SequenceId,
            Title = CreateDuplicateSafeTitle(
                original.Title,
                _lessonRepository.GetAll().Select(lesson => lesson.Title)),
            LessonDate = original.LessonDate,
            SchoolYear = original.SchoolYear,
            Term = original.Term,
            LengthMinutes = original.LengthMinutes,
            LearningObjectives = original.LearningObjectives,
            SuccessCriteria = original.SuccessCriteria,
            Notes = AppendRevisionNote(original.Notes, revisionNote),
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };

        var originalRows = _lessonPlanItemRepository.GetByLessonId(original.Id)
            .OrderBy(row => row.SortOrder)
            .ToList();
        // Maps each original row id to its copied row id, case-insensitively. CloneLessonPlanItem
        // fills it as a side effect.
        var rowIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The ToList call forces every clone to run now, so rowIdMap is complete before the
        // attachment loop reads it. A lazy Select would leave the map empty.
        var copiedRows = originalRows
            .Select(row => CloneLessonPlanItem(row, copyId, utcNow, rowIdMap))
            .ToList();
        // Attachments come back grouped by original row id, which is the key looked up in rowIdMap
        // below.
        var attachmentsByRow = _lessonPlanItemMaterialRepository.GetByLessonPlanItemIds(originalRows.Select(row => row.Id));
        foreach (var pair in attachmentsByRow)
        {
            // A group whose key matches no copied row is skipped rather than attached elsewhere.
            if (!rowIdMap.TryGetValue(pair.Key, out var copiedRowId))
            {
                continue;
            }

            var copiedAttachments = pair.Value
                .OrderBy(attachment => attachment.SortOrder)
                .Select(attachment => CloneLessonPlanItemAttachment(attachment, copiedRowId, utcNow))
                .ToList();
            // This lookup always succeeds because rowIdMap only holds ids created for rows in
            // copiedRows.
            var copiedRow = copiedRows.First(row => string.Equals(row.Id, copiedRowId, StringComparison.OrdinalIgnoreCase));
            foreach (var copiedAttachment in copiedAttachments)
            {
                // Attachments ride on the copied row's AttachedMaterials and are saved together
                // with the rows.
                copiedRow.AttachedMaterials.Add(copiedAttachment);
            }
        }

        _lessonRepository.SaveAggregate(copy, copiedRows, true);
        return copyId;
    }

    /// <summary>
    /// Builds the note appended to copied worksheets and lessons. The note holds the target, the
    /// focus, the review timestamp, the full feedback text, and then up to four extracted sections.
    /// Empty sections are left out.
    /// </summary>
    private string BuildReviewRevisionNote()
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Review-based revision notes");
        lines.AppendLine($"Target: {ReviewTargetTypeDisplayText} - {ReviewTargetTitle}");
        AppendLineIfPresent(lines, "Focus", SelectedReviewFocus);
        lines.AppendLine($"Review created: {ResolveReviewResultTimestamp()}");
        lines.AppendLine(TeachingMaterialFeedbackText);
        AppendRevisionSection(lines, "Quick fixes", ExtractReviewSection("Quick Fixes"));
        AppendRevisionSection(lines, "Improvement suggestions", ExtractReviewSection("Improvement Suggestions"));
        AppendRevisionSection(lines, "Revision plan", ExtractReviewSection("Revision Plan"));
        AppendRevisionSection(lines, "Important warnings", ExtractReviewSection("Warnings"));
        return LimitLength(lines.ToString().Trim(), 5000);
    }

    /// <summary>
    /// Builds the instructions for a material draft. The extracted sections are phrased as
    /// imperatives between fixed opening and closing rules, and the full feedback text is not
    /// included.
    /// </summary>
    private string BuildReviewGuidedMaterialRevisionInstructions()
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Improve the reviewed material according to this didactic review.");
        lines.AppendLine();
        lines.AppendLine("Keep the same core task type and learning objective unless the review explicitly recommends changing them.");
        AppendLineIfPresent(lines, "Review focus", SelectedReviewFocus);
        AppendGuidedInstructionSection(lines, "Apply these quick fixes", ExtractReviewSection("Quick Fixes"));
        AppendGuidedInstructionSection(lines, "Apply these improvement suggestions", ExtractReviewSection("Improvement Suggestions"));
        AppendGuidedInstructionSection(lines, "Follow this revision plan", ExtractReviewSection("Revision Plan"));
        AppendGuidedInstructionSection(lines, "Pay special attention to", ExtractReviewSection("Warnings"));
        lines.AppendLine();
        lines.AppendLine("Do not copy the original unchanged.");
        lines.AppendLine("Do not add unrelated tasks.");
        lines.AppendLine("Keep student-facing tasks and solutions separated.");
        return LimitLength(lines.ToString().Trim(), 5000);
    }

    /// <summary>
    /// A line counts as a heading only if its trimmed text equals a known heading, ignoring case.
    /// "Quick Fixes" switches sections, but "## Quick Fixes" or "Quick Fixes:" is read as an
    /// ordinary line. Only lines after the requested heading and before the next known heading are
    /// collected.
    /// </summary>
    private IReadOnlyList<string> ExtractReviewSection(string sectionName)
    {
        var knownHeadings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Overall Assessment",
            "Strengths",
            "Issues",
            "Quick Fixes",
            "Improvement Suggestions",
            "Revision Plan",
            "Priority Issues",
            "Differentiation and Inclusion",
            "Accessibility / Language Support",
            "Alignment with Objective",
            "Warnings",
            "Teacher Feedback"
        };
        // CRLF is folded to LF before splitting. The Trim below also strips a stray trailing CR.
        var lines = TeachingMaterialFeedbackText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var isInsideSection = false;
        var result = new List<string>();
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (knownHeadings.Contains(line))
            {
                // Reaching any known heading after the target section ends the scan. A repeated
                // heading later in the text is therefore never read.
                if (isInsideSection)
                {
                    break;
                }

                // Passing a heading other than the requested one leaves collection switched off
                // until the requested heading appears.
                isInsideSection = string.Equals(line, sectionName, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!isInsideSection || ContainsBlockedRevisionLanguage(line))
            {
                continue;
            }

            // Lines that mention blocked grading terms are dropped before they are normalized.
            result.Add(NormalizeRevisionLine(line));
        }

        // Bullet-only lines such as "-" normalize to empty and are removed before the cap of 8
        // lines is applied.
        return result.Where(line => !string.IsNullOrWhiteSpace(line)).Take(8).ToList();
    }

    /// <summary>
    /// Does nothing when there is no snapshot. The guided-revision fields are set only when
    /// ReviewTargetType is "Material", ignoring case; otherwise they fall back to false or an empty
    /// string. The change event is raised last so bindings see every field already updated.
    /// </summary>
    private void StampReviewRevisionDebug(string copyId)
    {
        if (LastTeachingMaterialReviewDebugSnapshot is null)
        {
            return;
        }

        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionPathAvailable = true;
        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionTargetType = ReviewTargetType;
        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionTargetId = ReviewTargetId;
        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionReviewResultIdOrTimestamp = ResolveReviewResultTimestamp();
        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionActionAvailable = CanApplyTeachingMaterialFeedback;
        LastTeachingMaterialReviewDebugSnapshot.ReviewRevisionCreatedCopyId = copyId;
        LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevision =
            string.Equals(ReviewTargetType, "Material", StringComparison.OrdinalIgnoreCase);
        LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevisionSourceMaterialId =
            LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevision ? ReviewTargetId : string.Empty;
        LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevisionOriginalMaterialIncluded =
            LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevision && !ReviewTargetIsMetadataOnly;
        LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevisionInstructionsIncluded =
            LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevision &&
            !string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText);
        LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevisionContextMode =
            LastTeachingMaterialReviewDebugSnapshot.ReviewGuidedRevision
                ? "PrimaryReference"
                : string.Empty;
        RaiseTeachingMaterialDebugPropertiesChanged();
    }

    private string ResolveReviewResultTimestamp()
    {
        // Prefers the snapshot time, then the loaded evaluation's feedback time, then the current
        // time. The "u" format gives a value such as "2024-01-05 09:30:00Z" but does not convert
        // the value to UTC.
        return LastTeachingMaterialReviewDebugSnapshot?.CreatedAt.ToString("u")
               ?? _loadedEvaluation?.AiFeedbackCreatedAt?.ToString("u")
               ?? DateTime.UtcNow.ToString("u");
    }

    /// <summary>
    /// Each clone helper gives the row a new id, re-parents it to the copy and resets both
    /// timestamps. Referenced material ids are kept, not cloned.
    /// </summary>
    private static MaterialPart CloneMaterialPart(MaterialPart source, string materialId, DateTime utcNow)
    {
        return new MaterialPart
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = materialId,
            PartKind = source.PartKind,
            Title = source.Title,
            Content = source.Content,
            SortOrder = source.SortOrder,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };
    }

    /// <summary>
    /// MaterialId and the solution reference fields are copied as-is, so the new section points at
    /// the same material and solution as the original.
    /// </summary>
    private static WorksheetSection CloneWorksheetSection(WorksheetSection source, string worksheetId, DateTime utcNow)
    {
        return new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = worksheetId,
            SortOrder = source.SortOrder,
            SectionType = source.SectionType,
            Title = source.Title,
            Instructions = source.Instructions,
            Content = source.Content,
            MaterialId = source.MaterialId,
            Points = source.Points,
            ItemLimit = source.ItemLimit,
            ItemSelection = source.ItemSelection,
            SolutionReferenceId = source.SolutionReferenceId,
            SolutionReference = source.SolutionReference,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };
    }

    /// <summary>
    /// The mapping is recorded before the row is returned. If two source rows share an id, the
    /// later one overwrites the earlier entry.
    /// </summary>
    private static LessonPlanItem CloneLessonPlanItem(
        LessonPlanItem source,
        string lessonId,
        DateTime utcNow,
        IDictionary<string, string> rowIdMap)
    {
        var copiedId = Guid.NewGuid().ToString("N");
        rowIdMap[source.Id] = copiedId;
        return new LessonPlanItem
        {
            Id = copiedId,
            LessonId = lessonId,
            SortOrder = source.SortOrder,
            TimeMark = source.TimeMark,
            Stage = source.Stage,
            Activity = source.Activity,
            Material = source.Material,
            MaterialId = source.MaterialId,
            SocialForm = source.SocialForm,
            SoldeRends = source.SoldeRends,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };
    }

    /// <summary>
    /// The copied attachment keeps MaterialId, so the new row attaches to the same material rather
    /// than to a copy of it.
    /// </summary>
    private static LessonPlanItemMaterialAttachment CloneLessonPlanItemAttachment(
        LessonPlanItemMaterialAttachment source,
        string lessonPlanItemId,
        DateTime utcNow)
    {
        return new LessonPlanItemMaterialAttachment
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonPlanItemId = lessonPlanItemId,
            MaterialId = source.MaterialId,
            SortOrder = source.SortOrder,
            Role = source.Role,
            Note = source.Note,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };
    }

    private static void AttachRevisionNoteToMaterialParts(List<MaterialPart> parts, string materialId, string revisionNote, DateTime utcNow)
    {
        // Only the first TeacherNotes part, matched ignoring case, receives the note.
        var teacherNotePart = parts.FirstOrDefault(part => string.Equals(part.PartKind, "TeacherNotes", StringComparison.OrdinalIgnoreCase));
        if (teacherNotePart is not null)
        {
            teacherNotePart.Content = AppendRevisionNote(teacherNotePart.Content, revisionNote);
            teacherNotePart.UpdatedAt = utcNow;
            return;
        }

        parts.Add(new MaterialPart
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = materialId,
            PartKind = "TeacherNotes",
            Title = "Teacher Notes",
            Content = revisionNote,
            SortOrder = parts.Count == 0 ? 1 : parts.Max(part => part.SortOrder) + 1,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        });
    }

    /// <summary>
    /// Comparison ignores case and skips blank titles. For example, if "Fractions - Improved Copy"
    /// exists, "Fractions" becomes "Fractions - Improved Copy (2)", or "(3)" if that is taken too.
    /// "Untitled" is the fallback passed to FirstNonEmpty.
    /// </summary>
    private static string CreateDuplicateSafeTitle(
        string title,
        IEnumerable<string> existingTitles,
        string suffix = " - Improved Copy")
    {
        var baseTitle = FirstNonEmpty(title, "Untitled") + suffix;
        var knownTitles = existingTitles
            .Where(existingTitle => !string.IsNullOrWhiteSpace(existingTitle))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!knownTitles.Contains(baseTitle))
        {
            return baseTitle;
        }

        for (var suffixIndex = 2; suffixIndex < 1000; suffixIndex++)
        {
            var candidate = $"{baseTitle} ({suffixIndex})";
            if (!knownTitles.Contains(candidate))
            {
                return candidate;
            }
        }

        // This is reached only when every numbered candidate from (2) to (999) is taken; the
        // suffix then becomes a UTC timestamp to the second.
        return $"{baseTitle} ({DateTime.UtcNow:yyyyMMddHHmmss})";
    }

    private static string AppendRevisionNote(string existingNotes, string revisionNote)
    {
        // A blank existing text is replaced by the note. Otherwise the trimmed text and the note
        // are separated by one empty line.
        return string.IsNullOrWhiteSpace(existingNotes)
            ? revisionNote
            : existingNotes.Trim() + Environment.NewLine + Environment.NewLine + revisionNote;
    }

    /// <summary>
    /// An empty list adds nothing. Otherwise it writes a blank line, "title:", and one "- " bullet
    /// for each line.
    /// </summary>
    private static void AppendGuidedInstructionSection(System.Text.StringBuilder builder, string title, IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine(title + ":");
        foreach (var line in lines)
        {
            builder.AppendLine("- " + line);
        }
    }

    /// <summary>
    /// Writes output in the same shape as the guided helper: nothing for an empty list, else a
    /// blank line, a "title:" heading and "- " bullets.
    /// </summary>
    private static void AppendRevisionSection(System.Text.StringBuilder builder, string title, IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine(title + ":");
        foreach (var line in lines)
        {
            builder.AppendLine("- " + line);
        }
    }

    private static string NormalizeRevisionLine(string line)
    {
        // TrimStart treats its arguments as a set, so any run of leading dashes, asterisks and
        // whitespace is removed. For example, "-* item" becomes "item".
        return line.Trim().TrimStart('-', '*', ' ', '\t');
    }

    private static bool ContainsBlockedRevisionLanguage(string line)
    {
        // These are case-insensitive substring matches, so words that contain a term, such as
        // "grades" or "scoreboard", also drop the line.
        return line.Contains("grade", StringComparison.OrdinalIgnoreCase)
               || line.Contains("score", StringComparison.OrdinalIgnoreCase)
               || line.Contains("rubric level", StringComparison.OrdinalIgnoreCase)
               || line.Contains("pass/fail", StringComparison.OrdinalIgnoreCase);
    }

    private static string LimitLength(string value, int maxLength)
    {
        // The cut keeps the first maxLength characters and then adds a newline and a marker. A
        // truncated result is therefore longer than maxLength by the length of that tail.
        return value.Length <= maxLength
            ? value
            : value[..maxLength].TrimEnd() + Environment.NewLine +
              "[Revision notes truncated for the editable copy.]";
    }
}

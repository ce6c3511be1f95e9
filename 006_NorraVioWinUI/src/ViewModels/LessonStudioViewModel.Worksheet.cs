using NorraVio.Models;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel
{
    /// <summary>
    /// Builds a saved worksheet from the student materials attached to the phases, in phase and
    /// attachment order, and opens it. When nothing can be created the reason is left in
    /// PendingWorksheetCreationDialogMessage and the editor stays open.
    /// </summary>
    public Task CreateWorksheetFromLessonPlanAsync()
    {
        // Clear any earlier message so a caller never shows a stale reason after a successful run.
        PendingWorksheetCreationDialogMessage = null;
        if (IsNew || _wasLessonMissing)
        {
            PendingWorksheetCreationDialogMessage = "Save the lesson before creating a worksheet from its plan.";
            return Task.CompletedTask;
        }

        // One timestamp is shared by the worksheet and all its sections, so their created and
        // updated times match.
        var now = DateTime.UtcNow;
        // The id is made up front because every section must reference it before the worksheet
        // exists.
        var worksheetId = Guid.NewGuid().ToString("N");
        var sections = new List<WorksheetSection>();
        var leftOut = new List<string>();
        // A material attached to several phases yields one section, at its first phase position.
        // Missing attachments drop out here without a reason in leftOut.
        var attachments = LessonPlanItems
            .OrderBy(item => item.SortOrder)
            .SelectMany(item => item.AttachedMaterials.OrderBy(attachment => attachment.SortOrder))
            .Where(attachment => !attachment.IsMissing)
            .DistinctBy(attachment => attachment.MaterialId, StringComparer.OrdinalIgnoreCase);
        foreach (var attachment in attachments)
        {
            var material = _materialRepository.GetById(attachment.MaterialId);
            // Deleted or archived materials are skipped without a reason. If every attachment is
            // skipped this way, the message says nothing is attached.
            if (material is null || material.IsArchived)
            {
                continue;
            }

            var parts = _materialPartRepository.GetByMaterialId(material.Id);
            var classification = _worksheetMaterialClassificationService.Classify(material, parts, FindPartText(parts, "StudentPage"), FindPartText(parts, "Solution"), FindPartText(parts, "Vocabulary"));
            var decision = DecideWorksheetInclusion(attachment, classification);
            if (!decision.Include)
            {
                leftOut.Add($"{FirstNonEmpty(material.Title, "Untitled material")}: {decision.Reason}");
                continue;
            }

            sections.Add(new WorksheetSection
            {
                Id = Guid.NewGuid().ToString("N"),
                WorksheetId = worksheetId,
                SortOrder = sections.Count,
                SectionType = ResolveLessonWorksheetSectionType(material, classification),
                Title = FirstNonEmpty(material.Title, "Untitled material"),
                MaterialId = material.Id,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        if (sections.Count == 0)
        {
            PendingWorksheetCreationDialogMessage = leftOut.Count == 0
                ? "No material is attached to the lesson phases. Attach student materials first."
                : "None of the attached materials is meant for students:" + Environment.NewLine + string.Join(Environment.NewLine, leftOut);
            return Task.CompletedTask;
        }

        var worksheet = new TeachingWorksheet
        {
            Id = worksheetId,
            Title = $"{FirstNonEmpty(Title, "Untitled lesson")} - Worksheet",
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = LessonId,
            WorksheetDate = LessonDate?.DateTime.ToUniversalTime(),
            SchoolYear = EmptyToNull(SelectedSchoolYear),
            Term = EmptyToNull(SelectedTerm),
            LengthMinutes = TryParsePositiveInt(LengthMinutes),
            LearningObjectives = EmptyToNull(LearningObjectives),
            CreatedAt = now,
            UpdatedAt = now
        };
        _worksheetRepository.SaveAggregate(worksheet, sections, Array.Empty<NorraVio.WinUI.Models.WorksheetSourceReference>(), true);
        StatusText = leftOut.Count == 0
            ? $"Worksheet created with {sections.Count} section(s)."
            : $"Worksheet created with {sections.Count} section(s); {leftOut.Count} teacher material(s) left out.";
        _navigationService.NavigateToEditWorksheet(worksheet.Id);
        return Task.CompletedTask;
    }

    private static WorksheetInclusionDecision DecideWorksheetInclusion(LessonPlanItemMaterialAttachment attachment, WorksheetMaterialClassification classification)
    {
        // An explicit student role is checked first, so it wins even over a teacher-support-only
        // classification.
        if (IsExplicitStudentWorksheetRole(attachment.Role ?? string.Empty))
            return new WorksheetInclusionDecision(true, "Attached as student material.");
        if (classification.IsTeacherSupportOnly)
            return new WorksheetInclusionDecision(false, "teacher support only.");
        return classification.IsStudentTask || classification.IsSupportMaterial
            ? new WorksheetInclusionDecision(true, "Student task or support material.")
            : new WorksheetInclusionDecision(false, "not a student task.");
    }

    /// <summary>
    /// Takes the first part of that kind that has non-blank content, and returns an empty string
    /// rather than null.
    /// </summary>
    private static string FindPartText(IReadOnlyList<MaterialPart> parts, string partKind)
        => parts.FirstOrDefault(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(part.Content))?.Content?.Trim() ?? string.Empty;
}

using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Looks in the loaded material list first and in the repository only when the id is not there,
    /// as RefreshSectionDisplayProperties does.
    /// </summary>
    private Material? ResolveMaterial(string materialId) =>
        AvailableMaterials.FirstOrDefault(existing => string.Equals(existing.Id, materialId, StringComparison.OrdinalIgnoreCase))
        ?? _materialRepository.GetById(materialId);

    private IReadOnlyList<MaterialPart> ResolveMaterialParts(Material material) =>
        material.Parts.Count > 0 ? material.Parts : _materialPartRepository.GetByMaterialId(material.Id);

    /// <summary>
    /// Case-insensitive on the part kind; the first non-blank content wins, and "" means none.
    /// </summary>
    private static string FindPartContent(IReadOnlyList<MaterialPart> parts, string partKind) =>
        parts
            .Where(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))
            .Select(part => part.Content)
            .FirstOrDefault(content => !string.IsNullOrWhiteSpace(content))
        ?? "";

    /// <summary>
    /// The student-facing text of a material: its student page, else its full text.
    /// </summary>
    private string ResolveMaterialPreview(Material material) =>
        FirstNonEmpty(FindPartContent(ResolveMaterialParts(material), "StudentPage"), material.ContentText);

    private string ResolveMaterialSolution(Material material) =>
        FindPartContent(ResolveMaterialParts(material), "Solution");

    /// <summary>
    /// The id of the first solution part with content; blank solution parts are ignored and null
    /// means the material has no usable solution.
    /// </summary>
    private string? ResolveMaterialSolutionReferenceId(Material material) =>
        ResolveSolutionPartId(ResolveMaterialParts(material));

    private string? ResolveMaterialSolutionReferenceId(string materialId) =>
        string.IsNullOrWhiteSpace(materialId) ? null : ResolveSolutionPartId(_materialPartRepository.GetByMaterialId(materialId));

    private static string? ResolveSolutionPartId(IReadOnlyList<MaterialPart> parts) =>
        parts.FirstOrDefault(part =>
            string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(part.Content))?.Id;

    /// <summary>
    /// Local section content overrides the material, as the package states; otherwise the
    /// material's student page, then its full text.
    /// </summary>
    private static string ResolveSectionStudentExcerpt(WorksheetSection section, Material? material, IReadOnlyList<MaterialPart> parts) =>
        FirstNonEmpty(section.Content, FindPartContent(parts, "StudentPage"), material?.ContentText);

    /// <summary>
    /// An explicit selection wins over the limit and is shown as typed; a limit alone means the
    /// first N items.
    /// </summary>
    private static string BuildItemsDisplay(WorksheetSection section)
    {
        if (!string.IsNullOrWhiteSpace(section.ItemSelection))
        {
            return "Items " + section.ItemSelection.Trim();
        }

        return section.ItemLimit is > 0 ? $"Items 1-{section.ItemLimit}" : "Full material";
    }

    private static string BuildSectionMaterialContentDisplay(WorksheetSection section, string materialDisplayTitle) =>
        string.IsNullOrWhiteSpace(materialDisplayTitle)
            ? BuildItemsDisplay(section)
            : materialDisplayTitle + " - " + BuildItemsDisplay(section);

    private string BuildSolutionStatusDisplay(WorksheetSection section, Material? material) =>
        HasSolutionAvailable(section, material) ? "Solution linked" : "No solution";

    private static int? NormalizeItemLimit(int? itemLimit) => itemLimit is > 0 ? itemLimit : null;

    /// <summary>
    /// NaN stays the "no count requested" marker; any other value is rounded to a whole count of
    /// at least one.
    /// </summary>
    private static double NormalizeWorksheetSectionCountValue(double value) =>
        double.IsNaN(value) ? double.NaN : Math.Max(1, Math.Round(value));

    private int? TryGetRequestedWorksheetSectionCount() =>
        double.IsFinite(RequestedWorksheetSectionCount) && RequestedWorksheetSectionCount >= 1
            ? (int)RequestedWorksheetSectionCount
            : null;

    private int ResolveNextSortOrder() =>
        WorksheetSections.Count == 0 ? 0 : WorksheetSections.Max(section => section.SortOrder) + 1;

    /// <summary>
    /// Titles already used by the loaded materials get a " (2)", " (3)" ... suffix.
    /// </summary>
    private string ResolveUniqueGeneratedMaterialTitle(string requestedTitle)
    {
        var baseTitle = string.IsNullOrWhiteSpace(requestedTitle) ? "Untitled material" : requestedTitle.Trim();
        var title = baseTitle;
        for (var suffix = 2; AvailableMaterials.Any(material => string.Equals(material.Title?.Trim(), title, StringComparison.CurrentCultureIgnoreCase)); suffix++)
        {
            title = $"{baseTitle} ({suffix})";
        }

        return title;
    }

    /// <summary>
    /// The context slots list the materials the worksheet's sections link, once each.
    /// </summary>
    private void RefreshWorksheetContextSlots()
    {
        ContextDocumentSlots.Clear();
        foreach (var title in WorksheetSections
                     .Select(section => section.MaterialDisplayTitle)
                     .Where(title => !string.IsNullOrWhiteSpace(title))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ContextDocumentSlots.Add(title);
        }
    }

    private void RaiseWorksheetIdentityPropertiesChanged()
    {
        RaisePropertyChanged(nameof(IsNew));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(DeleteButtonVisibility));
    }

    private void ApplySelectedLessonOption()
    {
        var selected = SelectedLessonOption;
        if (selected is null || selected.IsNoLesson)
        {
            _loadedLesson = null;
            LessonId = "";
            LessonName = "No lesson";
            return;
        }

        LessonId = selected.Id;
        _loadedLesson = _lessonRepository.GetById(selected.Id);
        LessonName = selected.DisplayName;
        if (!_isInitializing)
        {
            StatusText = "Lesson assignment changed. Save to persist this change.";
        }
    }

    /// <summary>
    /// Copies the sequence's objectives and success criteria only into blank fields, so text the
    /// teacher typed is never overwritten. Returns true only if a field changed.
    /// </summary>
    private bool TryPrefillObjectivesFromSelectedSequence()
    {
        var selected = SelectedSequenceOption;
        if (selected is null || selected.IsNoSequence)
        {
            return false;
        }

        var changed = false;
        if (string.IsNullOrWhiteSpace(LearningObjectives) && !string.IsNullOrWhiteSpace(selected.LearningObjectives))
        {
            LearningObjectives = selected.LearningObjectives;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(EvaluationObjectives) && !string.IsNullOrWhiteSpace(selected.SuccessCriteria))
        {
            EvaluationObjectives = selected.SuccessCriteria;
            changed = true;
        }

        if (changed && !_isInitializing)
        {
            StatusText = "Objectives inherited from selected sequence.";
        }

        return changed;
    }

    private bool TryPrefillObjectivesFromSelectedLesson()
    {
        var selected = SelectedLessonOption;
        if (selected is null || selected.IsNoLesson
            || !string.IsNullOrWhiteSpace(LearningObjectives) || string.IsNullOrWhiteSpace(selected.LearningObjectives))
        {
            return false;
        }

        LearningObjectives = selected.LearningObjectives;
        if (!_isInitializing)
        {
            StatusText = "Objectives inherited from selected lesson.";
        }

        return true;
    }

    private string ResolveSubjectDisplayName(string subjectId) =>
        _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;

    /// <summary>
    /// Uses the resolved subject name, so Subject must be set first; blank parts are left out.
    /// </summary>
    private string BuildClassroomContextText(Classroom classroom)
    {
        var parts = new[] { Subject, classroom.GradeLevel, classroom.SchoolYear, classroom.Term, classroom.InstitutionType, classroom.PerformanceLevel };
        return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// No profile means nothing is remembered. A worksheet without a sequence or lesson clears the
    /// remembered one; one without a classroom keeps the remembered classroom.
    /// </summary>
    private void PersistActiveContext(TeachingWorksheet worksheet)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(worksheet.ClassroomId))
        {
            profile.LastClassroomId = worksheet.ClassroomId;
        }

        profile.LastSequenceId = EmptyToNull(worksheet.SequenceId);
        profile.LastLessonId = EmptyToNull(worksheet.LessonId);
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    private void ApplyActiveContext(TeachingWorksheet worksheet)
    {
        if (!string.IsNullOrWhiteSpace(worksheet.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(worksheet.ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(worksheet.SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(worksheet.SequenceId);
        }

        if (!string.IsNullOrWhiteSpace(worksheet.LessonId))
        {
            _activeTeachingContextService.SetActiveLesson(worksheet.LessonId);
        }

        _activeTeachingContextService.SetActiveWorksheet(worksheet.Id);
    }

    private void ApplyActiveSelectionContext()
    {
        if (!string.IsNullOrWhiteSpace(ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(SequenceId);
        }
    }

    /// <summary>
    /// Only the two linked modes write into the worksheet's lesson; a new draft gets its id when
    /// PersistGeneratedLessonPlan creates it.
    /// </summary>
    private string ResolveTargetLessonId(WorksheetToLessonPlanCreationMode creationMode) =>
        creationMode is WorksheetToLessonPlanCreationMode.UseLinkedEmptyLesson or WorksheetToLessonPlanCreationMode.ReplaceLinkedLessonPlan
            ? LessonId
            : "";

    /// <summary>
    /// Writes the rows into the linked lesson (replacing its rows) or into a new lesson built from
    /// the worksheet. A row that names a "Worksheet Activity #n" label gets that activity as a
    /// reference.
    /// </summary>
    private TeachingLesson PersistGeneratedLessonPlan(
        WorksheetToLessonPlanCreationMode creationMode,
        TeachingWorksheet worksheet,
        AiStructuredLessonPlanOutput? output,
        IReadOnlyList<LessonPlanItem> planItems,
        WorksheetToLessonPlanningPackage worksheetPackage)
    {
        var now = DateTime.UtcNow;
        var targetLessonId = ResolveTargetLessonId(creationMode);
        var existing = string.IsNullOrWhiteSpace(targetLessonId) ? null : _lessonRepository.GetById(targetLessonId);
        var lesson = existing ?? new TeachingLesson
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = FirstNonEmpty(output?.Title, worksheet.Title, "Lesson plan"),
            ClassroomId = worksheet.ClassroomId,
            SequenceId = worksheet.SequenceId,
            LessonDate = worksheet.WorksheetDate,
            SchoolYear = worksheet.SchoolYear,
            Term = worksheet.Term,
            LengthMinutes = TryParsePositiveInt(LessonPlanTargetLengthMinutes),
            LearningObjectives = EmptyToNull(FirstNonEmpty(worksheet.LearningObjectives, output?.LessonGoal)),
            SuccessCriteria = EmptyToNull(worksheet.EvaluationObjectives),
            Notes = EmptyToNull(output?.TeacherNotes),
            CreatedAt = now
        };
        lesson.UpdatedAt = now;

        foreach (var item in planItems)
        {
            item.LessonId = lesson.Id;
            var rowText = item.Activity + " " + item.Material;
            foreach (var candidate in worksheetPackage.ActivityReferences.Where(candidate =>
                         Regex.IsMatch(rowText, Regex.Escape(candidate.DisplayLabel) + @"(?!\d)", RegexOptions.IgnoreCase)))
            {
                item.ActivityReferences.Add(new ActivityReference
                {
                    Kind = candidate.Kind,
                    DisplayLabel = candidate.DisplayLabel,
                    Title = candidate.Title,
                    SourceTitle = candidate.SourceTitle,
                    WorksheetId = worksheet.Id,
                    WorksheetSectionId = candidate.WorksheetSectionId,
                    MaterialId = candidate.MaterialId,
                    SortOrder = candidate.SortOrder
                });
            }
        }

        _lessonRepository.SaveAggregate(lesson, planItems, isNew: existing is null);
        return lesson;
    }

    /// <summary>
    /// Zero, negatives and unparsable text all give 0; invariant culture.
    /// </summary>
    private static int TryParsePositiveInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result > 0 ? result : 0;

    private static string EmptyToDefault(string value, string fallback)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Assumes pupils are about five years older than the grade number: grade 3 gives "8-9".
    /// </summary>
    private static string? CreateApproximateAgeRange(string? gradeLevel)
    {
        var digits = new string((gradeLevel ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var grade) ? $"{grade + 5}-{grade + 6}" : null;
    }

    /// <summary>
    /// Case-insensitive; null, empty or unknown text gives Short, the option list's fallback.
    /// </summary>
    private static LessonPlanDetailLevel NormalizeLessonPlanDetailLevel(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "structureonly" or "structure only" => LessonPlanDetailLevel.StructureOnly,
            "detailed" or "detailed lesson plan" => LessonPlanDetailLevel.Detailed,
            _ => LessonPlanDetailLevel.Short
        };

    /// <summary>
    /// The token targets are stated for a 45-minute lesson, as in LessonStudioViewModel.
    /// </summary>
    private static string ResolveExpectedLessonPlanVerbosity(LessonPlanDetailLevel level) => level switch
    {
        LessonPlanDetailLevel.StructureOnly =>
            "Keyword-style outline, 4-7 complete phases, full schema preserved, target around 400-700 output tokens for 45 minutes.",
        LessonPlanDetailLevel.Detailed =>
            "Rich classroom-ready planning, current detailed behavior preserved, full schema preserved.",
        _ =>
            "Concise table-like planning, one short sentence or phrase per field, full schema preserved, target around 800-1100 output tokens for 45 minutes."
    };

    private static string ResolveLessonPlanExpectedStyle(LessonPlanDetailLevel level) => level switch
    {
        LessonPlanDetailLevel.StructureOnly => "Keywords or very short phrases; no extended didactic explanation.",
        LessonPlanDetailLevel.Detailed => "Detailed teacher/student actions and useful didactic notes allowed.",
        _ => "Table-like, concise, one short sentence or phrase per field."
    };

    private static string ResolveLessonPlanTargetOutputTokensRange(LessonPlanDetailLevel level) => level switch
    {
        LessonPlanDetailLevel.StructureOnly => "400-700 output tokens for a 45-minute lesson",
        LessonPlanDetailLevel.Detailed => "No compression target; preserve rich behavior",
        _ => "800-1100 output tokens for a 45-minute lesson"
    };

    /// <summary>
    /// The first "N items/questions/tasks" (English, German or French) in the texts, in order;
    /// null when none names a count.
    /// </summary>
    private static int? ExtractRequestedWorksheetItemLimit(IEnumerable<string> texts)
    {
        foreach (var text in texts)
        {
            var match = Regex.Match(
                NormalizeActivitySearchText(text ?? ""),
                @"\b(\d{1,3})\s*(?:items?|questions?|tasks?|exercises?|aufgaben|fragen|ubungen|uebungen|exercices|taches)\b");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var limit) && limit > 0)
            {
                return limit;
            }
        }

        return null;
    }

    private static bool TeacherExplicitlyRequestedAllMaterials(IEnumerable<string> texts) =>
        MentionsAny(texts, "all materials", "all the materials", "every material", "alle materialien", "tous les materiaux", "tous les documents");

    private static bool TeacherExplicitlyAllowsExtraSections(IEnumerable<string> texts) =>
        MentionsAny(texts, "extra sections", "additional sections", "more sections", "zusatzliche abschnitte", "zusaetzliche abschnitte", "weitere abschnitte", "sections supplementaires");

    private static bool TeacherForbidsInventedSections(IEnumerable<string> texts) =>
        MentionsAny(texts, "do not invent", "don't invent", "no invented", "no extra sections", "only use the materials", "only the materials", "nichts erfinden", "keine zusatzlichen", "keine zusaetzlichen", "nur die materialien", "n'invente pas", "uniquement les documents");

    private static bool MentionsAny(IEnumerable<string> texts, params string[] fragments) =>
        texts.Any(text => ContainsAny(NormalizeActivitySearchText(text ?? ""), fragments));
}

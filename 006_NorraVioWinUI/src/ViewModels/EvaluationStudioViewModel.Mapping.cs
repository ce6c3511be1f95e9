/*
 * Maps context items into the evaluation's fixed slots, builds review source text from worksheets,
 * and restores and saves the classroom, active-context and review-focus state of the evaluation
 * studio. Assigning an item moves workspace items into evaluation scope, fills the slot,
 * re-selects the matching picker option, raises the affected bindings and, outside initialization,
 * persists progress. Worksheet data is split into assignment, solution and standards text, each
 * registered as a generated note and routed through the same assignment path. The
 * `_isInitializing` flag decides whether assignments create student work records and persist, so
 * load paths set it before filling slots.
 */
using System.Text;
using NorraVio.Models;
using ClassroomModel = NorraVio.Models.Classroom;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Workspace-scoped items are moved to the slot's target and re-scoped to Evaluation before
    /// assignment, so the item's rubric and second description line follow the slot it lands in.
    /// Items already in evaluation scope are assigned as they are.
    /// </summary>
    public void AssignContextItemToSlot(string slotKey, ContextItem item)
    {
        if (item.ScopeKind == ContextScopeKind.Workspace)
        {
            _contextManagerViewModel.MoveItemToTarget(
                item.Id,
                CreateContextTargetForSlot(slotKey));

            item.ScopeKind = ContextScopeKind.Evaluation;
            item.RubricKey = ResolveRubricForSlot(slotKey);
            item.DescriptionLine2 = $"Evaluation > {ResolveRubricForSlot(slotKey)}";
        }

        // Unknown slot keys resolve to the student work slot, so a typo in the key fills
        // StudentWork rather than failing.
        var slot = GetSlot(slotKey);
        slot.Assign(item.Id, item.DisplayName, ResolveSourceLabel(item), item.MainStatusText);
        // Re-selects the picker option that matches the new item so the older selection properties
        // stay in step with the slot.
        SyncLegacySelectedOption(slotKey, item.Id);
        RaiseTeachingMaterialFeedbackStateChanged();
        // Only live user assignments to StudentWork create a new record; during initialization the
        // slot is filled from saved ids without adding duplicates.
        if (slotKey == "StudentWork" && !_isInitializing)
        {
            var studentWorkItem = new StudentWorkItem
            {
                Id = Guid.NewGuid().ToString("N"),
                EvaluationId = EvaluationId,
                StudentProfileId = EmptyToNull(_studentProfileId),
                StudentAlias = EmptyToNull(StudentAlias),
                DisplayName = item.DisplayName,
                SourceKind = item.SourceKind.ToString(),
                SourceReferenceId = item.Id,
                SourceDescription = ResolveSourceLabel(item),
                TextExtractionStatus = item.IsMetadataOnly ? "TextRequired" : "NotStarted",
                ProcessingState = item.IsMetadataOnly ? "Text extraction required" : "Privacy Pass required",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            StudentWorkItems.Add(studentWorkItem);
            // The new record becomes the selection, so the privacy and feedback bindings raised
            // below describe it.
            SelectedStudentWorkItem = studentWorkItem;
            RaiseStudentWorkCollectionPropertiesChanged();
        }
        RaisePrivacyPassPropertiesChanged();
        StatusText = $"{slot.DisplayName} assigned.";

        if (!_isInitializing)
        {
            PersistEvaluationProgress();
        }
    }

    /// <summary>
    /// Clears the slot and its picker selection, and outside initialization persists the change.
    /// </summary>
    public void ClearSlot(string slotKey)
    {
        var slot = GetSlot(slotKey);
        slot.Clear();
        SyncLegacySelectedOption(slotKey, "");
        RaiseTeachingMaterialFeedbackStateChanged();
        // For StudentWork the selected record is removed and progress saved, and the method
        // returns before the privacy bindings are raised and the status text is set.
        if (slotKey == "StudentWork" && !_isInitializing)
        {
            RemoveSelectedStudentWorkItem();
            PersistEvaluationProgress();
            return;
        }
        RaisePrivacyPassPropertiesChanged();
        StatusText = $"{slot.DisplayName} slot cleared.";

        if (!_isInitializing)
        {
            PersistEvaluationProgress();
        }
    }

    /// <summary>
    /// Requires a chosen material that still exists in the repository; on either failure only
    /// StatusText changes and no slot is touched.
    /// </summary>
    public void SelectCurrentMaterialForTeachingReview()
    {
        if (string.IsNullOrWhiteSpace(MaterialId))
        {
            StatusText = "Select a material first.";
            return;
        }

        var material = _materialRepository.GetById(MaterialId);
        if (material is null)
        {
            StatusText = "Selected material is no longer available.";
            return;
        }

        // The new item must be registered with the context manager before assignment, because
        // assignment looks it up by id and may move it.
        var item = _contextManagerService.CreateTeacherMaterialItem(material, TeachingMaterialRubric);
        _contextManagerViewModel.RegisterContextItem(item);
        AssignContextItemToSlot("TeachingMaterial", item);
        // Reloads picker options so the newly registered item appears in them.
        LoadContextOptions();

        StatusText = $"Material assigned to {TeachingMaterialSlot.DisplayName}.";
    }

    /// <summary>
    /// The worksheet is reviewed as generated note text rather than as a linked item; a worksheet
    /// with no usable text leaves the TeachingMaterial slot unchanged.
    /// </summary>
    public void SelectCurrentWorksheetForTeachingReview()
    {
        if (string.IsNullOrWhiteSpace(WorksheetId))
        {
            StatusText = "Select a worksheet first.";
            return;
        }

        var worksheet = _worksheetRepository.GetById(WorksheetId);
        if (worksheet is null)
        {
            StatusText = "Selected worksheet is no longer available.";
            return;
        }

        var sections = _worksheetSectionRepository.GetByWorksheetId(WorksheetId);
        var sourceText = BuildWorksheetAssignmentText(worksheet, sections);
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            StatusText = "Worksheet selected, but no worksheet text was available to review.";
            return;
        }

        AssignGeneratedSourceNote(
            "TeachingMaterial",
            $"{worksheet.Title} - Worksheet Review Source",
            sourceText);
        StatusText = "Worksheet assigned as material to review.";
    }

    /// <summary>
    /// Only reports whether a lesson id is set; it assigns nothing to any slot.
    /// </summary>
    public void SelectCurrentLessonForTeachingReview()
    {
        StatusText = string.IsNullOrWhiteSpace(LessonId)
            ? "Select a lesson plan first."
            : "Lesson plan selected for this teaching material review.";
    }

    /// <summary>
    /// Fills the assignment, solution and standards slots from one worksheet. Solution and
    /// standards slots are cleared when their text is empty, but an empty assignment text leaves
    /// the assignment slot as it was.
    /// </summary>
    private void PopulateSourceMaterialFromWorksheet(string worksheetId)
    {
        var worksheet = _worksheetRepository.GetById(worksheetId);
        if (worksheet is null)
        {
            StatusText = "Selected worksheet is no longer available.";
            return;
        }

        var sections = _worksheetSectionRepository.GetByWorksheetId(worksheetId);
        var assignmentText = BuildWorksheetAssignmentText(worksheet, sections);
        if (!string.IsNullOrWhiteSpace(assignmentText))
        {
            AssignGeneratedSourceNote(AssignmentRubric, $"{worksheet.Title} - Assignment", assignmentText);
        }

        var solutionText = BuildWorksheetSolutionText(sections);
        if (!string.IsNullOrWhiteSpace(solutionText))
        {
            AssignGeneratedSourceNote(SolutionRubric, $"{worksheet.Title} - Solution", solutionText);
        }
        else
        {
            SolutionSlot.Clear();
        }

        var standardsText = BuildWorksheetStandardsText(worksheet);
        if (!string.IsNullOrWhiteSpace(standardsText))
        {
            AssignGeneratedSourceNote("EvaluationStandards", $"{worksheet.Title} - Evaluation Standards", standardsText);
        }
        else
        {
            EvaluationStandardsSlot.Clear();
        }

        // The title is replaced only when it is blank or still the default "Student Work Review",
        // so a title the teacher typed is kept.
        if (string.IsNullOrWhiteSpace(Title) || string.Equals(Title, "Student Work Review", StringComparison.OrdinalIgnoreCase))
        {
            Title = $"{worksheet.Title} - Evaluation";
        }
    }

    /// <summary>
    /// Creates a teacher note targeted at the slot, registers it, then assigns it; because the note
    /// is created for the slot's target, it takes the path for items already in evaluation scope
    /// during assignment.
    /// </summary>
    private void AssignGeneratedSourceNote(string slotKey, string title, string text)
    {
        var item = _contextManagerService.CreateTeacherNoteItem(
            CreateContextTargetForSlot(slotKey),
            title,
            text);
        _contextManagerViewModel.RegisterContextItem(item);
        AssignContextItemToSlot(slotKey, item);
    }

    /// <summary>
    /// Builds labelled lines from the worksheet title, learning objectives and each non-solution
    /// section. An untitled section is labelled "Section", so it yields "Section: ..." and "Section
    /// content: ...".
    /// </summary>
    private static string BuildWorksheetAssignmentText(TeachingWorksheet worksheet, IReadOnlyList<WorksheetSection> sections)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Worksheet", worksheet.Title);
        AppendLineIfPresent(builder, "Learning objectives", worksheet.LearningObjectives);
        foreach (var section in sections.Where(section => !IsSolutionSection(section)))
        {
            var label = string.IsNullOrWhiteSpace(section.Title) ? "Section" : section.Title;
            AppendLineIfPresent(builder, label, section.Instructions);
            AppendLineIfPresent(builder, $"{label} content", section.Content);
        }

        // Trim removes the final line break, and an all-empty worksheet returns an empty string,
        // which callers treat as "no text".
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Solution sections are written first, each taking its first non-empty field among
    /// SolutionReference, Content and Instructions. Solution references found on ordinary sections
    /// are appended after them.
    /// </summary>
    private static string BuildWorksheetSolutionText(IReadOnlyList<WorksheetSection> sections)
    {
        var builder = new StringBuilder();
        foreach (var section in sections.Where(IsSolutionSection))
        {
            // An untitled solution section passes a blank label, so its text is written without a
            // "label:" prefix.
            AppendLineIfPresent(builder, section.Title, FirstNonEmpty(
                section.SolutionReference,
                section.Content,
                section.Instructions));
        }

        // Solution sections are excluded here so their SolutionReference is not written twice.
        foreach (var section in sections.Where(section => !IsSolutionSection(section) && !string.IsNullOrWhiteSpace(section.SolutionReference)))
        {
            AppendLineIfPresent(
                builder,
                string.IsNullOrWhiteSpace(section.Title) ? "Solution reference" : section.Title,
                section.SolutionReference);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Holds at most one line; an empty EvaluationObjectives yields an empty string, which makes
    /// the caller clear the standards slot.
    /// </summary>
    private static string BuildWorksheetStandardsText(TeachingWorksheet worksheet)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Evaluation objectives", worksheet.EvaluationObjectives);

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Matches are case-insensitive substrings, so any section whose type contains "solution", or
    /// whose title contains "solution", "answer" or "model", counts, for example titles "Answers"
    /// or "Model text".
    /// </summary>
    private static bool IsSolutionSection(WorksheetSection section)
    {
        return Contains(section.SectionType, "solution") ||
               Contains(section.Title, "solution") ||
               Contains(section.Title, "answer") ||
               Contains(section.Title, "model");
    }

    /// <summary>
    /// A null value counts as not containing the text instead of throwing.
    /// </summary>
    private static bool Contains(string? value, string text)
    {
        return value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Skips blank values entirely. For example label "Worksheet" and value "  Fractions " append
    /// the line "Worksheet: Fractions", and a blank label appends just "Fractions".
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            builder.AppendLine(value.Trim());
            return;
        }

        builder.AppendLine($"{label}: {value.Trim()}");
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when all
    /// are blank.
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
    /// Restores the five slots from the ids stored on the evaluation, without the side effects of
    /// AssignContextItemToSlot.
    /// </summary>
    private void LoadSlotsFromEvaluation(TeachingEvaluation evaluation)
    {
        LoadSlot(StudentWorkSlot, evaluation.StudentWorkContextItemId);
        LoadSlot(AssignmentSlot, evaluation.AssignmentContextItemId);
        LoadSlot(SolutionSlot, evaluation.SolutionContextItemId);
        LoadSlot(EvaluationStandardsSlot, evaluation.EvaluationStandardsContextItemId);
        LoadSlot(TeachingMaterialSlot, evaluation.TeachingMaterialContextItemId);
    }

    /// <summary>
    /// Gives each slot one of three states: a blank id clears it, an id with no matching item marks
    /// it missing while keeping the id, and a found item is assigned with its display data.
    /// </summary>
    private void LoadSlot(EvaluationContextSlot slot, string? contextItemId)
    {
        if (string.IsNullOrWhiteSpace(contextItemId))
        {
            slot.Clear();
            return;
        }

        var item = FindContextItem(contextItemId);
        if (item is null)
        {
            slot.MarkMissing(contextItemId);
            return;
        }

        slot.Assign(
            item.Id,
            item.DisplayName,
            ResolveSourceLabel(item),
            item.MainStatusText);
    }

    /// <summary>
    /// Matches case-insensitively against the items the pickers offer, so an item not offered there
    /// is reported as missing.
    /// </summary>
    private ContextItem? FindContextItem(string contextItemId)
    {
        return GetContextItemsForPicker()
            .FirstOrDefault(item => string.Equals(item.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The rubric constants double as slot keys; switch patterns need constants, so
    /// AssignmentRubric and SolutionRubric are compile-time strings.
    /// </summary>
    private EvaluationContextSlot GetSlot(string slotKey)
    {
        return slotKey switch
        {
            AssignmentRubric => AssignmentSlot,
            SolutionRubric => SolutionSlot,
            "EvaluationStandards" => EvaluationStandardsSlot,
            "TeachingMaterial" => TeachingMaterialSlot,
            _ => StudentWorkSlot
        };
    }

    /// <summary>
    /// Slot keys and rubric names differ only for standards: the "EvaluationStandards" key maps to
    /// StandardsRubric. Unknown keys fall back to StudentWorkRubric, matching GetSlot.
    /// </summary>
    private static string ResolveRubricForSlot(string slotKey)
    {
        return slotKey switch
        {
            AssignmentRubric => AssignmentRubric,
            SolutionRubric => SolutionRubric,
            "EvaluationStandards" => StandardsRubric,
            "TeachingMaterial" => TeachingMaterialRubric,
            _ => StudentWorkRubric
        };
    }

    /// <summary>
    /// Gives each known source kind a short label; any other kind shows its enum name.
    /// </summary>
    private static string ResolveSourceLabel(ContextItem item)
    {
        return item.SourceKind switch
        {
            ContextSourceKind.ExternalDocument => "File",
            ContextSourceKind.TeacherMaterial => "Material",
            ContextSourceKind.Note => "NorraVio Note",
            ContextSourceKind.StudentWork => StudentWorkRubric,
            ContextSourceKind.Worksheet => "Worksheet",
            ContextSourceKind.Lesson => "Lesson",
            _ => item.SourceKind.ToString()
        };
    }

    /// <summary>
    /// Options are reloaded first so an item registered just before this call can be found and
    /// selected. A blank id is passed when a slot is cleared.
    /// </summary>
    private void SyncLegacySelectedOption(string slotKey, string contextItemId)
    {
        LoadContextOptions();
        switch (slotKey)
        {
            case AssignmentRubric:
                SelectOption(AssignmentContextOptions, contextItemId, option => SelectedAssignmentContextItem = option);
                break;
            case SolutionRubric:
                SelectOption(SolutionContextOptions, contextItemId, option => SelectedSolutionContextItem = option);
                break;
            case "EvaluationStandards":
                SelectOption(StandardsContextOptions, contextItemId, option => SelectedStandardsContextItem = option);
                break;
            case "TeachingMaterial":
                SelectOption(TeachingMaterialContextOptions, contextItemId, option => SelectedTeachingMaterialContextItem = option);
                break;
            default:
                SelectOption(StudentWorkContextOptions, contextItemId, option => SelectedStudentWorkContextItem = option);
                break;
        }
    }

    /// <summary>
    /// Precedence is the explicit request (trimmed), then the active classroom in the teaching
    /// context, then the profile's last classroom, and finally an empty id meaning standalone.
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
    /// The loaded classroom is reset before lookup, so a missing or archived classroom leaves the
    /// studio in standalone mode with all classroom fields blanked.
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
            ClassroomContextText = "No classroom selected. This review will be standalone.";
            Subject = "";
            GradeLevel = "";
            InstitutionType = "";
            PerformanceLevel = "";
            return;
        }

        ClassroomId = _loadedClassroom.Id;
        ClassroomName = _loadedClassroom.Name;
        // Subject must be set before the context text is built, because BuildClassroomContextText
        // reads this property rather than the classroom's subject id.
        Subject = ResolveSubjectDisplayName(_loadedClassroom.SubjectId);
        GradeLevel = _loadedClassroom.GradeLevel ?? "";
        InstitutionType = _loadedClassroom.InstitutionType ?? "";
        PerformanceLevel = _loadedClassroom.PerformanceLevel ?? "";
        ClassroomContextText = BuildClassroomContextText(_loadedClassroom);
    }

    /// <summary>
    /// Joins the non-blank parts with " | ". For example subject "Math", grade "7" and term "Term
    /// 1" with the other parts blank give "Math | 7 | Term 1".
    /// </summary>
    private string BuildClassroomContextText(ClassroomModel classroom)
    {
        var parts = new[]
        {
            Subject,
            classroom.GradeLevel,
            classroom.SchoolYear,
            classroom.Term,
            classroom.InstitutionType,
            classroom.PerformanceLevel
        };
        return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Falls back to the raw subject id when no subject record is found, so the display shows the
    /// id rather than nothing.
    /// </summary>
    private string ResolveSubjectDisplayName(string? subjectId)
    {
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    private string ResolveDefaultSchoolYear()
    {
        return _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
    }

    /// <summary>
    /// Writes the evaluation's context to the first user profile, if one exists. A blank classroom
    /// keeps the previous LastClassroomId, while a blank sequence clears LastSequenceId to null.
    /// </summary>
    private void PersistActiveContext(TeachingEvaluation evaluation)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(evaluation.ClassroomId))
        {
            profile.LastClassroomId = evaluation.ClassroomId;
        }

        profile.LastSequenceId = string.IsNullOrWhiteSpace(evaluation.SequenceId)
            ? null
            : evaluation.SequenceId;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    /// <summary>
    /// Sets only the non-blank classroom, sequence and worksheet on the shared context, leaving
    /// earlier values in place, and always marks this evaluation as active.
    /// </summary>
    private void ApplyActiveContext(TeachingEvaluation evaluation)
    {
        if (!string.IsNullOrWhiteSpace(evaluation.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(evaluation.ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(evaluation.SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(evaluation.SequenceId);
        }

        if (!string.IsNullOrWhiteSpace(evaluation.WorksheetId))
        {
            _activeTeachingContextService.SetActiveWorksheet(evaluation.WorksheetId);
        }

        _activeTeachingContextService.SetActiveEvaluation(evaluation.Id);
    }

    /// <summary>
    /// Same as ApplyActiveContext but reads the studio's current selections and does not set an
    /// active evaluation.
    /// </summary>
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

        if (!string.IsNullOrWhiteSpace(WorksheetId))
        {
            _activeTeachingContextService.SetActiveWorksheet(WorksheetId);
        }
    }

    /// <summary>
    /// The status depends only on whether the evaluation has any review content: "Draft" without
    /// it, "ReadyForReview" with it.
    /// </summary>
    private string ResolveStatus(string mode, TeachingEvaluation evaluation)
    {
        if (!HasReviewContent(evaluation))
        {
            return "Draft";
        }

        return "ReadyForReview";
    }

    /// <summary>
    /// The mode is normalized before comparison. Teaching material reviews count a material slot,
    /// material, worksheet, lesson or AI feedback as content; every other mode counts the student
    /// work slots, observations, notes and feedback texts.
    /// </summary>
    private static bool HasReviewContent(TeachingEvaluation evaluation)
    {
        if (EvaluationModes.Normalize(evaluation.EvaluationMode) == "TeachingMaterialReview")
        {
            return
                !string.IsNullOrWhiteSpace(evaluation.TeachingMaterialContextItemId)
                || !string.IsNullOrWhiteSpace(evaluation.MaterialId)
                || !string.IsNullOrWhiteSpace(evaluation.WorksheetId)
                || !string.IsNullOrWhiteSpace(evaluation.LessonId)
                || !string.IsNullOrWhiteSpace(evaluation.AiFeedbackText);
        }

        return !string.IsNullOrWhiteSpace(evaluation.StudentWorkContextItemId)
            || !string.IsNullOrWhiteSpace(evaluation.AssignmentContextItemId)
            || !string.IsNullOrWhiteSpace(evaluation.SolutionContextItemId)
            || !string.IsNullOrWhiteSpace(evaluation.EvaluationStandardsContextItemId)
            || !string.IsNullOrWhiteSpace(evaluation.ManualObservation)
            || !string.IsNullOrWhiteSpace(evaluation.TeacherNotes)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewedText)
            || !string.IsNullOrWhiteSpace(evaluation.Notes);
    }

    /// <summary>
    /// True when any student work, privacy pass or feedback field still holds data on the
    /// evaluation itself.
    /// </summary>
    private static bool HasLegacyStudentWorkState(TeachingEvaluation evaluation)
    {
        return !string.IsNullOrWhiteSpace(evaluation.StudentWorkContextItemId)
            || !string.IsNullOrWhiteSpace(evaluation.FilteredStudentText)
            || !string.IsNullOrWhiteSpace(evaluation.PrivacyPassReportId)
            || evaluation.PrivacyPassCompleted
            || !string.IsNullOrWhiteSpace(evaluation.PrivacyPassStatus)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewedText)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewStatus)
            || !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewerNote);
    }

    /// <summary>
    /// True when any material, worksheet or lesson is selected, the teaching material slot is
    /// filled, or an observation or note has been entered.
    /// </summary>
    private bool HasReviewableTeacherMaterialSelection()
    {
        return !string.IsNullOrWhiteSpace(MaterialId)
            || !string.IsNullOrWhiteSpace(WorksheetId)
            || !string.IsNullOrWhiteSpace(LessonId)
            || !string.IsNullOrWhiteSpace(TeachingMaterialSlot.ContextItemId)
            || !string.IsNullOrWhiteSpace(ManualObservation)
            || !string.IsNullOrWhiteSpace(TeacherNotes);
    }

    /// <summary>
    /// Parses the format written by BuildReviewFocus. For example "Clarity; Difficulty; Note: keep
    /// it short" gives the note "keep it short" and the values Clarity and Difficulty.
    /// </summary>
    private void LoadReviewFocus(string? reviewFocus)
    {
        ClearFocus();
        var value = reviewFocus ?? "";
        const string notePrefix = "Note:";
        // Everything after the first "Note:" becomes the note, and the trailing ";" before it is
        // trimmed so the last focus value stays clean.
        var noteIndex = value.IndexOf(notePrefix, StringComparison.OrdinalIgnoreCase);
        if (noteIndex >= 0)
        {
            ReviewFocusNote = value[(noteIndex + notePrefix.Length)..].Trim();
            value = value[..noteIndex].Trim().TrimEnd(';').Trim();
        }
        else
        {
            ReviewFocusNote = "";
        }

        var values = value
            .Split(
                [';'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A stored value that is one of ReviewFocusOptions wins; otherwise older checkbox values
        // are mapped, and the default is "General didactic quality". The backing field is set
        // directly, so its change is raised by hand on the next line.
        _selectedReviewFocus = ReviewFocusOptions.FirstOrDefault(option => values.Contains(option))
            ?? MapLegacyFocusToReviewFocus(values)
            ?? "General didactic quality";
        RaisePropertyChanged(nameof(SelectedReviewFocus));

        // The older checkbox flags are restored from the same value set with case-insensitive
        // matching.
        FocusClarity = values.Contains("Clarity");
        FocusDifficulty = values.Contains("Difficulty");
        FocusDifferentiation = values.Contains("Differentiation");
        FocusInstructions = values.Contains("Instructions");
        FocusAgeAppropriateness = values.Contains("Age appropriateness");
        FocusDidacticQuality = values.Contains("Didactic quality");
        FocusAlignment = values.Contains("Alignment with objective");
        FocusAccessibility = values.Contains("Accessibility / language support");
    }

    /// <summary>
    /// Produces "focus" or "focus; Note: note", the form LoadReviewFocus parses back; a blank focus
    /// is stored as "General didactic quality".
    /// </summary>
    private string BuildReviewFocus()
    {
        var focus = string.IsNullOrWhiteSpace(SelectedReviewFocus)
            ? "General didactic quality"
            : SelectedReviewFocus.Trim();
        var note = ReviewFocusNote.Trim();
        return string.IsNullOrWhiteSpace(note)
            ? focus
            : $"{focus}; Note: {note}";
    }

    /// <summary>
    /// Writes the checked flags in fixed order joined by "; ", for example "Clarity; Instructions";
    /// with none checked it returns an empty string.
    /// </summary>
    private string BuildLegacyReviewFocus()
    {
        var values = new[]
        {
            FocusClarity ? "Clarity" : "",
            FocusDifficulty ? "Difficulty" : "",
            FocusDifferentiation ? "Differentiation" : "",
            FocusInstructions ? "Instructions" : "",
            FocusAgeAppropriateness ? "Age appropriateness" : "",
            FocusDidacticQuality ? "Didactic quality" : "",
            FocusAlignment ? "Alignment with objective" : "",
            FocusAccessibility ? "Accessibility / language support" : ""
        };

        return string.Join("; ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Resets focus to its defaults through the property setters, so each change raises its own
    /// notification.
    /// </summary>
    private void ClearFocus()
    {
        SelectedReviewFocus = "General didactic quality";
        ReviewFocusNote = "";
        FocusClarity = false;
        FocusDifficulty = false;
        FocusDifferentiation = false;
        FocusInstructions = false;
        FocusAgeAppropriateness = false;
        FocusDidacticQuality = false;
        FocusAlignment = false;
        FocusAccessibility = false;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins. For example values holding both
    /// Difficulty and Differentiation map to "Language level / learner proficiency".
    /// </summary>
    private string? MapLegacyFocusToReviewFocus(ISet<string> values)
    {
        if (values.Contains("Alignment with objective")) return "Learning objective alignment";
        if (values.Contains("Accessibility / language support") || values.Contains("Difficulty")) return "Language level / learner proficiency";
        if (values.Contains("Instructions") || values.Contains("Clarity")) return "Clarity of instructions";
        if (values.Contains("Differentiation")) return "Differentiation and inclusion";
        if (values.Contains("Didactic quality") || values.Contains("Age appropriateness")) return "General didactic quality";
        return null;
    }

    /// <summary>
    /// Changes only the untouched default focus, and not during initialization or when a note
    /// exists, so a focus the teacher chose is kept.
    /// </summary>
    private void ApplyDefaultReviewFocusForCurrentTarget()
    {
        if (_isInitializing || !string.IsNullOrWhiteSpace(ReviewFocusNote))
        {
            return;
        }

        if (!string.Equals(SelectedReviewFocus, "General didactic quality", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A worksheet without a material gets "Worksheet structure"; a lesson gets "Lesson
        // coherence and timing" only when neither a material nor a worksheet is set.
        if (!string.IsNullOrWhiteSpace(WorksheetId) && string.IsNullOrWhiteSpace(MaterialId))
        {
            SelectedReviewFocus = "Worksheet structure";
            return;
        }

        if (!string.IsNullOrWhiteSpace(LessonId) && string.IsNullOrWhiteSpace(MaterialId) && string.IsNullOrWhiteSpace(WorksheetId))
        {
            SelectedReviewFocus = "Lesson coherence and timing";
        }
    }

    /// <summary>
    /// Compares by reference, so assigning the same option object raises nothing, while an equal
    /// but distinct object still raises. The caller's property name is supplied by
    /// CallerMemberName.
    /// </summary>
    private void SetSlotProperty(ref EvaluationSelectionOption? field, EvaluationSelectionOption? value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (ReferenceEquals(field, value))
        {
            return;
        }

        field = value;
        RaisePropertyChanged(propertyName);
    }

    /// <summary>
    /// Raises the teaching material feedback availability and improved copy readiness bindings
    /// together, since they depend on the same slot and result state.
    /// </summary>
    private void RaiseTeachingMaterialFeedbackStateChanged()
    {
        RaisePropertyChanged(nameof(CanGenerateTeachingMaterialFeedback));
        RaisePropertyChanged(nameof(CanApplyTeachingMaterialFeedback));
        RaisePropertyChanged(nameof(CanCopyTeachingMaterialReview));
        RaisePropertyChanged(nameof(ImprovedCopyReadinessText));
        RaisePropertyChanged(nameof(ImprovedCopyReadinessVisibility));
    }

    /// <summary>
    /// Raises every binding that depends on the current review target, then the teaching material
    /// feedback bindings as well.
    /// </summary>
    private void RaiseReviewTargetPropertiesChanged()
    {
        RaisePropertyChanged(nameof(HasReviewTarget));
        RaisePropertyChanged(nameof(ReviewTargetCanReview));
        RaisePropertyChanged(nameof(ReviewTargetSupportsImprovedCopy));
        RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
        RaisePropertyChanged(nameof(ImprovedCopyReadinessText));
        RaisePropertyChanged(nameof(ReviewTargetTypeDisplayText));
        RaisePropertyChanged(nameof(ReviewTargetEmptyVisibility));
        RaisePropertyChanged(nameof(ReviewTargetDetailVisibility));
        RaisePropertyChanged(nameof(ReviewTargetWarningVisibility));
        RaisePropertyChanged(nameof(ReviewTargetMetadataVisibility));
        RaisePropertyChanged(nameof(ReviewResultTargetHeaderText));
        RaisePropertyChanged(nameof(ReviewResultTargetHeaderVisibility));
        RaiseTeachingMaterialFeedbackStateChanged();
    }

    /// <summary>
    /// Raises all student feedback, extraction and privacy status bindings at once, since they
    /// share the selected student work state.
    /// </summary>
    private void RaiseStudentFeedbackStateChanged()
    {
        RaisePropertyChanged(nameof(CanRunPrivacyPass));
        RaisePropertyChanged(nameof(CanExtractText));
        RaisePropertyChanged(nameof(PrivacyPassStatusText));
        RaisePropertyChanged(nameof(PrivacyPassBadgeText));
        RaisePropertyChanged(nameof(TextExtractionStatusText));
        RaisePropertyChanged(nameof(TextExtractionBadgeText));
        RaisePropertyChanged(nameof(SelectedStudentWorkOriginalText));
        RaisePropertyChanged(nameof(CanGenerateStudentFeedbackDraft));
        RaisePropertyChanged(nameof(SelectedStudentWorkReviewState));
        RaisePropertyChanged(nameof(IsStudentFeedbackBusy));
        RaisePropertyChanged(nameof(StudentFeedbackBusyVisibility));
        RaisePropertyChanged(nameof(StudentFeedbackReadinessText));
        RaisePropertyChanged(nameof(StudentFeedbackStandardsStatusText));
        RaisePropertyChanged(nameof(StudentFeedbackStandardsStatusVisibility));
        RaisePropertyChanged(nameof(CanCopyStudentFeedbackDraft));
        RaisePropertyChanged(nameof(CanCopyDraftFeedback));
        RaisePropertyChanged(nameof(CanCopyReviewedFeedback));
        RaisePropertyChanged(nameof(CanOutputReviewedFeedback));
        RaisePropertyChanged(nameof(CanAcceptStudentFeedback));
        RaisePropertyChanged(nameof(CanRejectStudentFeedback));
        RaisePropertyChanged(nameof(CanResetReviewedFeedback));
        RaisePropertyChanged(nameof(HasStudentFeedbackDraft));
        RaisePropertyChanged(nameof(HasReviewedFeedback));
        RaisePropertyChanged(nameof(StudentFeedbackReviewStatusText));
        RaisePropertyChanged(nameof(StudentFeedbackDraftEmptyText));
        RaisePropertyChanged(nameof(ReviewedFeedbackEmptyText));
        RaisePropertyChanged(nameof(StudentFeedbackChipText));
        RaisePropertyChanged(nameof(CurrentStudentWorkStepText));
    }

    /// <summary>
    /// Raises the privacy pass bindings, then the text extraction and student feedback groups,
    /// which also depend on the selected student work.
    /// </summary>
    private void RaisePrivacyPassPropertiesChanged()
    {
        RaisePropertyChanged(nameof(CanRunPrivacyPass));
        RaisePropertyChanged(nameof(SelectedStudentWorkReviewState));
        RaisePropertyChanged(nameof(IsPrivacyPassBusy));
        RaisePropertyChanged(nameof(PrivacyPassStatusText));
        RaisePropertyChanged(nameof(PrivacyPassBadgeText));
        RaisePropertyChanged(nameof(PrivacyPassCompleted));
        RaisePropertyChanged(nameof(FilteredStudentTextVisibility));
        RaisePropertyChanged(nameof(ClearFilteredStudentTextVisibility));
        RaiseTextExtractionPropertiesChanged();
        RaiseStudentFeedbackStateChanged();
    }
}

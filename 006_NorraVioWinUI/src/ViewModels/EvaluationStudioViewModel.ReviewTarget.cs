/*
 * Keeps track of the one item a teaching-material review is aimed at, and fills the option lists
 * the studio's pickers show around it. Entry points include the navigation parameter, the Context
 * Manager selection, the manual picker, the drop zone and the current ids. Each one routes either
 * to a typed setter for a material, worksheet or lesson plan, or to the generic context-item
 * setter. Those setters write the id and name fields and then call SetReviewTargetCore, which
 * compares a "Type:Id" key from before and after and drops an earlier review result only when that
 * key changes. The option loaders narrow their lists by lesson, then sequence, then classroom, and
 * put an empty-id "none" entry first in every list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Applies at most one starting target, in this priority: context item id, then material,
    /// worksheet, lesson. For example, a parameter carrying both MaterialId and LessonId yields a
    /// Material target, and the lesson is ignored.
    /// </summary>
    private void ApplyInitialReviewTarget(EvaluationStudioNavigationParameter parameter)
    {
        if (!string.IsNullOrWhiteSpace(parameter.InitialReviewTargetContextItemId))
        {
            // Returns even when the context item cannot be found, so in that case the material,
            // worksheet and lesson ids are not tried.
            AssignContextItemIdToReviewTarget(parameter.InitialReviewTargetContextItemId, "ContextManager");
            return;
        }

        if (!string.IsNullOrWhiteSpace(parameter.MaterialId))
        {
            SetMaterialReviewTarget(parameter.MaterialId, "DirectEntry");
            return;
        }

        if (!string.IsNullOrWhiteSpace(parameter.WorksheetId))
        {
            SetWorksheetReviewTarget(parameter.WorksheetId, "DirectEntry");
            return;
        }

        if (!string.IsNullOrWhiteSpace(parameter.LessonId))
        {
            SetLessonPlanReviewTarget(parameter.LessonId, "DirectEntry");
        }
    }

    /// <summary>
    /// The loaders filter on the current SequenceId and LessonId properties, while the selections
    /// use the ids passed in here. Sequence options are rebuilt first and materials after
    /// worksheets, then students and the five context lists.
    /// </summary>
    private void LoadSelectionOptions(string sequenceId, string worksheetId, string? lessonId = null, string? materialId = null)
    {
        LoadSequenceOptions();
        SelectOption(SequenceOptions, sequenceId, option => SelectedSequenceOption = option);

        LoadLessonOptions();
        SelectOption(LessonOptions, lessonId, option => SelectedLessonOption = option);

        LoadWorksheetOptions();
        SelectOption(WorksheetOptions, worksheetId, option => SelectedWorksheetOption = option);

        LoadMaterialOptions();
        // A requested material can be missing from the filtered list because it is archived, falls
        // outside the 75-item cap or belongs to another scope. In that case it is fetched by id
        // and appended so it can still be selected.
        if (!string.IsNullOrWhiteSpace(materialId) && MaterialOptions.All(option => option.Id != materialId))
        {
            var selectedMaterial = _materialRepository.GetById(materialId);
            if (selectedMaterial is not null)
            {
                MaterialOptions.Add(CreateOption(
                    selectedMaterial.Id,
                    string.IsNullOrWhiteSpace(selectedMaterial.Title) ? "Untitled material" : selectedMaterial.Title));
            }
        }

        SelectOption(MaterialOptions, materialId, option => SelectedMaterialOption = option);

        LoadStudentOptions();
        LoadContextOptions();
    }

    /// <summary>
    /// With a classroom this lists that classroom's sequences; without one it lists only sequences
    /// that have no classroom id. The empty-id entry stands for a standalone review.
    /// </summary>
    private void LoadSequenceOptions()
    {
        SequenceOptions.Clear();
        SequenceOptions.Add(CreateOption("", "No sequence / standalone review"));

        var sequences = HasClassroom
            ? _sequenceRepository.GetByClassroomId(ClassroomId)
            : _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId));

        foreach (var sequence in sequences)
        {
            SequenceOptions.Add(CreateOption(
                sequence.Id,
                string.IsNullOrWhiteSpace(sequence.Title) ? "Untitled sequence" : sequence.Title));
        }
    }

    private void LoadWorksheetOptions()
    {
        WorksheetOptions.Clear();
        WorksheetOptions.Add(CreateOption("", "No worksheet selected"));

        // The nested conditional picks the narrowest filter that is set: lesson, then sequence,
        // then classroom, and otherwise only worksheets with no classroom. ToArray makes the last
        // branch fit the IReadOnlyList type.
        IReadOnlyList<TeachingWorksheet> worksheets = string.IsNullOrWhiteSpace(LessonId)
            ? string.IsNullOrWhiteSpace(SequenceId)
                ? HasClassroom
                    ? _worksheetRepository.GetByClassroomId(ClassroomId)
                    : _worksheetRepository.GetAll().Where(worksheet => string.IsNullOrWhiteSpace(worksheet.ClassroomId)).ToArray()
                : _worksheetRepository.GetBySequenceId(SequenceId)
            : _worksheetRepository.GetByLessonId(LessonId);

        foreach (var worksheet in worksheets)
        {
            WorksheetOptions.Add(CreateOption(
                worksheet.Id,
                string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title));
        }
    }

    private void LoadLessonOptions()
    {
        LessonOptions.Clear();
        LessonOptions.Add(CreateOption("", "No lesson plan selected"));

        var lessons = string.IsNullOrWhiteSpace(SequenceId)
            ? HasClassroom
                ? _lessonRepository.GetByClassroomId(ClassroomId)
                : _lessonRepository.GetAll().Where(lesson => string.IsNullOrWhiteSpace(lesson.ClassroomId))
            : _lessonRepository.GetBySequenceId(SequenceId);

        foreach (var lesson in lessons)
        {
            LessonOptions.Add(CreateOption(
                lesson.Id,
                string.IsNullOrWhiteSpace(lesson.Title) ? "Untitled lesson" : lesson.Title));
        }
    }

    private void LoadMaterialOptions()
    {
        MaterialOptions.Clear();
        MaterialOptions.Add(CreateOption("", "No material selected"));

        // Same filter order as worksheets, except that with no lesson, sequence or classroom it
        // takes the 50 most recent materials instead of unassigned ones.
        IReadOnlyList<Material> materials = string.IsNullOrWhiteSpace(LessonId)
            ? string.IsNullOrWhiteSpace(SequenceId)
                ? HasClassroom
                    ? _materialRepository.GetByClassroomId(ClassroomId)
                    : _materialRepository.GetRecent(50)
                : _materialRepository.GetBySequenceId(SequenceId)
            : _materialRepository.GetByLessonId(LessonId);

        // Archived materials are skipped and at most 75 are listed. For example, if GetRecent
        // returns 50 items of which 5 are archived, 45 options follow the "none" entry.
        foreach (var material in materials.Where(material => !material.IsArchived).Take(75))
        {
            MaterialOptions.Add(CreateOption(
                material.Id,
                string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title));
        }
    }

    /// <summary>
    /// Without a classroom the list holds only the "none" entry, and that entry is selected.
    /// </summary>
    private void LoadStudentOptions()
    {
        StudentOptions.Clear();
        StudentOptions.Add(CreateOption("", "No student selected"));

        if (!HasClassroom)
        {
            SelectOption(StudentOptions, "", option => SelectedStudentOption = option);
            return;
        }

        foreach (var student in _studentProfileRepository.GetByClassroomId(ClassroomId))
        {
            // Secondary text is the alias when one is present, otherwise the display name, which
            // may itself be blank.
            StudentOptions.Add(new EvaluationSelectionOption
            {
                Id = student.Id,
                DisplayText = string.IsNullOrWhiteSpace(student.DisplayName)
                    ? "Unnamed student"
                    : student.DisplayName,
                SecondaryText = string.IsNullOrWhiteSpace(student.StudentAlias)
                    ? student.DisplayName
                    : student.StudentAlias
            });
        }
    }

    private void LoadContextOptions()
    {
        LoadContextOptionsForRubric(AssignmentContextOptions, AssignmentRubric, SelectedAssignmentContextItemId);
        LoadContextOptionsForRubric(SolutionContextOptions, SolutionRubric, SelectedSolutionContextItemId);
        LoadContextOptionsForRubric(StandardsContextOptions, StandardsRubric, SelectedStandardsContextItemId);
        LoadContextOptionsForRubric(StudentWorkContextOptions, StudentWorkRubric, SelectedStudentWorkContextItemId);
        LoadContextOptionsForRubric(TeachingMaterialContextOptions, TeachingMaterialRubric, SelectedTeachingMaterialContextItemId);
    }

    /// <summary>
    /// Lists non-workspace context items whose RubricKey matches the rubric case-insensitively,
    /// most recently updated first. The empty entry's label lowercases the rubric, so a rubric
    /// "Assignment" would read "No assignment selected".
    /// </summary>
    private void LoadContextOptionsForRubric(ObservableCollection<EvaluationSelectionOption> options, string rubric, string selectedId)
    {
        options.Clear();
        options.Add(CreateOption("", $"No {rubric.ToLowerInvariant()} selected"));

        foreach (var item in _contextItemRepository.GetAllNonWorkspace()
                     .Where(item => string.Equals(item.RubricKey, rubric, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(item => item.UpdatedAt))
        {
            options.Add(CreateOption(item.Id, item.DisplayName, item.DescriptionLine1));
        }

        // Keeps a stored selection visible: an id that no longer matches any listed item gets a
        // placeholder entry instead of being dropped.
        if (!string.IsNullOrWhiteSpace(selectedId) && options.All(option => option.Id != selectedId))
        {
            options.Add(CreateOption(selectedId, "Previously selected context item"));
        }
    }

    /// <summary>
    /// Picks files scoped to the slot's rubric and registers every picked item with the Context
    /// Manager, but assigns only the first to the slot. The context lists are then rebuilt so the
    /// new items appear. An empty pick only sets status text.
    /// </summary>
    private async System.Threading.Tasks.Task ImportFileForSlotAsync(string slotKey)
    {
        var slot = GetSlot(slotKey);
        var items = await _fileIntakeService.PickFilesForContextAsync(CreateContextTargetForSlot(slotKey));
        if (items.Count == 0)
        {
            StatusText = "No file selected.";
            return;
        }

        foreach (var item in items)
        {
            _contextManagerViewModel.RegisterContextItem(item);
        }

        AssignContextItemToSlot(slotKey, items[0]);
        LoadContextOptions();
        StatusText = $"File assigned to {slot.DisplayName}.";
    }

    /// <summary>
    /// The key lowercases the rubric and turns spaces into hyphens, so a rubric "Student Work"
    /// gives "evaluation-student-work".
    /// </summary>
    public ContextAddTarget CreateContextTargetForSlot(string slotKey)
    {
        var rubric = ResolveRubricForSlot(slotKey);
        return new ContextAddTarget
        {
            Key = $"evaluation-{rubric.Replace(' ', '-').ToLowerInvariant()}",
            DisplayName = $"Evaluation > {rubric}",
            ScopeKind = ContextScopeKind.Evaluation,
            RubricKey = rubric
        };
    }

    /// <summary>
    /// Merges the Context Manager's current items with the repository's non-workspace items and
    /// removes duplicate ids case-insensitively, keeping a workspace-scoped copy when one exists.
    /// The result lists workspace items first, then evaluation-scoped items, then the rest, with
    /// the newest first within each group.
    /// </summary>
    public IReadOnlyList<ContextItem> GetContextItemsForPicker()
    {
        IReadOnlyList<ContextItem> currentItems = _contextManagerViewModel.GetCurrentItems();
        List<ContextItem> allItems = _contextItemRepository.GetAllNonWorkspace();

        return currentItems
            .Concat(allItems)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.ScopeKind == ContextScopeKind.Workspace).First())
            .OrderByDescending(item => item.ScopeKind == ContextScopeKind.Workspace)
            .ThenByDescending(item => item.ScopeKind == ContextScopeKind.Evaluation)
            .ThenByDescending(item => item.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Works only from the Context Manager's current selection; with none, it sets status text and
    /// leaves the target unchanged.
    /// </summary>
    public void UseSelectedContextAsReviewTarget()
    {
        var item = _contextManagerViewModel.SelectedItem;
        if (item is null)
        {
            StatusText = "Select a Context Manager item first.";
            return;
        }

        SetReviewTargetFromContextItem(item, "ContextManager");
    }

    public void AssignContextItemToReviewTarget(ContextItem item, string source = "ManualPicker")
    {
        SetReviewTargetFromContextItem(item, source);
    }

    /// <summary>
    /// Returns false when the id cannot be found. Otherwise it returns HasReviewTarget after the
    /// attempt, which reflects whatever target is current, so a refused item still returns true if
    /// an earlier target remains.
    /// </summary>
    public bool AssignContextItemIdToReviewTarget(string contextItemId, string source = "DropZone")
    {
        var item = FindContextItem(contextItemId);
        if (item is null)
        {
            StatusText = "The dropped Context item is no longer available.";
            return false;
        }

        SetReviewTargetFromContextItem(item, source);
        return HasReviewTarget;
    }

    /// <summary>
    /// Resets the material, worksheet and lesson ids, names and slot, and sets the target type and
    /// source to "None". SequenceId and ClassroomId are left as they are. Any earlier review result
    /// is cleared before the change notifications are raised.
    /// </summary>
    public void ClearReviewTarget()
    {
        MaterialId = "";
        WorksheetId = "";
        LessonId = "";
        MaterialName = "No material";
        WorksheetName = "No worksheet";
        LessonName = "No lesson";
        TeachingMaterialSlot.Clear();
        SyncLegacySelectedOption("TeachingMaterial", "");
        ReviewTargetType = "None";
        ReviewTargetId = "";
        ReviewTargetTitle = "";
        ReviewTargetScope = "";
        ReviewTargetSubtitle = "";
        ReviewTargetIsMetadataOnly = false;
        ReviewTargetWarning = "";
        ReviewTargetSource = "None";
        ClearTeachingMaterialReviewResultForTargetChange();
        RaiseReviewTargetPropertiesChanged();
        StatusText = "Review target cleared.";
    }

    /// <summary>
    /// Navigation exists only for the three typed targets; Note and ContextItem targets get a
    /// status message instead.
    /// </summary>
    public void OpenReviewTarget()
    {
        if (!HasReviewTarget)
        {
            StatusText = "Select one review target first.";
            return;
        }

        switch (ReviewTargetType)
        {
            case "Material":
                _navigationService.NavigateToMaterialWizardForMaterial(ReviewTargetId);
                break;
            case "Worksheet":
                _navigationService.NavigateToEditWorksheet(ReviewTargetId);
                break;
            case "LessonPlan":
                _navigationService.NavigateToLessonStudio(new LessonStudioNavigationParameter
                {
                    LessonId = ReviewTargetId
                });
                break;
            default:
                StatusText = "Open target is available for Material, Worksheet, and Lesson Plan targets. Notes and files can be opened from Context Manager.";
                break;
        }
    }

    /// <summary>
    /// Clears the worksheet, lesson and teaching-material slot so that only the material is
    /// targeted. Unlike the worksheet setter, it leaves ClassroomId and SequenceId unchanged.
    /// </summary>
    public void SetMaterialReviewTarget(string materialId, string source = "DirectEntry")
    {
        var material = _materialRepository.GetById(materialId);
        if (material is null)
        {
            StatusText = "Selected material is no longer available.";
            return;
        }

        MaterialId = material.Id;
        WorksheetId = "";
        LessonId = "";
        MaterialName = string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title;
        WorksheetName = "No worksheet";
        LessonName = "No lesson";
        TeachingMaterialSlot.Clear();
        SyncLegacySelectedOption("TeachingMaterial", "");

        // The subtitle takes the first non-empty of studio material type, the MaterialType enum
        // text, subject text and subject id. The warning field reports whether a solution part
        // exists.
        SetReviewTargetCore(
            "Material",
            material.Id,
            MaterialName,
            ResolveScopeText(material.ClassroomId, material.SequenceId, material.LessonId),
            FirstNonEmpty(new[] { material.StudioMaterialType, material.MaterialType.ToString(), material.SubjectText, material.SubjectId }),
            metadataOnly: false,
            warning: ResolveSolutionAvailabilityWarningForMaterial(material.Id),
            source);
        // Set after the core call, so it overrides any focus chosen for the previous target.
        SelectedReviewFocus = "General didactic quality";
    }

    /// <summary>
    /// Besides the worksheet id, this adopts the worksheet's classroom (reloading that classroom
    /// context), sequence and lesson. LessonId therefore ends up as the worksheet's lesson rather
    /// than empty.
    /// </summary>
    public void SetWorksheetReviewTarget(string worksheetId, string source = "DirectEntry")
    {
        var worksheet = _worksheetRepository.GetById(worksheetId);
        if (worksheet is null)
        {
            StatusText = "Selected worksheet is no longer available.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(worksheet.ClassroomId))
        {
            ClassroomId = worksheet.ClassroomId;
            LoadClassroomContext(ClassroomId);
        }

        SequenceId = worksheet.SequenceId ?? "";
        LessonId = worksheet.LessonId ?? "";
        MaterialId = "";
        WorksheetId = worksheet.Id;
        MaterialName = "No material";
        WorksheetName = string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title;
        LessonName = "No lesson";
        TeachingMaterialSlot.Clear();
        SyncLegacySelectedOption("TeachingMaterial", "");

        var sections = _worksheetSectionRepository.GetByWorksheetId(worksheet.Id);
        // The subtitle reads, for example, "Worksheet | Sections: 3" when the worksheet has no
        // type and 3 saved sections. Zero sections adds a warning.
        SetReviewTargetCore(
            "Worksheet",
            worksheet.Id,
            WorksheetName,
            ResolveScopeText(worksheet.ClassroomId, worksheet.SequenceId, worksheet.LessonId),
            $"{FirstNonEmpty(new[] { worksheet.WorksheetType, "Worksheet" })} | Sections: {sections.Count}",
            metadataOnly: false,
            warning: sections.Count == 0 ? "Worksheet has no saved sections yet." : "",
            source);
        SelectedReviewFocus = "Worksheet structure";
    }

    public void SetLessonPlanReviewTarget(string lessonId, string source = "DirectEntry")
    {
        // When the lookup fails, only the status text changes and the previous target stays.
        var lesson = _lessonRepository.GetById(lessonId);
        if (lesson is null)
        {
            StatusText = "Selected lesson plan is no longer available.";
            return;
        }

        MaterialId = "";
        WorksheetId = "";
        LessonId = lesson.Id;
        MaterialName = "No material";
        WorksheetName = "No worksheet";
        LessonName = string.IsNullOrWhiteSpace(lesson.Title) ? "Untitled lesson" : lesson.Title;
        TeachingMaterialSlot.Clear();
        SyncLegacySelectedOption("TeachingMaterial", "");

        var phases = _lessonPlanItemRepository.GetByLessonId(lesson.Id);
        // Passes the lesson's own id as lessonId, so the scope text ends with this lesson's title.
        // Zero phase rows adds a warning.
        SetReviewTargetCore(
            "LessonPlan",
            lesson.Id,
            LessonName,
            ResolveScopeText(lesson.ClassroomId, lesson.SequenceId, lesson.Id),
            $"Lesson plan | Phases: {phases.Count}",
            metadataOnly: false,
            warning: phases.Count == 0 ? "Lesson plan has no phase rows yet." : "",
            source);
        SelectedReviewFocus = "Lesson coherence and timing";
    }

    /// <summary>
    /// Student work is refused before anything else. Material, worksheet and lesson items become
    /// typed targets when an entity id resolves. Documents and notes go straight to the generic
    /// setter.
    /// </summary>
    private void SetReviewTargetFromContextItem(ContextItem item, string source)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            StatusText = "Student work cannot be reviewed here. Use Student Work Review with Privacy Pass.";
            return;
        }

        switch (item.SourceKind)
        {
            case ContextSourceKind.TeacherMaterial:
                var materialId = ResolveContextEntityId(item, "material-");
                if (!string.IsNullOrWhiteSpace(materialId))
                {
                    // If the resolved id has no repository record, the typed setter only sets
                    // status text; there is no fallback to a generic context-item target.
                    SetMaterialReviewTarget(materialId, source);
                    return;
                }
                break;
            case ContextSourceKind.Worksheet:
                var worksheetId = ResolveContextEntityId(item, "worksheet-");
                if (!string.IsNullOrWhiteSpace(worksheetId))
                {
                    SetWorksheetReviewTarget(worksheetId, source);
                    return;
                }
                break;
            case ContextSourceKind.Lesson:
                var lessonId = ResolveContextEntityId(item, "lesson-");
                if (!string.IsNullOrWhiteSpace(lessonId))
                {
                    SetLessonPlanReviewTarget(lessonId, source);
                    return;
                }
                break;
            case ContextSourceKind.ExternalDocument:
            case ContextSourceKind.Note:
                SetContextItemReviewTarget(item, source);
                return;
        }

        // After the switch, only typed kinds whose id did not resolve, or other known kinds, reach
        // here. Unknown kinds are rejected and the rest become generic context-item targets.
        if (item.SourceKind == ContextSourceKind.Unknown)
        {
            StatusText = "This Context item type cannot be reviewed as teaching material.";
            return;
        }

        SetContextItemReviewTarget(item, source);
    }

    /// <summary>
    /// Clears the typed ids, puts the item into the teaching-material slot and syncs the older
    /// selected option. Only notes get the "Note" type; every other item is "ContextItem".
    /// </summary>
    private void SetContextItemReviewTarget(ContextItem item, string source)
    {
        MaterialId = "";
        WorksheetId = "";
        LessonId = "";
        MaterialName = "No material";
        WorksheetName = "No worksheet";
        LessonName = "No lesson";
        TeachingMaterialSlot.Assign(item.Id, item.DisplayName, ResolveSourceLabel(item), item.MainStatusText);
        SyncLegacySelectedOption("TeachingMaterial", item.Id);

        var targetType = item.SourceKind == ContextSourceKind.Note ? "Note" : "ContextItem";
        // Scope falls back from DescriptionLine2 to the scope badge, and the subtitle falls back
        // from the file type label to the source label. Metadata-only items carry a warning that
        // the review will state the limitation.
        SetReviewTargetCore(
            targetType,
            item.Id,
            item.DisplayName,
            FirstNonEmpty(new[] { item.DescriptionLine2, item.ScopeBadgeText }),
            FirstNonEmpty(new[] { item.FileTypeLabel, ResolveSourceLabel(item) }),
            item.IsMetadataOnly,
            item.IsMetadataOnly ? "Metadata-only target: content is unavailable; review will state this limitation." : "",
            source);
    }

    /// <summary>
    /// The old key is captured before any field is written, so the comparison below can detect a
    /// change.
    /// </summary>
    private void SetReviewTargetCore(
        string targetType,
        string targetId,
        string title,
        string scope,
        string subtitle,
        bool metadataOnly,
        string warning,
        string source)
    {
        var previousTargetKey = BuildReviewTargetKey();

        ReviewTargetType = targetType;
        ReviewTargetId = targetId;
        // A blank title becomes "Untitled target"; otherwise surrounding whitespace is trimmed.
        ReviewTargetTitle = string.IsNullOrWhiteSpace(title) ? "Untitled target" : title.Trim();
        ReviewTargetScope = scope;
        ReviewTargetSubtitle = subtitle;
        ReviewTargetIsMetadataOnly = metadataOnly;
        ReviewTargetWarning = warning;
        ReviewTargetSource = source;
        RaiseReviewTargetPropertiesChanged();

        // Choosing the same target again keeps the existing result. For example, "Material:abc"
        // followed by "material:ABC" compares equal case-insensitively, so nothing is cleared.
        if (!string.Equals(previousTargetKey, BuildReviewTargetKey(), StringComparison.OrdinalIgnoreCase))
        {
            ClearTeachingMaterialReviewResultForTargetChange();
        }

        StatusText = $"{ReviewTargetTypeDisplayText} review target selected.";
    }

    /// <summary>
    /// For example, "Worksheet:42". ClearReviewTarget produces "None:" the same way.
    /// </summary>
    private string BuildReviewTargetKey()
    {
        return ReviewTargetType + ":" + ReviewTargetId;
    }

    /// <summary>
    /// Does nothing while the view model is initializing, so a result loaded with the starting
    /// target survives.
    /// </summary>
    private void ClearTeachingMaterialReviewResultForTargetChange()
    {
        if (_isInitializing)
        {
            return;
        }

        // With no feedback, parse status or debug snapshot there is nothing to discard. Only the
        // result key is reset and notifications are raised, with no status message. The prompt
        // preview is not part of this check.
        if (string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText) &&
            string.IsNullOrWhiteSpace(TeachingMaterialReviewParseStatus) &&
            LastTeachingMaterialReviewDebugSnapshot is null)
        {
            _reviewResultTargetKey = "";
            RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
            RaiseTeachingMaterialFeedbackStateChanged();
            return;
        }

        // Clears the feedback, parse status, prompt preview and snapshot together, then tells the
        // user to generate a new review.
        TeachingMaterialFeedbackText = "";
        TeachingMaterialReviewParseStatus = "";
        TeachingMaterialReviewPromptPreviewText = "";
        LastTeachingMaterialReviewDebugSnapshot = null;
        _reviewResultTargetKey = "";
        RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
        RaiseTeachingMaterialFeedbackStateChanged();
        TeachingMaterialFeedbackStatusText = "Review target changed. Generate a new review for the selected target.";
    }

    /// <summary>
    /// An item whose id lacks the prefix uses ScopeId when that is set. A prefixed id wins over
    /// ScopeId and is stripped: "worksheet-42" with prefix "worksheet-" gives "42". An unprefixed
    /// id with no ScopeId gives "", which callers treat as unresolved.
    /// </summary>
    private string ResolveContextEntityId(ContextItem item, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(item.ScopeId) &&
            !item.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return item.ScopeId;
        }

        return item.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? item.Id[prefix.Length..]
            : item.ScopeId ?? "";
    }

    /// <summary>
    /// Joins classroom name, sequence title and lesson title with " / ", using a generic label when
    /// a lookup fails. For example, a found classroom "7B" plus a missing sequence record gives "7B
    /// / Sequence". With no ids at all it returns "Workspace / standalone".
    /// </summary>
    private string ResolveScopeText(string classroomId, string? sequenceId, string? lessonId)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(classroomId))
        {
            parts.Add(_classroomRepository.GetById(classroomId)?.Name ?? "Classroom");
        }

        if (!string.IsNullOrWhiteSpace(sequenceId))
        {
            parts.Add(_sequenceRepository.GetById(sequenceId)?.Title ?? "Sequence");
        }

        if (!string.IsNullOrWhiteSpace(lessonId))
        {
            parts.Add(_lessonRepository.GetById(lessonId)?.Title ?? "Lesson");
        }

        return parts.Count == 0 ? "Workspace / standalone" : string.Join(" / ", parts);
    }

    private string ResolveSolutionAvailabilityWarningForMaterial(string materialId)
    {
        // A part counts only if its kind equals SolutionRubric case-insensitively and its content
        // is not blank.
        var hasSolutionPart = _materialPartRepository.GetByMaterialId(materialId)
            .Any(part => string.Equals(part.PartKind, SolutionRubric, StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(part.Content));

        return hasSolutionPart ? "Solution available: yes" : "Solution available: no explicit solution part found.";
    }

    /// <summary>
    /// Rebuilds the target from the ids already held, trying material, worksheet, lesson, then the
    /// slot's context item. This is a different order from ApplyInitialReviewTarget, which tries
    /// the context item first. With nothing set, or a slot item that cannot be found, the target
    /// stays as it was.
    /// </summary>
    private void ResolveReviewTargetFromCurrentState(string source)
    {
        if (!string.IsNullOrWhiteSpace(MaterialId))
        {
            SetMaterialReviewTarget(MaterialId, source);
            return;
        }

        if (!string.IsNullOrWhiteSpace(WorksheetId))
        {
            SetWorksheetReviewTarget(WorksheetId, source);
            return;
        }

        if (!string.IsNullOrWhiteSpace(LessonId))
        {
            SetLessonPlanReviewTarget(LessonId, source);
            return;
        }

        if (!string.IsNullOrWhiteSpace(TeachingMaterialSlot.ContextItemId))
        {
            var item = FindContextItem(TeachingMaterialSlot.ContextItemId);
            if (item is not null)
            {
                SetContextItemReviewTarget(item, source);
            }
        }
    }
}

/*
 * Manages the teaching context of the material wizard: the classroom, sequence and lesson a
 * material belongs to, and loading saved materials for editing or copying. LoadContextAsync
 * resolves the IDs from the navigation parameter, the active teaching context service and the user
 * profile, applies the classroom, then rebuilds the sequence options, which in turn select the
 * lesson. The sequence and lesson lists are rebuilt with a standalone entry first and can gain a
 * draft entry for an ID the repositories do not list. The learning objective is inherited from the
 * selected lesson or sequence, but only overwritten while the user has not changed it. When the
 * review-guided revision flag is set, loading a material prepares a revision draft, and
 * ApplyReviewGuidedRevisionRequestParameters adds the original material and its linked sources to
 * the AI request.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Saves the material and optionally navigates back to Lesson Studio, returning true only when
    /// the save succeeded and either no return was requested or the navigation succeeded.
    /// </summary>
    public async Task<bool> SaveAndReturnAsync()
    {
        var result = await SaveMaterialAsync();
        // A failed activity attachment returns false straight away, leaving whatever status text
        // the save produced in place.
        if (_activityAttachmentFailed)
        {
            return false;
        }

        // A blank result from SaveMaterialAsync is treated as a failed save.
        if (string.IsNullOrWhiteSpace(result))
        {
            StatusText = "Material could not be saved.";
            return false;
        }

        // Without a lesson return target the save alone counts as success; ReturnTo is compared
        // case-insensitively, so "Lesson" also navigates.
        if (!CanSaveAndReturn || !string.Equals(ReturnTo, "lesson", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Navigation needs both the service and a lesson ID; the material is already saved at this
        // point, so only the return is reported as failed.
        if (_navigationService is null || string.IsNullOrWhiteSpace(ReturnLessonId))
        {
            StatusText = "Material saved, but returning to lesson failed.";
            SaveStatusText = "Material saved, but returning to lesson failed.";
            return false;
        }

        SaveStatusText = "Material saved. Returning to lesson...";
        StatusText = "Returning to lesson...";
        var returned = _navigationService.NavigateToLessonStudio(new LessonStudioNavigationParameter
        {
            LessonId = ReturnLessonId,
            ClassroomId = ReturnClassroomId,
            SequenceId = ReturnSequenceId
        });
        // On a failed navigation the user stays on the page with the failure text, and false is
        // passed on to the caller.
        if (!returned)
        {
            StatusText = "Material saved, but returning to lesson failed.";
            SaveStatusText = "Material saved, but returning to lesson failed.";
        }

        return returned;
    }

    /// <summary>
    /// Clearing the suggestions after a choice stops the list from being offered again for the
    /// accepted value.
    /// </summary>
    public void SelectSubject(string subject)
    {
        Subject = subject;
        SubjectSuggestions.Clear();
    }

    /// <summary>
    /// Rebuilds the suggestion list by case-insensitive substring match, keeping at most the first
    /// 8 hits in the order of _allSubjectSuggestions; for example "mat" matches "Mathematics".
    /// Whitespace-only input leaves the list empty.
    /// </summary>
    public void UpdateSubjectSuggestions(string subjectText)
    {
        SubjectSuggestions.Clear();
        var query = subjectText.Trim();
        if (query.Length == 0)
        {
            return;
        }

        foreach (var subject in _allSubjectSuggestions
            .Where(subject => subject.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8))
        {
            SubjectSuggestions.Add(subject);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Every path, including a thrown exception,
    /// ends in LoadSequenceOptions so the option lists are rebuilt even when no usable classroom is
    /// found.
    /// </summary>
    public Task LoadContextAsync(MaterialWizardNavigationParameter? parameter = null)
    {
        try
        {
            var (classroomId, requestedSequenceId, requestedLessonId) = ResolveInitialTeachingContext(parameter);
            // The classroom context is applied before LoadSequenceOptions because that method
            // reads SelectedClassroomId to choose which sequences to list.
            if (string.IsNullOrWhiteSpace(classroomId))
            {
                ApplyNoActiveClassroomContext();
                LoadSequenceOptions(requestedSequenceId, requestedLessonId);
                return Task.CompletedTask;
            }

            var classroom = _classroomRepository?.GetById(classroomId);
            // An archived classroom is handled the same way as a missing one.
            if (classroom is null || classroom.IsArchived)
            {
                ApplyNoActiveClassroomContext();
                LoadSequenceOptions(requestedSequenceId, requestedLessonId);
                return Task.CompletedTask;
            }

            ApplyActiveClassroomContext(classroom);
            LoadSequenceOptions(requestedSequenceId, requestedLessonId);
        }
        catch
        {
            // Any exception falls back to the no-classroom state and uses the raw parameter IDs,
            // skipping the fallbacks from the active context and profile.
            ApplyNoActiveClassroomContext();
            LoadSequenceOptions(parameter?.SequenceId, parameter?.LessonId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves classroom, sequence and lesson IDs. Each ID comes from the navigation parameter
    /// first, then the active teaching context service, then, for classroom and sequence only, the
    /// profile's last values. A stored lesson or sequence can then fill in or override its parent
    /// IDs, though never one given explicitly in the parameter.
    /// </summary>
    private (string? ClassroomId, string? SequenceId, string? LessonId) ResolveInitialTeachingContext(
        MaterialWizardNavigationParameter? parameter)
    {
        var hasExplicitClassroomContext = !string.IsNullOrWhiteSpace(parameter?.ClassroomId);
        var hasExplicitSequenceContext = !string.IsNullOrWhiteSpace(parameter?.SequenceId);
        var hasExplicitLessonContext = !string.IsNullOrWhiteSpace(parameter?.LessonId);
        var profile = _userProfileRepository?.GetFirst();
        var classroomId = FirstNonEmpty(
            parameter?.ClassroomId,
            _activeTeachingContextService?.ActiveClassroomId,
            profile?.LastClassroomId);
        var sequenceId = FirstNonEmpty(
            parameter?.SequenceId,
            _activeTeachingContextService?.ActiveSequenceId,
            profile?.LastSequenceId);
        var lessonId = FirstNonEmpty(
            parameter?.LessonId,
            _activeTeachingContextService?.ActiveLessonId);

        var lesson = string.IsNullOrWhiteSpace(lessonId) ? null : _lessonRepository?.GetById(lessonId);
        if (lesson is not null)
        {
            // A lesson given explicitly decides its own sequence, even when it has none. Example:
            // the parameter names only lesson L1, the active context has sequence S9, and L1
            // belongs to S2, so S2 is used.
            if (!hasExplicitSequenceContext && hasExplicitLessonContext)
            {
                sequenceId = lesson.SequenceId ?? "";
            }
            else if (!hasExplicitSequenceContext && string.IsNullOrWhiteSpace(sequenceId) && !string.IsNullOrWhiteSpace(lesson.SequenceId))
            {
                sequenceId = lesson.SequenceId;
            }

            if (!hasExplicitClassroomContext && hasExplicitLessonContext)
            {
                classroomId = lesson.ClassroomId ?? "";
            }
            else if (!hasExplicitClassroomContext && string.IsNullOrWhiteSpace(classroomId) && !string.IsNullOrWhiteSpace(lesson.ClassroomId))
            {
                classroomId = lesson.ClassroomId;
            }
        }
        else
        {
            // A lesson ID with no stored lesson is passed through NormalizeDraftContextId rather
            // than dropped, so it can later appear as a draft option.
            lessonId = NormalizeDraftContextId(lessonId);
        }

        var sequence = string.IsNullOrWhiteSpace(sequenceId) ? null : _sequenceRepository?.GetById(sequenceId);
        if (sequence is not null)
        {
            // The stored sequence's classroom wins when the sequence or lesson was explicit or no
            // classroom was resolved, but never over an explicit classroom parameter.
            if (!hasExplicitClassroomContext && (hasExplicitSequenceContext || hasExplicitLessonContext || string.IsNullOrWhiteSpace(classroomId)) && !string.IsNullOrWhiteSpace(sequence.ClassroomId))
            {
                classroomId = sequence.ClassroomId;
            }
        }
        else
        {
            sequenceId = NormalizeDraftContextId(sequenceId);
        }

        return (classroomId, sequenceId, lessonId);
    }

    /// <summary>
    /// Rebuilds the sequence list for SelectedClassroomId and selects preferredSequenceId, falling
    /// back to the standalone entry, whose empty Id stands for no sequence.
    /// </summary>
    private void LoadSequenceOptions(string? preferredSequenceId = null, string? preferredLessonId = null)
    {
        SequenceOptions.Clear();
        var standaloneOption = new SequenceSelectionItem
        {
            Id = "",
            DisplayName = "No sequence / standalone material",
            IsNoSequence = true
        };
        SequenceOptions.Add(standaloneOption);

        if (_sequenceRepository is not null && !string.IsNullOrWhiteSpace(SelectedClassroomId))
        {
            // Sequences are ordered by SortOrder, with ties broken by title, ignoring case.
            foreach (var sequence in _sequenceRepository.GetByClassroom(SelectedClassroomId)
                .OrderBy(sequence => sequence.SortOrder)
                .ThenBy(sequence => sequence.Title, StringComparer.OrdinalIgnoreCase))
            {
                SequenceOptions.Add(new SequenceSelectionItem
                {
                    Id = sequence.Id,
                    DisplayName = EmptyToDefault(sequence.Title, "Untitled sequence"),
                    LearningObjectives = sequence.GoalText,
                    SuccessCriteria = sequence.SuccessCriteria,
                    IsNoSequence = false
                });
            }
        }

        // The draft entry is added before selection so an ID for a sequence not yet stored can
        // still be matched instead of falling back to standalone.
        EnsureDraftSequenceOption(preferredSequenceId);
        SelectedSequenceOption = SequenceOptions
            .FirstOrDefault(option => !option.IsNoSequence && !string.IsNullOrWhiteSpace(preferredSequenceId) && string.Equals(option.Id, preferredSequenceId, StringComparison.OrdinalIgnoreCase))
            ?? standaloneOption;

        // The lesson is selected after the sequence because a draft lesson entry takes its
        // SequenceId from SelectedSequenceId.
        if (!string.IsNullOrWhiteSpace(preferredLessonId))
        {
            SelectLessonById(preferredLessonId);
        }
    }

    /// <summary>
    /// Rebuilds the lesson list for the current sequence, or for the classroom when no sequence is
    /// selected, and tries to keep the lesson that was selected before.
    /// </summary>
    private void LoadLessonOptions()
    {
        // Read before the list is cleared so the previous choice can be selected again in the
        // rebuilt list.
        var preferredLessonId = SelectedLessonId;
        LessonOptions.Clear();
        var standaloneOption = new LessonSelectionItem
        {
            Id = "",
            DisplayName = "No lesson / standalone material",
            IsNoLesson = true
        };
        LessonOptions.Add(standaloneOption);

        if (_lessonRepository is not null)
        {
            var lessons = Array.Empty<TeachingLesson>().AsEnumerable();
            // With a sequence selected, only its lessons are listed; otherwise only the
            // classroom's lessons without a sequence; with neither, only the standalone entry
            // remains.
            if (!string.IsNullOrWhiteSpace(SelectedSequenceId))
            {
                lessons = _lessonRepository.GetBySequenceId(SelectedSequenceId);
            }
            else if (!string.IsNullOrWhiteSpace(SelectedClassroomId))
            {
                lessons = _lessonRepository.GetByClassroomId(SelectedClassroomId)
                    .Where(lesson => string.IsNullOrWhiteSpace(lesson.SequenceId));
            }

            // Dated lessons come first, since false sorts before true, then by date ascending,
            // then by title; for example, lessons dated 3 May and 1 May and an undated one list as
            // 1 May, 3 May, undated.
            foreach (var lesson in lessons
                .OrderBy(lesson => !lesson.LessonDate.HasValue)
                .ThenBy(lesson => lesson.LessonDate)
                .ThenBy(lesson => lesson.Title, StringComparer.OrdinalIgnoreCase))
            {
                LessonOptions.Add(new LessonSelectionItem
                {
                    Id = lesson.Id,
                    DisplayName = FormatLessonDisplayName(lesson),
                    SequenceId = lesson.SequenceId,
                    LearningObjectives = lesson.LearningObjectives,
                    LessonDate = lesson.LessonDate,
                    IsNoLesson = false
                });
            }
        }

        EnsureDraftLessonOption(preferredLessonId);
        SelectedLessonOption = LessonOptions
            .FirstOrDefault(option => !option.IsNoLesson && !string.IsNullOrWhiteSpace(preferredLessonId) && string.Equals(option.Id, preferredLessonId, StringComparison.OrdinalIgnoreCase))
            ?? standaloneOption;
    }

    /// <summary>
    /// Selects the lesson with the given ID, case-insensitively, adding a draft entry first if
    /// needed, and falls back to the standalone entry when no match exists.
    /// </summary>
    private void SelectLessonById(string? lessonId)
    {
        EnsureDraftLessonOption(lessonId);
        var selected = LessonOptions.FirstOrDefault(option => !option.IsNoLesson && string.Equals(option.Id, lessonId, StringComparison.OrdinalIgnoreCase));
        selected ??= LessonOptions.FirstOrDefault(option => option.IsNoLesson);
        SelectedLessonOption = selected;
    }

    /// <summary>
    /// Same as SelectLessonById for sequences; a blank ID always lands on the standalone entry.
    /// </summary>
    private void SelectSequenceById(string? sequenceId)
    {
        EnsureDraftSequenceOption(sequenceId);
        var selected = SequenceOptions.FirstOrDefault(option => !option.IsNoSequence && !string.IsNullOrWhiteSpace(sequenceId) && string.Equals(option.Id, sequenceId, StringComparison.OrdinalIgnoreCase));
        selected ??= SequenceOptions.FirstOrDefault(option => option.IsNoSequence);
        SelectedSequenceOption = selected;
    }

    /// <summary>
    /// Adds a placeholder entry for a sequence ID missing from the list so the selection can keep
    /// it. The duplicate check ignores case and also covers the standalone entry's empty Id.
    /// </summary>
    private void EnsureDraftSequenceOption(string? sequenceId)
    {
        var normalizedId = NormalizeDraftContextId(sequenceId);
        if (string.IsNullOrWhiteSpace(normalizedId) ||
            SequenceOptions.Any(option => string.Equals(option.Id, normalizedId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        SequenceOptions.Add(new SequenceSelectionItem
        {
            Id = normalizedId,
            DisplayName = "Draft sequence (unsaved)",
            IsNoSequence = false
        });
    }

    /// <summary>
    /// Lesson counterpart of EnsureDraftSequenceOption; the draft entry is tied to the currently
    /// selected sequence.
    /// </summary>
    private void EnsureDraftLessonOption(string? lessonId)
    {
        var normalizedId = NormalizeDraftContextId(lessonId);
        if (string.IsNullOrWhiteSpace(normalizedId) ||
            LessonOptions.Any(option => string.Equals(option.Id, normalizedId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        LessonOptions.Add(new LessonSelectionItem
        {
            Id = normalizedId,
            DisplayName = "Draft lesson (unsaved)",
            SequenceId = SelectedSequenceId,
            IsNoLesson = false
        });
    }

    /// <summary>
    /// Refreshes the source hint on every call, but replaces LearningObjective only when it is
    /// blank or still equals the last inherited value, compared ordinally. Example: after "Read
    /// maps" is inherited and the user types "Read maps well", a context change leaves the user's
    /// text alone.
    /// </summary>
    private void UpdateLearningObjectiveFromSelectedContext()
    {
        var inheritedObjective = GetSelectedContextLearningObjective();
        var sourceText = GetSelectedContextLearningObjectiveSourceText();
        LearningObjectiveSourceText = sourceText;

        var canReplaceAutomaticValue = string.IsNullOrWhiteSpace(LearningObjective) ||
            string.Equals(LearningObjective, _lastInheritedLearningObjective, StringComparison.Ordinal);
        if (!canReplaceAutomaticValue)
        {
            return;
        }

        ApplyInheritedLearningObjective(inheritedObjective);
    }

    /// <summary>
    /// Applies the context objective on request even over user edits; with nothing to inherit, the
    /// current objective is kept and only the messages change.
    /// </summary>
    public void UseSelectedContextLearningObjective()
    {
        var inheritedObjective = GetSelectedContextLearningObjective();
        if (string.IsNullOrWhiteSpace(inheritedObjective))
        {
            LearningObjectiveSourceText = "No learning objective inherited. You can enter one manually.";
            StatusText = "No context objective is available.";
            return;
        }

        ApplyInheritedLearningObjective(inheritedObjective);
        StatusText = "Context objective applied.";
    }

    /// <summary>
    /// Stores the inherited value first so UpdateLearningObjectiveFromSelectedContext can later
    /// tell an untouched objective from an edited one.
    /// </summary>
    private void ApplyInheritedLearningObjective(string inheritedObjective)
    {
        _lastInheritedLearningObjective = inheritedObjective;
        try
        {
            // The flag marks the assignment as automatic while it runs; the finally block resets
            // it even if the property setter throws.
            _isApplyingInheritedLearningObjective = true;
            LearningObjective = inheritedObjective;
        }
        finally
        {
            _isApplyingInheritedLearningObjective = false;
        }
    }

    /// <summary>
    /// The lesson's objectives take priority over the sequence's.
    /// </summary>
    private string GetSelectedContextLearningObjective()
    {
        return FirstNonEmpty(
            SelectedLessonOption?.LearningObjectives,
            SelectedSequenceOption?.LearningObjectives);
    }

    /// <summary>
    /// Uses the same lesson-then-sequence order as GetSelectedContextLearningObjective, so the hint
    /// names the source of the value actually applied.
    /// </summary>
    private string GetSelectedContextLearningObjectiveSourceText()
    {
        if (!string.IsNullOrWhiteSpace(SelectedLessonOption?.LearningObjectives))
        {
            return "Inherited from selected lesson. You may adjust it for this material.";
        }

        if (!string.IsNullOrWhiteSpace(SelectedSequenceOption?.LearningObjectives))
        {
            return "Inherited from selected sequence. You may adjust it for this material.";
        }

        return "No learning objective inherited. You can enter one manually.";
    }

    private void RefreshMaterialContextPreview()
    {
        // Without a context manager there is no preview to refresh.
        if (_contextManagerViewModel is null)
        {
            return;
        }

        _contextManagerViewModel.SetActivePage("material");
        _contextManagerViewModel.RefreshBundlePreview("MaterialDraft");
    }

    /// <summary>
    /// Opens a saved material as a new copy; saving then creates a separate material.
    /// </summary>
    public Task LoadSavedMaterialAsCopyAsync(string? materialId)
    {
        return LoadSavedMaterialAsync(materialId, openForEdit: false);
    }

    /// <summary>
    /// Fills the wizard from a stored material and its parts. With openForEdit the draft keeps the
    /// material's ID so saving updates it; otherwise the ID is cleared and the source remembered,
    /// so saving creates a new material.
    /// </summary>
    public Task LoadSavedMaterialAsync(string? materialId, bool openForEdit)
    {
        // Without a repository only the status messages change; the current draft is left as it
        // is.
        if (_materialRepository is null)
        {
            SaveStatusText = "Material storage is unavailable.";
            StatusText = "Saved material could not be loaded.";
            return Task.CompletedTask;
        }

        try
        {
            var material = _materialRepository.GetById(materialId);
            if (material is null)
            {
                // A missing material clears the draft and its recovery data, so stale content is
                // not shown as if it had loaded.
                ClearDraft(discardRecovery: true);
                SaveStatusText = "Saved material could not be found.";
                StatusText = "Saved material could not be found.";
                return Task.CompletedTask;
            }

            WizardId = "create-text";
            WizardTitle = openForEdit ? "Edit Material" : "Edit Material Copy";
            WizardDescription = openForEdit
                ? "Edit a saved material. Save updates this material; Save as Copy creates a separate material."
                : "Edit a saved material as a new reusable copy.";
            WizardExampleText = openForEdit
                ? "Adjust the saved material, then save changes or save a separate copy."
                : "Adjust the saved material, then save it as a new reusable copy.";
            UsesNumberOfItems = false;
            UsesSecondaryNumberOfItems = false;
            Topic = EmptyToDefault(material.Title, "Untitled material");
            // Priority: the studio type name, then the enum's name, then "Explanation".
            MaterialType = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Explanation");
            Length = FirstNonEmpty(material.Length, Length);
            Tone = FirstNonEmpty(material.Tone, Tone);
            var savedPointsPerAnswer = MaterialPointsPerAnswerMetadata.Read(material.MetadataJson);
            // NaN stands for no stored points-per-answer value.
            PointsPerAnswerInput = savedPointsPerAnswer.HasValue
                ? savedPointsPerAnswer.Value
                : double.NaN;
            RestoreSavedMaterialTeachingContext(material);
            ApplyLoadedMaterialContext(material);
            _activitySocialForm = _activityLinker?.ResolveSocialForm(material);
            // Set after the context steps so the saved objective wins over any objective they
            // applied. Clearing the last inherited value makes the saved text count as
            // user-entered, so later context changes will not overwrite it.
            if (!string.IsNullOrWhiteSpace(material.LearningObjective))
            {
                _lastInheritedLearningObjective = "";
                LearningObjective = material.LearningObjective;
            }
            IdeasText = "";
            MaterialIdeasText = "";
            MustHaveText = "";
            MustNotHaveText = "";
            var savedParts = _materialPartRepository?.GetByMaterialId(material.Id) ?? Array.Empty<MaterialPart>();
            // Stored parts are used when present; otherwise a fallback package is built from the
            // material's Content.
            if (savedParts.Count > 0)
            {
                material.Parts = savedParts.ToList();
                SetMaterialParts(savedParts, "Loaded saved material package.");
                // A copy starts dirty because it is not yet stored; an opened original starts
                // clean.
                SetDraftText(GetMaterialPackageBuilder().BuildCombinedOutputText(savedParts), isDirty: !openForEdit);
            }
            else
            {
                var fallbackParts = GetMaterialPackageBuilder().BuildFallbackParts(material.Content, string.Empty);
                SetMaterialParts(fallbackParts, "Loaded legacy material as fallback package.");
                SetDraftText(material.Content, isDirty: !openForEdit);
            }
            HasGeneratedDraft = true;
            SavedMaterialId = openForEdit ? material.Id : null;
            _sourceLoadedMaterialId = openForEdit ? null : material.Id;
            IsOpenedAsCopy = !openForEdit;
            // Raised by hand after IsOpenedAsCopy changes, since CanVaryMaterial is a derived
            // value.
            RaisePropertyChanged(nameof(CanVaryMaterial));
            _isEditingSavedMaterialCopy = !openForEdit;
            SaveStatusText = openForEdit
                ? "Opened saved material for editing. Use Save as Copy to preserve the original."
                : "Opened as copy. Saving will create a new material.";
            StatusText = openForEdit
                ? "Material opened for editing."
                : "Material opened as an editable copy.";
            _appStatusMessageService?.ShowInfo(StatusText, "material-open", TimeSpan.FromSeconds(5), "Materials");
            ContextSummaryText = openForEdit
                ? "Loaded saved material for editing."
                : "Loaded saved material as editable copy.";
            ContextTokenText = "No context plan yet.";
            ApplyReviewGuidedRevisionSetup(material);
        }
        catch (Exception)
        {
            SaveStatusText = "Saved material could not be loaded.";
            StatusText = "Saved material could not be loaded.";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs only in review-guided revision mode; it relies on IdeasText having just been cleared by
    /// the load, and replaces it with the review instructions.
    /// </summary>
    private void ApplyReviewGuidedRevisionSetup(Material material)
    {
        if (!_reviewGuidedRevision)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_reviewGuidedRevisionInstructions))
        {
            IdeasText = _reviewGuidedRevisionInstructions.Trim();
        }

        // The source ID and title are filled only if not already set, preferring the material's
        // own SourceMaterialId over its Id.
        if (string.IsNullOrWhiteSpace(_reviewGuidedRevisionSourceMaterialId))
        {
            _reviewGuidedRevisionSourceMaterialId = FirstNonEmpty(material.SourceMaterialId, material.Id);
        }

        if (string.IsNullOrWhiteSpace(_reviewGuidedRevisionSourceMaterialTitle))
        {
            _reviewGuidedRevisionSourceMaterialTitle = FirstNonEmpty(material.Title, "Reviewed material");
        }

        WizardTitle = "Review-Guided Material Revision";
        WizardDescription = "Review suggestions are in Instructions. Click Generate with AI to create the improved version; the original material remains unchanged.";
        WizardExampleText = "Generate an improved material from the review instructions and the original material reference.";
        SaveStatusText = "Revision draft prepared. Generate with AI updates this draft only; the original remains unchanged.";
        StatusText = "Revision draft created.";
        _appStatusMessageService?.ShowInfo("Revision draft created.", "material-revision", sourceArea: "Materials");
        ContextSummaryText = "Original reviewed material will be used as the primary reference for the next Generate with AI action.";
        ContextTokenText = "Review-guided primary reference is prepared.";
    }

    /// <summary>
    /// Adds review-guided revision data to the AI request: the original material's parts and text,
    /// and context from a linked source material plus its URL and path. The four mode parameters
    /// are always set; when the source material cannot be loaded, zero counts are sent and the
    /// stored count and title fields keep their earlier values.
    /// </summary>
    private void ApplyReviewGuidedRevisionRequestParameters(AiTaskRequest request)
    {
        if (!_reviewGuidedRevision)
        {
            return;
        }

        request.Parameters["ReviewGuidedRevision"] = bool.TrueString;
        request.Parameters["ReviewGuidedRevisionSourceMaterialId"] = _reviewGuidedRevisionSourceMaterialId;
        request.Parameters["ReviewGuidedRevisionInstructionsIncluded"] = (!string.IsNullOrWhiteSpace(request.UserInstructions)).ToString();
        request.Parameters["ReviewGuidedRevisionContextMode"] = "PrimaryReference";

        var material = string.IsNullOrWhiteSpace(_reviewGuidedRevisionSourceMaterialId)
            ? null
            : _materialRepository?.GetById(_reviewGuidedRevisionSourceMaterialId);
        if (material is null)
        {
            request.Parameters["ReviewGuidedRevisionOriginalMaterialIncluded"] = bool.FalseString;
            request.Parameters["ReviewGuidedRevisionRecoveredSourceContextCount"] = "0";
            request.Parameters["ReviewGuidedRevisionMetadataOnlySourceCount"] = "0";
            request.Parameters["ReviewGuidedRevisionSourceContextTitles"] = "";
            return;
        }

        var parts = EnsureReviewGuidedMaterialParts(material);
        request.Parameters["ReviewGuidedRevisionOriginalMaterialIncluded"] = HasReadableMaterialReference(material, parts).ToString();
        request.Parameters["ReviewGuidedRevisionOriginalTitle"] = FirstNonEmpty(_reviewGuidedRevisionSourceMaterialTitle, material.Title, "Reviewed material");
        request.Parameters["ReviewGuidedRevisionOriginalStudentPage"] = FindMaterialPartContent(parts, "StudentPage");
        request.Parameters["ReviewGuidedRevisionOriginalSolution"] = FindMaterialPartContent(parts, "Solution");
        request.Parameters["ReviewGuidedRevisionOriginalTeacherNotes"] = FindMaterialPartContent(parts, "TeacherNotes");
        request.Parameters["ReviewGuidedRevisionOriginalDidacticRemarks"] = FindMaterialPartContent(parts, "DidacticRemarks");
        // The raw output part is preferred, then ContentText, then SummaryText, so older materials
        // still send readable text.
        request.Parameters["ReviewGuidedRevisionOriginalRawOutput"] = FirstNonEmpty(FindMaterialPartContent(parts, "RawOutput"), material.ContentText, material.SummaryText);

        var recoveredSourceTitles = new List<string>();
        var recoveredSourceCount = 0;
        var metadataOnlySourceCount = 0;

        // A linked source is looked up only when it differs from this material's own ID, so a
        // self-reference is not sent twice.
        if (!string.IsNullOrWhiteSpace(material.SourceMaterialId) &&
            !string.Equals(material.SourceMaterialId, material.Id, StringComparison.OrdinalIgnoreCase))
        {
            var sourceMaterial = _materialRepository?.GetById(material.SourceMaterialId);
            if (sourceMaterial is not null)
            {
                var sourceParts = EnsureReviewGuidedMaterialParts(sourceMaterial);
                var sourceContent = BuildReviewGuidedMaterialContent(sourceMaterial, sourceParts);
                // A linked source without readable text counts as metadata-only, but its title is
                // still listed.
                if (string.IsNullOrWhiteSpace(sourceContent))
                {
                    metadataOnlySourceCount++;
                    recoveredSourceTitles.Add(FirstNonEmpty(sourceMaterial.Title, "Linked source material"));
                }
                else
                {
                    recoveredSourceCount++;
                    recoveredSourceTitles.Add(FirstNonEmpty(sourceMaterial.Title, "Linked source material"));
                    request.Parameters["ReviewGuidedRevisionRecoveredSourceContext"] = TruncateForPrompt(sourceContent, 3000);
                }
            }
        }

        var metadataOnlySources = new List<string>();
        AddMetadataOnlySource(metadataOnlySources, material.SourceUrl);
        AddMetadataOnlySource(metadataOnlySources, material.SourcePath);
        // URL and path entries kept by AddMetadataOnlySource add to the metadata-only count, and
        // also to the title list below.
        metadataOnlySourceCount += metadataOnlySources.Count;

        _reviewGuidedRevisionRecoveredSourceContextCount = recoveredSourceCount;
        _reviewGuidedRevisionMetadataOnlySourceCount = metadataOnlySourceCount;
        _reviewGuidedRevisionSourceContextTitles = string.Join(", ", recoveredSourceTitles.Concat(metadataOnlySources).Where(title => !string.IsNullOrWhiteSpace(title)));
        // Counts are formatted with the invariant culture so the parameter text does not change
        // with the user's locale.
        request.Parameters["ReviewGuidedRevisionRecoveredSourceContextCount"] = _reviewGuidedRevisionRecoveredSourceContextCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ReviewGuidedRevisionMetadataOnlySourceCount"] = _reviewGuidedRevisionMetadataOnlySourceCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ReviewGuidedRevisionSourceContextTitles"] = _reviewGuidedRevisionSourceContextTitles;
        request.Parameters["ReviewGuidedRevisionMetadataOnlySources"] = string.Join(Environment.NewLine, metadataOnlySources);
    }

    /// <summary>
    /// Returns the stored parts of a material, or fallback parts built from its Content and tagged
    /// with its ID when none are stored.
    /// </summary>
    private IReadOnlyList<MaterialPart> EnsureReviewGuidedMaterialParts(Material material)
    {
        var parts = _materialPartRepository?.GetByMaterialId(material.Id) ?? Array.Empty<MaterialPart>();
        return parts.Count > 0
            ? parts
            : GetMaterialPackageBuilder().BuildFallbackParts(material.Content, material.Id);
    }

    /// <summary>
    /// Prefers the combined package text, then ContentText, then SummaryText; the part count check
    /// avoids building output from an empty list.
    /// </summary>
    private string BuildReviewGuidedMaterialContent(Material material, IReadOnlyList<MaterialPart> parts)
    {
        var packageContent = parts.Count > 0
            ? GetMaterialPackageBuilder().BuildCombinedOutputText(parts)
            : string.Empty;
        return FirstNonEmpty(packageContent, material.ContentText, material.SummaryText);
    }

    /// <summary>
    /// True when any part has content or the material has content or summary text.
    /// </summary>
    private static bool HasReadableMaterialReference(Material material, IReadOnlyList<MaterialPart> parts)
    {
        return parts.Any(part => !string.IsNullOrWhiteSpace(part.Content)) ||
               !string.IsNullOrWhiteSpace(material.ContentText) ||
               !string.IsNullOrWhiteSpace(material.SummaryText);
    }

    /// <summary>
    /// Returns the first non-blank content of the given part kind, matched case-insensitively, or
    /// an empty string when there is none.
    /// </summary>
    private static string FindMaterialPartContent(IReadOnlyList<MaterialPart> parts, string partKind)
    {
        return parts
            .Where(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))
            .Select(part => part.Content)
            .FirstOrDefault(content => !string.IsNullOrWhiteSpace(content)) ?? string.Empty;
    }

}

/*
 * Drives the editing side of the lesson studio: it loads a lesson into bindable properties, edits
 * its plan phases and linked materials, keeps unsaved drafts and saves the lesson. InitializeAsync
 * picks one of three paths from the navigation parameter. A new lesson or a continued unsaved
 * draft gets fresh defaults. A stored id with no row is marked missing and can't be saved. A
 * stored lesson is copied field by field. Drafts live in two places, the in-memory DraftSnapshots
 * map and the session draft registry. PreserveDraftIfUnsaved writes to both,
 * RestoreDraftSnapshotIfAvailable reads from either, and a successful save clears both and
 * recaptures the persisted editor snapshot.
 */
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using StorageFile = Windows.Storage.StorageFile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using System.Text.Json;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Whitespace-only or empty status counts as never run, so the debug text always starts with a
    /// parse line before AppendLessonPlanMappingDebugText adds its mapping details.
    /// </summary>
    public string AiDebugStructuredParseText =>
        AppendLessonPlanMappingDebugText(
            string.IsNullOrWhiteSpace(LastStructuredParseStatus)
                ? "Structured parse: Not run"
                : LastStructuredParseStatus);
    public bool HasClassroom
    {
        get => _hasClassroom;
        private set => SetProperty(ref _hasClassroom, value);
    }

    public string ClassroomName
    {
        get => _classroomName;
        private set => SetProperty(ref _classroomName, value);
    }

    public string ClassroomContextText
    {
        get => _classroomContextText;
        private set => SetProperty(ref _classroomContextText, value);
    }

    /// <summary>
    /// Computed from the loaded classroom on each read, with an empty string when none is loaded;
    /// this getter raises no change notification of its own.
    /// </summary>
    public string InstructionLanguage => _loadedClassroom?.InstructionLanguage ?? "";

    public string Subject
    {
        get => _subject;
        private set => SetProperty(ref _subject, value);
    }

    public string GradeLevel
    {
        get => _gradeLevel;
        private set => SetProperty(ref _gradeLevel, value);
    }

    public string InstitutionType
    {
        get => _institutionType;
        private set => SetProperty(ref _institutionType, value);
    }

    public string PerformanceLevel
    {
        get => _performanceLevel;
        private set => SetProperty(ref _performanceLevel, value);
    }

    public string SequenceName
    {
        get => _sequenceName;
        private set => SetProperty(ref _sequenceName, value);
    }

    public string SequenceContextText
    {
        get => _sequenceContextText;
        private set => SetProperty(ref _sequenceContextText, value);
    }

    public bool HasSelectedSequence
    {
        get => _hasSelectedSequence;
        private set
        {
            // UseSequenceObjectivesVisibility is derived from this flag, so it is re-raised only
            // when the flag actually changes.
            if (SetProperty(ref _hasSelectedSequence, value))
            {
                RaisePropertyChanged(nameof(UseSequenceObjectivesVisibility));
            }
        }
    }

    public string UseSequenceObjectivesStatusText
    {
        get => _useSequenceObjectivesStatusText;
        private set => SetProperty(ref _useSequenceObjectivesStatusText, value);
    }

    public SequenceSelectionItem? SelectedSequenceOption
    {
        get => _selectedSequenceOption;
        set
        {
            // ApplySelectedSequenceOption runs only when SetProperty reports a real change, so
            // reassigning the same option does not re-apply it.
            if (SetProperty(ref _selectedSequenceOption, value))
            {
                ApplySelectedSequenceOption();
            }
        }
    }

    public LessonPlanItem? SelectedLessonPlanItem
    {
        get => _selectedLessonPlanItem;
        set
        {
            // On a real change, the new id is pushed to the active teaching context (null when the
            // selection is cleared), and both properties that depend on the selection are
            // refreshed.
            if (SetProperty(ref _selectedLessonPlanItem, value))
            {
                _activeTeachingContextService.SetActiveLessonPlanItem(value?.Id);
                RaisePropertyChanged(nameof(HasSelectedLessonPlanItem));
                RaisePropertyChanged(nameof(CanAddSelectedMaterialToPlan));
            }
        }
    }

    public bool HasSelectedLessonPlanItem => SelectedLessonPlanItem is not null;

    public LessonMaterialSummary? SelectedLessonMaterial
    {
        get => _selectedLessonMaterial;
        set
        {
            // CanAddSelectedMaterialToPlan needs both a material and a plan item, so each of the
            // two selection setters re-raises it.
            if (SetProperty(ref _selectedLessonMaterial, value))
            {
                RaisePropertyChanged(nameof(CanAddSelectedMaterialToPlan));
            }
        }
    }

    public bool CanAddSelectedMaterialToPlan =>
        SelectedLessonMaterial is not null && SelectedLessonPlanItem is not null;

    public bool HasLessonMaterials
    {
        get => _hasLessonMaterials;
        private set => SetProperty(ref _hasLessonMaterials, value);
    }

    public string LessonMaterialsStatusText
    {
        get => _lessonMaterialsStatusText;
        private set => SetProperty(ref _lessonMaterialsStatusText, value);
    }

    /// <summary>
    /// Tied to IsNew, so the delete button stays hidden until the lesson has been saved.
    /// </summary>
    public Visibility DeleteButtonVisibility => IsNew ? Visibility.Collapsed : Visibility.Visible;
    public Visibility UseSequenceObjectivesVisibility => HasSelectedSequence ? Visibility.Visible : Visibility.Collapsed;

    public string? PendingWorksheetCreationDialogMessage
    {
        get => _pendingWorksheetCreationDialogMessage;
        private set => SetProperty(ref _pendingWorksheetCreationDialogMessage, value);
    }

    /// <summary>
    /// Completes synchronously and always returns a completed task. Each branch loads classroom
    /// context before sequence options and materials, because later steps read ClassroomId.
    /// </summary>
    public Task InitializeAsync(LessonStudioNavigationParameter parameter)
    {
        // The flag is cleared in the finally block, so it resets on every early return and on
        // exceptions.
        _isInitializing = true;
        try
        {
            LoadOptions();
            ResetState();

            IsReviewGuidedRevision = parameter.ReviewGuidedRevision;
            // The source lesson id is kept only for review-guided revisions; otherwise it is
            // cleared, even when the parameter carries one.
            _reviewSourceLessonId = parameter.ReviewGuidedRevision ? parameter.ReviewSourceLessonId : null;
            RaisePropertyChanged(nameof(GenerateEldeNorButtonText));
            RaisePropertyChanged(nameof(ImprovedCopyHintVisibility));
            RaisePropertyChanged(nameof(NormalSaveContinueVisibility));

            // A lesson that was never saved has no row; continuing its draft passes its id, and it
            // opens as a new lesson under that id so the draft kept for it is restored below.
            var draftLessonId = parameter.LessonId?.Trim() ?? "";
            // A new lesson skips the repository lookup entirely; a trimmed empty id is still
            // looked up.
            var storedLesson = parameter.IsNew ? null : _lessonRepository.GetById(draftLessonId);
            var continuesUnsavedDraft = !parameter.IsNew
                && storedLesson is null
                && (DraftSnapshots.ContainsKey(draftLessonId)
                    || _sessionDraftRegistry.TryReadRecoveryPayload<LessonDraftSnapshot>($"lesson:{draftLessonId}", out _));
            if (parameter.IsNew || continuesUnsavedDraft)
            {
                // A continued draft reuses its id, so the draft lookup below matches; a truly new
                // lesson gets a 32-character hex Guid.
                LessonId = continuesUnsavedDraft ? draftLessonId : Guid.NewGuid().ToString("N");
                var launchClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
                // Used only when no classroom was passed: the classroom is taken from the parent
                // sequence, if that sequence exists and has one; an explicit ClassroomId always
                // wins.
                if (string.IsNullOrWhiteSpace(parameter.ClassroomId) && !string.IsNullOrWhiteSpace(parameter.SequenceId))
                {
                    var parentSequence = _sequenceRepository.GetById(parameter.SequenceId);
                    if (!string.IsNullOrWhiteSpace(parentSequence?.ClassroomId))
                    {
                        launchClassroomId = parentSequence.ClassroomId!;
                    }
                }

                ClassroomId = launchClassroomId;
                LoadClassroomContext(ClassroomId);
                ApplyNewDefaults(parameter);
                LoadSequenceOptions();
                SelectSequenceOption(ResolveInitialSequenceId(parameter.SequenceId), true);
                LoadLessonMaterialsAsync();
                ApplyActiveSelectionContext();
                _activeTeachingContextService.SetActiveLesson(LessonId);
                // The persisted baseline is captured before any draft is restored, so restored
                // draft values are applied on top of the default baseline.
                CapturePersistedEditorSnapshot();
                var restoredDraft = RestoreDraftSnapshotIfAvailable();
                // Precedence: a restored draft first, then the exact inherited-objectives message,
                // then a classroom-linked or standalone ready message depending on HasClassroom.
                StatusText = restoredDraft
                    ? "Unsaved lesson draft restored."
                    : UseSequenceObjectivesStatusText == "Objectives inherited from selected sequence."
                    ? UseSequenceObjectivesStatusText
                    : HasClassroom
                        ? "Ready to create a classroom-linked lesson."
                        : "Ready to create a standalone lesson.";
                return Task.CompletedTask;
            }

            // Reached only when IsNew is false and no draft was found, so LessonId was not null at
            // the lookup above.
            LessonId = parameter.LessonId!.Trim();
            var lesson = storedLesson;
            if (lesson is null)
            {
                // Setting this flag later makes SaveCoreAsync refuse to save and
                // PreserveDraftIfUnsaved skip writing a draft for this id.
                _wasLessonMissing = true;
                ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
                LoadClassroomContext(ClassroomId);
                ApplyNewDefaults(parameter);
                LoadSequenceOptions();
                SelectSequenceOption(ResolveInitialSequenceId(parameter.SequenceId), true);
                LoadLessonMaterialsAsync();
                StatusText = "Lesson not found. Return to Lesson and refresh the list.";
                return Task.CompletedTask;
            }

            _loadedLesson = lesson;
            RaiseLessonIdentityPropertiesChanged();
            ClassroomId = lesson.ClassroomId ?? "";
            LoadClassroomContext(ClassroomId);
            Title = lesson.Title;
            // Stored dates are converted with ToLocalTime for the editor; SaveCoreAsync converts
            // back with ToUniversalTime.
            LessonDate = lesson.LessonDate is null ? null : new DateTimeOffset(lesson.LessonDate.Value.ToLocalTime());
            SelectedSchoolYear = string.IsNullOrWhiteSpace(lesson.SchoolYear) ? ResolveDefaultSchoolYear() : lesson.SchoolYear;
            SelectedTerm = string.IsNullOrWhiteSpace(lesson.Term) ? _termSuggestionService.GetDefaultTerm() : lesson.Term;
            // A stored length of 0 or less is shown as the default "45".
            LengthMinutes = lesson.LengthMinutes > 0 ? lesson.LengthMinutes.ToString() : "45";
            LearningObjectives = lesson.LearningObjectives ?? "";
            SuccessCriteria = lesson.SuccessCriteria ?? "";
            Notes = lesson.Notes ?? "";
            LoadSequenceOptions();
            SelectSequenceOption(lesson.SequenceId, false);

            // Plan items are appended in the order the repository returns them, and their
            // attachments are loaded afterwards.
            foreach (var item in _lessonPlanItemRepository.GetByLessonId(lesson.Id))
            {
                LessonPlanItems.Add(item);
            }
            LoadLessonPlanItemAttachments();

            LoadLessonMaterialsAsync();
            CapturePersistedEditorSnapshot();
            // As in the new-lesson branch, a draft restored here replaces the stored values just
            // loaded into the editor.
            StatusText = RestoreDraftSnapshotIfAvailable()
                ? "Unsaved lesson draft restored."
                : "Lesson loaded.";
            ApplyActiveContext(lesson);
            return Task.CompletedTask;
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Does nothing for a missing lesson or an empty id. A clean editor deletes any older draft
    /// from both stores, and a dirty one overwrites both.
    /// </summary>
    public void PreserveDraftIfUnsaved()
    {
        if (_wasLessonMissing || string.IsNullOrWhiteSpace(LessonId))
        {
            return;
        }

        if (!IsDirty)
        {
            DraftSnapshots.Remove(LessonId);
            _sessionDraftRegistry.Remove(BuildSessionDraftId());
            return;
        }

        // Plan items are mapped through CloneLessonPlanItem, so the snapshot does not hold the
        // live collection's item instances.
        var snapshot = new LessonDraftSnapshot(
            LessonId,
            Title,
            LessonDate,
            SelectedSchoolYear,
            SelectedTerm,
            LengthMinutes,
            LearningObjectives,
            SuccessCriteria,
            Notes,
            LessonAiInstructions,
            LessonPlanItems.Select(CloneLessonPlanItem).ToList());
        DraftSnapshots[LessonId] = snapshot;
        _sessionDraftRegistry.Upsert(new SessionDraftItem
        {
            Id = BuildSessionDraftId(),
            Kind = SessionDraftKind.Lesson,
            Category = SessionDraftContextCategory.Lesson,
            Title = FirstNonEmpty(Title, LearningObjectives, "Untitled lesson"),
            Status = SessionDraftStatus.Dirty,
            LastEditedAt = DateTime.Now,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = EmptyToNull(LessonId),
            RecoveryPayloadJson = JsonSerializer.Serialize(snapshot),
            RecoveryNavigationId = LessonId,
            ContinueAsync = () =>
            {
                // The lambdas capture the view model, so LessonId, ClassroomId and SequenceId are
                // read when the callback runs, not when the draft was stored.
                _navigationService.NavigateToLessonStudio(new LessonStudioNavigationParameter
                {
                    LessonId = LessonId,
                    ClassroomId = EmptyToNull(ClassroomId),
                    SequenceId = EmptyToNull(SequenceId)
                });
                return Task.CompletedTask;
            },
            SaveAsync = async () =>
            {
                await SaveAsync();
                // Reports success only if the save produced a loaded lesson and left the editor
                // clean. Validation or write failures keep the editor dirty.
                return _loadedLesson is not null && !IsDirty;
            },
            DiscardAsync = () =>
            {
                DraftSnapshots.Remove(LessonId);
                _sessionDraftRegistry.Remove(BuildSessionDraftId());
                StatusText = "Lesson draft discarded.";
                return Task.CompletedTask;
            }
        });
    }

    /// <summary>
    /// The in-memory map is checked first and the registry is only a fallback. A snapshot read from
    /// the registry is cached in the map so later calls find it there.
    /// </summary>
    private bool RestoreDraftSnapshotIfAvailable()
    {
        var sessionDraftId = BuildSessionDraftId();
        if (!DraftSnapshots.TryGetValue(LessonId, out var snapshot) &&
            !_sessionDraftRegistry.TryReadRecoveryPayload<LessonDraftSnapshot>(sessionDraftId, out snapshot))
        {
            return false;
        }

        // A registry payload that deserializes to null counts as no draft, and nothing is applied.
        if (snapshot is null)
        {
            return false;
        }

        DraftSnapshots[LessonId] = snapshot;
        Title = snapshot.Title;
        LessonDate = snapshot.LessonDate;
        SelectedSchoolYear = snapshot.SelectedSchoolYear;
        SelectedTerm = snapshot.SelectedTerm;
        LengthMinutes = snapshot.LengthMinutes;
        LearningObjectives = snapshot.LearningObjectives;
        SuccessCriteria = snapshot.SuccessCriteria;
        Notes = snapshot.Notes;
        LessonAiInstructions = snapshot.LessonAiInstructions;
        // The plan is replaced wholesale rather than merged, and the first item is selected, or
        // null when the draft had no items.
        LessonPlanItems.Clear();
        foreach (var item in snapshot.Items.Select(CloneLessonPlanItem))
        {
            LessonPlanItems.Add(item);
        }
        SelectedLessonPlanItem = LessonPlanItems.FirstOrDefault();
        return true;
    }

    public void AddPlanItem()
    {
        // SortOrder is the current count, so with items 0 to 2 the new one gets 3; this holds only
        // while orders stay contiguous.
        LessonPlanItems.Add(new LessonPlanItem
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonId = LessonId,
            SortOrder = LessonPlanItems.Count,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });
        StatusText = "Lesson phase added.";
        _appStatusMessageService.ShowInfo("Lesson phase added.", sourceArea: "Lessons");
    }

    public void RemovePlanItem(LessonPlanItem? item)
    {
        // The item must be in the collection by reference; a stale row from another load is
        // rejected with the same message as no selection.
        if (item is null || !LessonPlanItems.Contains(item))
        {
            StatusText = "Select a lesson phase first.";
            return;
        }

        LessonPlanItems.Remove(item);
        // Renumbering closes the gap left by the removed item's sort order.
        ReorderPlanItems();
        StatusText = "Lesson phase removed.";
        _appStatusMessageService.ShowInfo("Lesson phase removed.", sourceArea: "Lessons");
    }

    /// <summary>
    /// Returns how many phases were removed, 0 when empty (and then no app-wide message is shown).
    /// Only plan rows are dropped; linked materials stay in the repository.
    /// </summary>
    public int ClearPlan()
    {
        var removedCount = LessonPlanItems.Count;
        if (removedCount == 0)
        {
            StatusText = "Lesson plan has no phases to clear.";
            return 0;
        }

        LessonPlanItems.Clear();
        SelectedLessonPlanItem = null;
        StatusText = $"Removed {removedCount} lesson plan phase(s). Referenced materials were not deleted.";
        _appStatusMessageService.ShowInfo($"Removed {removedCount} lesson phases.", sourceArea: "Lessons");
        return removedCount;
    }

    /// <summary>
    /// A delta of -1 moves up; MoveSelectedPlanItemDown passes +1.
    /// </summary>
    public void MoveSelectedPlanItemUp()
    {
        MoveSelectedPlanItem(-1);
    }

    public void MoveSelectedPlanItemDown()
    {
        MoveSelectedPlanItem(1);
    }

    /// <summary>
    /// Runs synchronously despite returning a task, and callers in this class don't await it. The
    /// list and selection are cleared first, so stale materials never survive a reload or an error.
    /// </summary>
    public Task LoadLessonMaterialsAsync()
    {
        LessonMaterials.Clear();
        SelectedLessonMaterial = null;

        // A new lesson has no stored id to query, so the repository is skipped.
        if (IsNew)
        {
            HasLessonMaterials = false;
            LessonMaterialsStatusText = "Save the lesson before linking materials.";
            return Task.CompletedTask;
        }

        try
        {
            foreach (var material in _materialRepository.GetByLessonId(LessonId))
            {
                LessonMaterials.Add(MapLessonMaterialSummary(material));
            }

            HasLessonMaterials = LessonMaterials.Count > 0;
            LessonMaterialsStatusText = HasLessonMaterials
                ? $"{LessonMaterials.Count} material(s) linked to this lesson."
                : "No materials linked to this lesson yet.";
        }
        catch (Exception ex)
        {
            HasLessonMaterials = false;
            LessonMaterialsStatusText = $"Lesson materials are unavailable: {ex.Message}";
        }

        return Task.CompletedTask;
    }

    public void CreateMaterialForLesson()
    {
        // Called before the IsNew check, so even a new unsaved lesson has its draft kept, although
        // navigation is then refused.
        PreserveDraftIfUnsaved();
        if (IsNew)
        {
            StatusText = "Save the lesson before creating linked material.";
            LessonMaterialsStatusText = "Save the lesson before linking materials.";
            return;
        }

        // A saved lesson sets the full active context from its stored record; otherwise only the
        // selection context and the lesson id are set.
        if (_loadedLesson is not null)
        {
            ApplyActiveContext(_loadedLesson);
        }
        else
        {
            ApplyActiveSelectionContext();
            _activeTeachingContextService.SetActiveLesson(LessonId);
        }

        _navigationService.NavigateTo("material", forceReload: false);
    }

    public void CreateMaterialForPlanRow(LessonPlanItem? row)
    {
        if (row is null)
        {
            StatusText = "Select a lesson phase first.";
            return;
        }

        if (IsNew)
        {
            StatusText = "Save the lesson before creating linked material.";
            LessonMaterialsStatusText = "Save the lesson before linking materials.";
            return;
        }

        SelectedLessonPlanItem = row;
        // Each line is kept only if the text after its last colon is not blank. For example,
        // "Time: " with an empty TimeMark is dropped, while "Time: 10:15" is kept because "15"
        // remains. The phase line always survives, thanks to the "Lesson phase" fallback.
        var activity = string.Join(Environment.NewLine, new[]
        {
            "Phase: " + FirstNonEmpty(row.Stage, "Lesson phase"),
            "Time: " + row.TimeMark,
            "Activity: " + row.Activity,
            "Material notes: " + row.Material,
            "Social form: " + row.SocialForm,
            "Teacher aids: " + row.SoldeRends,
            "Learning objectives: " + LearningObjectives
        }
            .Where(line => !string.IsNullOrWhiteSpace(line.Split(':').LastOrDefault())));

        // The topic is the first line of the activity, trimmed, or null when there is no activity.
        // The Return fields send the wizard back to this lesson after saving.
        _navigationService.NavigateToMaterialWizard(new MaterialWizardNavigationParameter
        {
            WizardId = "worksheet-builder",
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = LessonId,
            PrefillInstructions = activity,
            PrefillTopic = row.Activity?.Split('\n').FirstOrDefault()?.Trim(),
            ActivitySocialForm = row.SocialForm,
            ActivityLessonPlanItemId = row.Id,
            ReturnAfterSave = true,
            ReturnTo = "lesson",
            ReturnLessonId = LessonId,
            ReturnClassroomId = EmptyToNull(ClassroomId),
            ReturnSequenceId = EmptyToNull(SequenceId)
        });
    }

    public void OpenSelectedMaterialAsCopy()
    {
        if (SelectedLessonMaterial is null)
        {
            StatusText = "Select a material first.";
            return;
        }

        // Opens the material by id in copy mode, so the wizard works on a copy rather than the
        // linked material.
        _navigationService.NavigateToMaterialWizardForMaterial(SelectedLessonMaterial.Id, openAsCopy: true);
    }

    /// <summary>
    /// Always appends a new "Exercise" phase rather than filling the selected row, so it needs only
    /// a selected material, not a selected plan item.
    /// </summary>
    public void AddSelectedMaterialToPlanRow()
    {
        if (SelectedLessonMaterial is null)
        {
            StatusText = "Select a material first.";
            return;
        }

        var materialTitle = EmptyToDefault(SelectedLessonMaterial.Title, "Untitled material");
        var item = new LessonPlanItem
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonId = LessonId,
            SortOrder = LessonPlanItems.Count,
            Stage = "Exercise",
            Activity = "Use material: " + materialTitle,
            Material = materialTitle,
            MaterialId = SelectedLessonMaterial.Id,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        // The material id is recorded twice: once in MaterialId and once as an attachment through
        // AddAttachmentToPlanItem.
        AddAttachmentToPlanItem(item, SelectedLessonMaterial.Id);
        LessonPlanItems.Add(item);
        SelectedLessonPlanItem = item;
        StatusText = "Material added as a new lesson phase.";
        _appStatusMessageService.ShowSuccess("Material added as a new lesson phase.", sourceArea: "Lessons");
    }

    /// <summary>
    /// Edits the row in place. The row is written back to its own index and selected only if it is
    /// in the collection; a row outside it keeps the edits but is not selected.
    /// </summary>
    private void AddMaterialToPlanRow(LessonPlanItem row, LessonMaterialSummary material)
    {
        row.MaterialId = material.Id;
        row.Material = EmptyToDefault(material.Title, "Untitled material");
        row.UpdatedAt = DateTime.UtcNow;
        AddAttachmentToPlanItem(row, material.Id);

        var index = LessonPlanItems.IndexOf(row);
        if (index >= 0)
        {
            LessonPlanItems[index] = row;
            SelectedLessonPlanItem = row;
        }
    }

    /// <summary>
    /// SaveCoreAsync runs synchronously, so any exception it throws, such as from the repository
    /// write, is caught here. The editor fields and drafts are left as they were, so a retry is
    /// possible.
    /// </summary>
    public Task SaveAsync()
    {
        try
        {
            return SaveCoreAsync();
        }
        catch (Exception)
        {
            StatusText = "Lesson could not be saved. Your changes are still available to retry.";
            _appStatusMessageService.ShowError("Lesson could not be saved. Your changes are still available.", sourceArea: "Lessons");
            return Task.CompletedTask;
        }
    }

    private Task SaveCoreAsync()
    {
        // Checks run in order: title, then missing lesson, then length. A blank title is reported
        // even for a missing lesson.
        var title = Title.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText = "Enter a lesson title before saving.";
            return Task.CompletedTask;
        }

        if (_wasLessonMissing)
        {
            StatusText = "This lesson is no longer available.";
            return Task.CompletedTask;
        }

        // "45" passes; "0", "-5", "abc" and "" are rejected.
        if (!int.TryParse(LengthMinutes, out var lengthMinutes) || lengthMinutes <= 0)
        {
            StatusText = "Enter a valid lesson length in minutes.";
            return Task.CompletedTask;
        }

        var now = DateTime.UtcNow;
        // A loaded lesson is updated in place; otherwise a new record takes the current LessonId,
        // or a fresh Guid when it is blank.
        var lesson = _loadedLesson ?? new TeachingLesson
        {
            Id = string.IsNullOrWhiteSpace(LessonId) ? Guid.NewGuid().ToString("N") : LessonId,
            CreatedAt = now
        };
        lesson.ClassroomId = EmptyToNull(ClassroomId);
        lesson.SequenceId = EmptyToNull(SequenceId);
        lesson.Title = title;
        lesson.LessonDate = LessonDate?.DateTime.ToUniversalTime();
        lesson.SchoolYear = EmptyToNull(SelectedSchoolYear);
        lesson.Term = EmptyToNull(SelectedTerm);
        lesson.LengthMinutes = lengthMinutes;
        lesson.LearningObjectives = EmptyToNull(LearningObjectives);
        lesson.SuccessCriteria = EmptyToNull(SuccessCriteria);
        lesson.Notes = EmptyToNull(Notes);
        lesson.UpdatedAt = now;

        // Computed before _loadedLesson is assigned below, so the repository is told whether to
        // insert or update.
        var isNewLesson = _loadedLesson is null;
        // Plan items and their attachments are renumbered before the aggregate is written, so the
        // stored sort orders follow the current list.
        ReorderPlanItems();
        foreach (var item in LessonPlanItems)
        {
            ReorderAttachments(item);
        }

        _lessonRepository.SaveAggregate(lesson, LessonPlanItems.ToList(), isNewLesson);
        if (isNewLesson)
        {
            // After the first save the lesson counts as loaded, so the next save takes the update
            // path on the same record.
            LessonId = lesson.Id;
            _loadedLesson = lesson;
            RaiseLessonIdentityPropertiesChanged();
        }

        PersistActiveContext(lesson);
        ApplyActiveContext(lesson);
        // Materials are reloaded now that the lesson has a stored id to query.
        LoadLessonMaterialsAsync();
        // Both draft stores are cleared and the baseline is recaptured, so the editor reads as
        // clean after the save.
        DraftSnapshots.Remove(LessonId);
        _sessionDraftRegistry.Remove(BuildSessionDraftId());
        CapturePersistedEditorSnapshot();
        StatusText = "Changes saved.";
        _appStatusMessageService.ShowSuccess("Changes saved.", sourceArea: "Lessons");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds an unvalidated copy of the editor state without saving anything. An invalid length
    /// becomes 0, and a generated Guid for a blank LessonId is not written back.
    /// </summary>
    private TeachingLesson BuildLessonSnapshotForClipboard(bool useUntitledFallback = true)
    {
        var now = DateTime.UtcNow;
        var lengthMinutes = int.TryParse(LengthMinutes, out var parsedLengthMinutes) && parsedLengthMinutes > 0
            ? parsedLengthMinutes
            : 0;
        return new TeachingLesson
        {
            Id = string.IsNullOrWhiteSpace(LessonId) ? Guid.NewGuid().ToString("N") : LessonId,
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            Title = useUntitledFallback ? EmptyToDefault(Title, "Untitled lesson") : Title,
            LessonDate = LessonDate?.DateTime.ToUniversalTime(),
            SchoolYear = EmptyToNull(SelectedSchoolYear),
            Term = EmptyToNull(SelectedTerm),
            LengthMinutes = lengthMinutes,
            LearningObjectives = EmptyToNull(LearningObjectives),
            SuccessCriteria = EmptyToNull(SuccessCriteria),
            Notes = EmptyToNull(Notes),
            CreatedAt = _loadedLesson?.CreatedAt ?? now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Navigates back without saving and without calling PreserveDraftIfUnsaved.
    /// </summary>
    public void Cancel()
    {
        _navigationService.NavigateTo("lesson", forceReload: false);
    }

    /// <summary>
    /// Only sets a status message; no plan items are generated.
    /// </summary>
    public void GenerateLessonPlanPlaceholder()
    {
        StatusText = "Lesson plan generation will be added later.";
    }
}

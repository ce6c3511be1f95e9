/*
 * Saves, deletes and resets the Evaluation Studio's form state, and builds student feedback output
 * packages from it. Two ways to build the stored TeachingEvaluation sit side by side. SaveAsync
 * writes the form fields onto the loaded record in place, then navigates away. The two
 * Persist*Progress methods build a fresh snapshot through CreateEvaluationSnapshot and replace
 * _loadedEvaluation with it. Each path then overwrites the student-level fields with the first
 * StudentWorkItems entry, recomputes Status and calls SaveAggregate. _loadedEvaluation,
 * EvaluationId and _wasEvaluationMissing are shared by every path and decide whether a save counts
 * as new or is skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Provenance;
namespace NorraVio.WinUI.ViewModels;
public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Saves the full Evaluation Studio draft without executing AI analysis.
    /// </summary>
    public Task SaveAsync()
    {
        // A record flagged as missing is never written back, so saving cannot recreate it.
        if (_wasEvaluationMissing)
        {
            StatusText = "This evaluation is no longer available.";
            return Task.CompletedTask;
        }

        // Pushes the current edits into the selected work item before StudentWorkItems is handed
        // to SaveAggregate below.
        SyncCurrentStudentWorkItemFromFields();
        var now = DateTime.UtcNow;
        // An existing record is changed in place, so _loadedEvaluation already carries these
        // edits. A new one gets a 32-character hex Guid and shares one timestamp with UpdatedAt.
        var evaluation = _loadedEvaluation ?? new TeachingEvaluation
        {
            Id = Guid.NewGuid().ToString("N"),
            CreatedAt = now
        };
        var mode = EvaluationModes.Normalize(EvaluationMode);
        var title = Title.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            // A blank or whitespace title falls back to a name chosen by mode, e.g. mode
            // "TeachingMaterialReview" with Title "  " gives "Teaching Material Review".
            title = mode == "TeachingMaterialReview"
                ? "Teaching Material Review"
                : "Student Work Review";
        }

        evaluation.Title = title;
        evaluation.EvaluationMode = mode;
        evaluation.ClassroomId = EmptyToNull(ClassroomId);
        evaluation.SequenceId = EmptyToNull(SequenceId);
        evaluation.LessonId = EmptyToNull(LessonId);
        evaluation.WorksheetId = EmptyToNull(WorksheetId);
        evaluation.MaterialId = EmptyToNull(MaterialId);
        evaluation.EvaluationType = string.IsNullOrWhiteSpace(EvaluationType) ? "Review" : EvaluationType;
        // The picked date is stored in UTC, and a null date stays null.
        evaluation.EvaluationDate = EvaluationDate?.DateTime.ToUniversalTime();
        evaluation.SchoolYear = EmptyToNull(SelectedSchoolYear);
        evaluation.Term = EmptyToNull(SelectedTerm);
        evaluation.AssignmentTitle = EmptyToNull(AssignmentTitle);
        evaluation.EvaluationObjectives = EmptyToNull(EvaluationObjectives);
        evaluation.EvaluationStandards = EmptyToNull(EvaluationStandards);
        evaluation.Notes = EmptyToNull(Notes);
        evaluation.AssignmentContextItemId = EmptyToNull(AssignmentSlot.ContextItemId ?? "");
        evaluation.SolutionContextItemId = EmptyToNull(SolutionSlot.ContextItemId ?? "");
        evaluation.EvaluationStandardsContextItemId = EmptyToNull(EvaluationStandardsSlot.ContextItemId ?? "");
        // The selected work item's source reference wins over the student work slot. An empty
        // string is used only when both are null.
        evaluation.StudentWorkContextItemId = EmptyToNull(SelectedStudentWorkItem?.SourceReferenceId ?? StudentWorkSlot.ContextItemId ?? "");
        // Runs after the Material, Worksheet and Lesson ids are set, because teaching-material
        // mode clears them and may replace one with the review target id.
        ApplyReviewTargetToEvaluation(evaluation, mode);
        evaluation.StudentProfileId = EmptyToNull(SelectedStudentWorkItem?.StudentProfileId ?? _studentProfileId);
        evaluation.StudentAlias = EmptyToNull(SelectedStudentWorkItem?.StudentAlias ?? StudentAlias);
        evaluation.AutoAssignStudent = AutoAssignStudent;
        evaluation.TeacherNotes = EmptyToNull(TeacherNotes);
        evaluation.ManualObservation = EmptyToNull(ManualObservation);
        evaluation.ReviewFocus = EmptyToNull(BuildReviewFocus());
        evaluation.AiFeedbackText = EmptyToNull(TeachingMaterialFeedbackText);
        if (string.IsNullOrWhiteSpace(evaluation.AiFeedbackText))
        {
            evaluation.AiFeedbackCreatedAt = null;
            evaluation.AiFeedbackStatus = null;
        }
        else
        {
            // ??= keeps the first creation time across later saves. Status becomes "Draft" only
            // when none is stored yet.
            evaluation.AiFeedbackCreatedAt ??= DateTime.UtcNow;
            evaluation.AiFeedbackStatus = string.IsNullOrWhiteSpace(evaluation.AiFeedbackStatus) ? "Draft" : evaluation.AiFeedbackStatus;
        }

        evaluation.FilteredStudentText = EmptyToNull(FilteredStudentText);
        evaluation.PrivacyPassReportId = EmptyToNull(_privacyPassReportId);
        // Completion counts only when filtered text exists, e.g. PrivacyPassCompleted true with
        // blank FilteredStudentText stores false and, below, a null completion time.
        evaluation.PrivacyPassCompleted = PrivacyPassCompleted && !string.IsNullOrWhiteSpace(FilteredStudentText);
        evaluation.PrivacyPassStatus = EmptyToNull(PrivacyPassStatus);
        evaluation.PrivacyPassCompletedAt = evaluation.PrivacyPassCompleted ? _privacyPassCompletedAt : null;
        evaluation.StudentFeedbackDraftText = EmptyToNull(StudentFeedbackDraftText);
        if (string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText))
        {
            evaluation.StudentFeedbackCreatedAt = null;
            evaluation.StudentFeedbackStatus = null;
            evaluation.StudentFeedbackParseStatus = null;
            // Without reviewed feedback the view model's own status is reset to "None", which also
            // makes the reviewed time below null.
            if (!HasReviewedFeedback)
            {
                StudentFeedbackReviewStatus = "None";
            }
        }
        else
        {
            evaluation.StudentFeedbackCreatedAt ??= DateTime.UtcNow;
            evaluation.StudentFeedbackStatus = string.IsNullOrWhiteSpace(evaluation.StudentFeedbackStatus) ? "DraftGenerated" : evaluation.StudentFeedbackStatus;
            evaluation.StudentFeedbackParseStatus = EmptyToNull(StudentFeedbackParseStatus);
        }

        evaluation.StudentFeedbackReviewedText = EmptyToNull(StudentFeedbackReviewedText);
        evaluation.StudentFeedbackReviewStatus = FeedbackReviewStatusToNull(StudentFeedbackReviewStatus);
        evaluation.StudentFeedbackReviewedAt = string.Equals(StudentFeedbackReviewStatus, "None", StringComparison.OrdinalIgnoreCase)
            ? null
            : _studentFeedbackReviewedAt;
        evaluation.StudentFeedbackReviewerNote = EmptyToNull(StudentFeedbackReviewerNote);
        // Replaces every student-level field set above with values from the first work item, so
        // the stored row follows item one, not the selected item.
        ApplyFirstStudentWorkItemToLegacyFields(evaluation);
        // Status is resolved only after the first-item copy, so it sees the values that will be
        // stored.
        evaluation.Status = ResolveStatus(mode, evaluation);
        evaluation.UpdatedAt = now;
        // Captured before _loadedEvaluation is assigned below. After the first save, later saves
        // go through as updates.
        var isNewAggregate = _loadedEvaluation is null;
        _evaluationRepository.SaveAggregate(evaluation, StudentWorkItems.ToList(), isNewAggregate);
        if (isNewAggregate)
        {
            EvaluationId = evaluation.Id;
            _loadedEvaluation = evaluation;
        }

        // The record is persisted and applied as the active teaching context only after the
        // aggregate save has run.
        PersistActiveContext(evaluation);
        ApplyActiveContext(evaluation);
        StatusText = HasReviewContent(evaluation)
            ? "Review saved and ready for manual review."
            : "Saved draft. Add student work, assignment, teaching material, or notes when ready.";
        _navigationService.NavigateTo("evaluation", true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Autosaves work-item progress. It builds a fresh snapshot instead of editing
    /// _loadedEvaluation, then makes that snapshot the loaded record.
    /// </summary>
    private void PersistStudentWorkProgress()
    {
        // Does nothing without a selected item, with an empty list, or for a missing record.
        // Unlike SaveAsync, there is no status message.
        if (SelectedStudentWorkItem is null || StudentWorkItems.Count == 0 || _wasEvaluationMissing)
        {
            return;
        }

        SyncCurrentStudentWorkItemFromFields();
        var now = DateTime.UtcNow;
        var source = CreateEvaluationSnapshot(now);
        ApplyFirstStudentWorkItemToLegacyFields(source);
        // Recomputed because the first-item copy changed fields that ResolveStatus receives, and
        // the status set inside the snapshot is stale.
        source.Status = ResolveStatus(EvaluationModes.Normalize(EvaluationMode), source);
        source.UpdatedAt = now;
        var isNewAggregate = _loadedEvaluation is null;
        _evaluationRepository.SaveAggregate(source, StudentWorkItems.ToList(), isNewAggregate);
        _loadedEvaluation = source;
        // Keeps EvaluationId in step, so the next snapshot reuses this id instead of minting a new
        // Guid.
        EvaluationId = source.Id;
    }

    /// <summary>
    /// Same save as PersistStudentWorkProgress, but without the work-item guard or the field sync,
    /// and with failures caught.
    /// </summary>
    private void PersistEvaluationProgress()
    {
        if (_wasEvaluationMissing)
        {
            return;
        }

        try
        {
            var now = DateTime.UtcNow;
            var source = CreateEvaluationSnapshot(now);
            ApplyFirstStudentWorkItemToLegacyFields(source);
            source.Status = ResolveStatus(EvaluationModes.Normalize(EvaluationMode), source);
            source.UpdatedAt = now;
            var isNewAggregate = _loadedEvaluation is null;
            _evaluationRepository.SaveAggregate(source, StudentWorkItems.ToList(), isNewAggregate);
            _loadedEvaluation = source;
            EvaluationId = source.Id;
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into the message, not its text. The same string is
            // then raised as an app-level error.
            StatusText = "Evaluation source changes could not be saved. Diagnostic: classification=PERSISTENCE_FAILED; error=" + ex.GetType().Name;
            _appStatusMessageService.ShowError(StatusText, "evaluation-source-persistence", null, "Evaluation");
        }
    }

    /// <summary>
    /// Returns to the evaluation view without persisting unsaved form edits.
    /// </summary>
    public void Cancel() => _navigationService.NavigateTo("evaluation", false);
    /// <summary>
    /// Deletes the current evaluation when editing an existing record.
    /// </summary>
    public Task DeleteAsync()
    {
        // Nothing can be deleted before the record has been saved once.
        if (IsNew)
        {
            StatusText = "Save the evaluation before deleting it.";
            return Task.CompletedTask;
        }

        _evaluationRepository.Delete(EvaluationId);
        // Clears the active evaluation only if it points at the deleted id, so the active context
        // never names the removed record.
        if (_activeTeachingContextService.ActiveEvaluationId == EvaluationId)
        {
            _activeTeachingContextService.SetActiveEvaluation(null);
        }

        StatusText = "Evaluation deleted.";
        _navigationService.NavigateTo("evaluation", true);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Decides which target ids are stored. Student-work mode keeps the caller's Material,
    /// Worksheet and Lesson ids, takes the teaching material slot, and clears every review-target
    /// field.
    /// </summary>
    private void ApplyReviewTargetToEvaluation(TeachingEvaluation evaluation, string mode)
    {
        if (EvaluationModes.Normalize(mode) != "TeachingMaterialReview")
        {
            evaluation.TeachingMaterialContextItemId = EmptyToNull(TeachingMaterialSlot.ContextItemId ?? "");
            evaluation.ReviewTargetType = null;
            evaluation.ReviewTargetId = null;
            evaluation.ReviewTargetSource = null;
            return;
        }

        // In teaching-material mode these four ids are cleared first, so at most one is set again
        // by the switch below.
        evaluation.MaterialId = null;
        evaluation.WorksheetId = null;
        evaluation.LessonId = null;
        evaluation.TeachingMaterialContextItemId = null;
        // Without a target the stored type is "None", but the switch still branches on the raw
        // ReviewTargetType.
        evaluation.ReviewTargetType = HasReviewTarget ? ReviewTargetType : "None";
        evaluation.ReviewTargetId = HasReviewTarget ? ReviewTargetId : null;
        evaluation.ReviewTargetSource = ReviewTargetSource;

        // Example: type "Worksheet" with id "w7" stores WorksheetId "w7", and the Material, Lesson
        // and context ids stay null. "Note" and "ContextItem" both go to the context item id, and
        // any other type leaves all four null.
        switch (ReviewTargetType)
        {
            case "Material":
                evaluation.MaterialId = EmptyToNull(ReviewTargetId);
                break;
            case "Worksheet":
                evaluation.WorksheetId = EmptyToNull(ReviewTargetId);
                break;
            case "LessonPlan":
                evaluation.LessonId = EmptyToNull(ReviewTargetId);
                break;
            case "Note":
            case "ContextItem":
                evaluation.TeachingMaterialContextItemId = EmptyToNull(ReviewTargetId);
                break;
        }
    }

    /// <summary>
    /// Builds a new record from the current form without touching _loadedEvaluation. It reuses
    /// EvaluationId and the loaded CreatedAt when present.
    /// </summary>
    private TeachingEvaluation CreateEvaluationSnapshot(DateTime now)
    {
        var mode = EvaluationModes.Normalize(EvaluationMode);
        var evaluation = new TeachingEvaluation
        {
            Id = string.IsNullOrWhiteSpace(EvaluationId) ? Guid.NewGuid().ToString("N") : EvaluationId,
            CreatedAt = _loadedEvaluation?.CreatedAt ?? now,
            Title = string.IsNullOrWhiteSpace(Title) ? mode == "TeachingMaterialReview" ? "Teaching Material Review" : "Student Work Review" : Title.Trim(),
            EvaluationMode = mode,
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = EmptyToNull(LessonId),
            WorksheetId = EmptyToNull(WorksheetId),
            MaterialId = EmptyToNull(MaterialId),
            EvaluationType = string.IsNullOrWhiteSpace(EvaluationType) ? "Review" : EvaluationType,
            EvaluationDate = EvaluationDate?.DateTime.ToUniversalTime(),
            SchoolYear = EmptyToNull(SelectedSchoolYear),
            Term = EmptyToNull(SelectedTerm),
            AssignmentTitle = EmptyToNull(AssignmentTitle),
            EvaluationObjectives = EmptyToNull(EvaluationObjectives),
            EvaluationStandards = EmptyToNull(EvaluationStandards),
            Notes = EmptyToNull(Notes),
            AssignmentContextItemId = EmptyToNull(AssignmentSlot.ContextItemId ?? ""),
            SolutionContextItemId = EmptyToNull(SolutionSlot.ContextItemId ?? ""),
            EvaluationStandardsContextItemId = EmptyToNull(EvaluationStandardsSlot.ContextItemId ?? ""),
            StudentWorkContextItemId = EmptyToNull(SelectedStudentWorkItem?.SourceReferenceId ?? StudentWorkSlot.ContextItemId ?? ""),
            StudentProfileId = EmptyToNull(SelectedStudentWorkItem?.StudentProfileId ?? _studentProfileId),
            StudentAlias = EmptyToNull(SelectedStudentWorkItem?.StudentAlias ?? StudentAlias),
            AutoAssignStudent = AutoAssignStudent,
            TeacherNotes = EmptyToNull(TeacherNotes),
            ManualObservation = EmptyToNull(ManualObservation),
            ReviewFocus = EmptyToNull(BuildReviewFocus()),
            AiFeedbackText = EmptyToNull(TeachingMaterialFeedbackText),
            AiFeedbackCreatedAt = _loadedEvaluation?.AiFeedbackCreatedAt,
            AiFeedbackStatus = _loadedEvaluation?.AiFeedbackStatus,
            FilteredStudentText = EmptyToNull(FilteredStudentText),
            PrivacyPassReportId = EmptyToNull(_privacyPassReportId),
            PrivacyPassCompleted = PrivacyPassCompleted && !string.IsNullOrWhiteSpace(FilteredStudentText),
            PrivacyPassStatus = EmptyToNull(PrivacyPassStatus),
            PrivacyPassCompletedAt = PrivacyPassCompleted && !string.IsNullOrWhiteSpace(FilteredStudentText) ? _privacyPassCompletedAt : null,
            StudentFeedbackDraftText = EmptyToNull(StudentFeedbackDraftText),
            StudentFeedbackCreatedAt = _studentFeedbackCreatedAt,
            StudentFeedbackStatus = _loadedEvaluation?.StudentFeedbackStatus,
            StudentFeedbackParseStatus = EmptyToNull(StudentFeedbackParseStatus),
            StudentFeedbackReviewedText = EmptyToNull(StudentFeedbackReviewedText),
            StudentFeedbackReviewStatus = FeedbackReviewStatusToNull(StudentFeedbackReviewStatus),
            StudentFeedbackReviewedAt = string.Equals(StudentFeedbackReviewStatus, "None", StringComparison.OrdinalIgnoreCase)
                ? null
                : _studentFeedbackReviewedAt,
            StudentFeedbackReviewerNote = EmptyToNull(StudentFeedbackReviewerNote)
        };
        // Applied after the initializer so teaching-material mode can clear or replace the ids set
        // there.
        ApplyReviewTargetToEvaluation(evaluation, mode);
        evaluation.Status = ResolveStatus(mode, evaluation);
        evaluation.UpdatedAt = now;
        return evaluation;
    }

    /// <summary>
    /// Mirrors the first work item onto the single-student columns of the evaluation. With no
    /// items, every such column is cleared and PrivacyPassCompleted is false.
    /// </summary>
    private void ApplyFirstStudentWorkItemToLegacyFields(TeachingEvaluation evaluation)
    {
        var first = StudentWorkItems.FirstOrDefault();
        if (first is null)
        {
            evaluation.StudentWorkContextItemId = null;
            evaluation.StudentProfileId = null;
            evaluation.StudentAlias = null;
            evaluation.FilteredStudentText = null;
            evaluation.PrivacyPassReportId = null;
            evaluation.PrivacyPassCompleted = false;
            evaluation.PrivacyPassStatus = null;
            evaluation.PrivacyPassCompletedAt = null;
            evaluation.StudentFeedbackDraftText = null;
            evaluation.StudentFeedbackCreatedAt = null;
            evaluation.StudentFeedbackStatus = null;
            evaluation.StudentFeedbackParseStatus = null;
            evaluation.StudentFeedbackReviewedText = null;
            evaluation.StudentFeedbackReviewStatus = null;
            evaluation.StudentFeedbackReviewedAt = null;
            evaluation.StudentFeedbackReviewerNote = null;
            return;
        }

        evaluation.StudentWorkContextItemId = EmptyToNull(first.SourceReferenceId ?? "");
        evaluation.StudentProfileId = EmptyToNull(first.StudentProfileId ?? "");
        evaluation.StudentAlias = EmptyToNull(first.StudentAlias ?? "");
        evaluation.FilteredStudentText = EmptyToNull(first.FilteredText ?? "");
        evaluation.PrivacyPassReportId = EmptyToNull(first.PrivacyPassReportId ?? "");
        // Completion needs the item's filtered text, and its completion time is kept only when
        // completion holds.
        evaluation.PrivacyPassCompleted = first.PrivacyPassCompleted && !string.IsNullOrWhiteSpace(first.FilteredText);
        evaluation.PrivacyPassStatus = EmptyToNull(first.PrivacyPassStatus ?? "");
        evaluation.PrivacyPassCompletedAt = evaluation.PrivacyPassCompleted ? first.PrivacyPassCompletedAt : null;
        evaluation.StudentFeedbackDraftText = EmptyToNull(first.FeedbackDraftText ?? "");
        // Creation time and the "DraftGenerated" status exist only alongside draft text. A blank
        // draft nulls both.
        evaluation.StudentFeedbackCreatedAt = string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText) ? null : first.FeedbackCreatedAt;
        evaluation.StudentFeedbackStatus = string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText) ? null : "DraftGenerated";
        evaluation.StudentFeedbackParseStatus = EmptyToNull(first.FeedbackParseStatus ?? "");
        evaluation.StudentFeedbackReviewedText = EmptyToNull(first.ReviewedFeedbackText ?? "");
        evaluation.StudentFeedbackReviewStatus = FeedbackReviewStatusToNull(first.ReviewStatus);
        // The reviewed time is dropped when the normalized review status equals "None" in any
        // letter case.
        evaluation.StudentFeedbackReviewedAt = string.Equals(NorraVio.Models.StudentFeedbackReviewStatus.Normalize(first.ReviewStatus), "None", StringComparison.OrdinalIgnoreCase)
            ? null
            : first.ReviewedAt;
        evaluation.StudentFeedbackReviewerNote = EmptyToNull(first.ReviewerNote ?? "");
    }

    /// <summary>
    /// Builds the export package for the selected work item. The sync call comes first so the item
    /// holds the latest field edits.
    /// </summary>
    private DocumentOutputPackage BuildStudentFeedbackDocumentPackage(string audience)
    {
        SyncCurrentStudentWorkItemFromFields();
        if (SelectedStudentWorkItem is null)
        {
            // With no selected item, a placeholder package comes back with only kind, audience,
            // title and subtitle set.
            return new DocumentOutputPackage
            {
                Kind = "StudentFeedback",
                Audience = audience,
                Title = "Student Feedback",
                Subtitle = "No selected student work"
            };
        }

        // Reviewed content is enabled only when both the privacy pass check and the review-status
        // check pass.
        var package = _documentOutputBuilder.BuildStudentFeedbackPackage(
            CreateEvaluationSnapshot(DateTime.UtcNow),
            SelectedStudentWorkItem,
            audience,
            IsCurrentPrivacyPassAuthorized() && IsReviewedFeedbackOutputStatusAllowed());
        // Provenance is attached only for a finished, uncanceled run that recorded a model name. A
        // work item id that is not a Guid becomes null.
        var debug = LastStudentFeedbackDebugSnapshot;
        if (debug is not null && !debug.IsCanceled && !string.IsNullOrWhiteSpace(debug.ModelName))
        {
            package.Provenance = new AiContentProvenanceService(null).CreateProvenance(
                AiContentOrigin.AiRevised,
                package.Kind,
                debug.ModelName,
                debug.TaskKind.ToString(),
                Guid.TryParse(SelectedStudentWorkItem.Id, out var workItemId) ? workItemId : null,
                new DateTimeOffset(package.CreatedAt.ToUniversalTime()));
        }

        package.Subject = EmptyToNull(Subject);
        package.ClassroomName = HasClassroom ? EmptyToNull(ClassroomName) : null;
        package.SequenceName = string.IsNullOrWhiteSpace(SequenceId) ? null : EmptyToNull(SequenceName);
        package.LessonName = string.IsNullOrWhiteSpace(LessonId) ? null : EmptyToNull(LessonName);
        // The name guards keep ResetState placeholders out of output, e.g. SequenceId "" gives a
        // null SequenceName instead of "No sequence".
        return package;
    }

    /// <summary>
    /// Checks run in order. The last message is the fallback when reviewed feedback exists but its
    /// status is not allowed for output.
    /// </summary>
    private string GetReviewedFeedbackOutputBlockMessage()
    {
        if (SelectedStudentWorkItem is null)
        {
            return "Select a student work item first.";
        }

        if (!HasReviewedFeedback)
        {
            return "There is no teacher-reviewed feedback to output yet.";
        }

        return "Accept or edit feedback before exporting.";
    }

    /// <summary>
    /// Allows "Accepted" or "TeacherEdited" in any case. A record whose review status was missing
    /// passes only when reviewed text exists, e.g. missing status with text "Nice work" returns
    /// true.
    /// </summary>
    private bool IsReviewedFeedbackOutputStatusAllowed()
        => string.Equals(StudentFeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase)
            || string.Equals(StudentFeedbackReviewStatus, "TeacherEdited", StringComparison.OrdinalIgnoreCase)
            || (_studentFeedbackReviewStatusWasMissing && !string.IsNullOrWhiteSpace(StudentFeedbackReviewedText));

    /// <summary>
    /// Fails early on an incomplete pass or when sensitive support data was flagged. Only then is
    /// the service asked to confirm the filtered text against the report and the raw text.
    /// </summary>
    private bool IsCurrentPrivacyPassAuthorized()
    {
        if (!PrivacyPassCompleted || _privacyPassContainsSensitiveSupportData)
        {
            return false;
        }

        // Passes the student work slot's id, not the selected item's source reference, and reads
        // only the Authorized flag of the result.
        return _privacyPassService.AuthorizeFilteredText(
            _privacyPassReportId,
            FilteredStudentText,
            StudentAlias,
            SelectedStudentWorkContextItemId,
            EvaluationId,
            null,
            null,
            ResolveSelectedStudentWorkRawText()).Authorized;
    }

    /// <summary>
    /// Adds the note only for records whose review status was missing, which matches the fallback
    /// allowed in IsReviewedFeedbackOutputStatusAllowed.
    /// </summary>
    private string WithMissingFeedbackStatusWarning(string message)
        => _studentFeedbackReviewStatusWasMissing
            ? message + " Reviewed feedback status was missing; exported text only."
            : message;

    /// <summary>
    /// Each of these turns a null slot id into "" before calling EmptyToNull.
    /// </summary>
    private string SelectedAssignmentContextItemId => EmptyToNull(AssignmentSlot.ContextItemId ?? "");
    private string SelectedSolutionContextItemId => EmptyToNull(SolutionSlot.ContextItemId ?? "");
    private string SelectedStandardsContextItemId => EmptyToNull(EvaluationStandardsSlot.ContextItemId ?? "");
    private string SelectedStudentWorkContextItemId => EmptyToNull(StudentWorkSlot.ContextItemId ?? "");
    private string SelectedTeachingMaterialContextItemId => EmptyToNull(TeachingMaterialSlot.ContextItemId ?? "");

    /// <summary>
    /// Each collection is cleared before refilling, so repeated calls never add duplicates.
    /// </summary>
    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        foreach (var year in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(year);
        }

        TermOptions.Clear();
        foreach (var term in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(term);
        }

        EvaluationTypeOptions.Clear();
        foreach (var type in EvaluationViewModel.GetEvaluationTypes(false))
        {
            EvaluationTypeOptions.Add(type);
        }

        // "Review" is the default type in ResetState, ApplyNewDefaults and both save paths, so it
        // is put first when the provided list lacks it.
        if (!EvaluationTypeOptions.Contains("Review"))
        {
            EvaluationTypeOptions.Insert(0, "Review");
        }
    }
    /// <summary>
    /// Returns the studio to a blank student-work draft. Clearing _wasEvaluationMissing lets saves
    /// run again.
    /// </summary>
    private void ResetState()
    {
        _loadedEvaluation = null;
        _loadedClassroom = null;
        _wasEvaluationMissing = false;
        Title = "";
        EvaluationMode = "StudentWorkReview";
        EvaluationType = "Review";
        EvaluationDate = DateTimeOffset.Now;
        SelectedSchoolYear = "";
        SelectedTerm = "";
        AssignmentTitle = "";
        EvaluationObjectives = "";
        EvaluationStandards = "";
        Notes = "";
        TeacherNotes = "";
        ManualObservation = "";
        TeachingMaterialFeedbackText = "";
        TeachingMaterialFeedbackStatusText = "";
        TeachingMaterialReviewParseStatus = "";
        TeachingMaterialReviewPromptPreviewText = "";
        LastTeachingMaterialReviewDebugSnapshot = null;
        StudentFeedbackDraftText = "";
        StudentFeedbackStatusText = "";
        StudentFeedbackParseStatus = "";
        StudentFeedbackDiagnosticText = "";
        _studentFeedbackCreatedAt = null;
        StudentFeedbackReviewedText = "";
        // "None" here matches the check that nulls the reviewed time on save.
        StudentFeedbackReviewStatus = "None";
        _studentFeedbackReviewedAt = null;
        StudentFeedbackReviewerNote = "";
        _studentFeedbackReviewStatusWasMissing = false;
        LastStudentFeedbackDebugSnapshot = null;
        FilteredStudentText = "";
        _privacyPassReportId = "";
        PrivacyPassCompleted = false;
        PrivacyPassStatus = "";
        _privacyPassCompletedAt = null;
        _privacyPassContainsSensitiveSupportData = false;
        Status = "Draft";
        AutoAssignStudent = false;
        _studentProfileId = "";
        StudentAlias = "";
        HasClassroom = false;
        ClassroomName = "No classroom selected";
        ClassroomContextText = "No classroom selected. This review will be standalone.";
        Subject = "";
        GradeLevel = "";
        InstitutionType = "";
        PerformanceLevel = "";
        SequenceId = "";
        WorksheetId = "";
        LessonId = "";
        MaterialId = "";
        SequenceName = "No sequence";
        WorksheetName = "No worksheet";
        LessonName = "No lesson";
        MaterialName = "No material";
        StudentWorkSlot.Clear();
        AssignmentSlot.Clear();
        SolutionSlot.Clear();
        EvaluationStandardsSlot.Clear();
        TeachingMaterialSlot.Clear();
        ReviewTargetType = "None";
        ReviewTargetId = "";
        ReviewTargetTitle = "";
        ReviewTargetScope = "";
        ReviewTargetSubtitle = "";
        ReviewTargetIsMetadataOnly = false;
        ReviewTargetWarning = "";
        ReviewTargetSource = "None";
        _reviewResultTargetKey = "";
        ClearFocus();
        // The work-item list is emptied last, after the slots and focus are cleared.
        StudentWorkItems.Clear();
    }
    /// <summary>
    /// Needs _loadedClassroom set first: a classroom's school year and term win over the service
    /// defaults, e.g. a classroom term of "" falls back to GetDefaultTerm().
    /// </summary>
    private void ApplyNewDefaults(EvaluationStudioNavigationParameter parameter)
    {
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_loadedClassroom?.SchoolYear) ? _loadedClassroom.SchoolYear : ResolveDefaultSchoolYear();
        SelectedTerm = !string.IsNullOrWhiteSpace(_loadedClassroom?.Term) ? _loadedClassroom.Term : _termSuggestionService.GetDefaultTerm();
        // The DateTimeOffset constructor takes its offset from the DateTime's Kind: zero for Utc,
        // the local offset otherwise.
        EvaluationDate = parameter.InitialDate.HasValue ? new DateTimeOffset(parameter.InitialDate.Value) : DateTimeOffset.Now;
        EvaluationType = string.IsNullOrWhiteSpace(parameter.InitialEvaluationType) ? "Review" : parameter.InitialEvaluationType;
    }
}

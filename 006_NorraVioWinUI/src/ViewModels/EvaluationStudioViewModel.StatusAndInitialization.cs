/*
 * Derives the evaluation studio's bindable state for two modes, student work review and teaching
 * material review: button gates, step and status text, visibility flags and read-only debug lines
 * built from the last AI debug snapshot. Most members are computed getters with no setters, so the
 * few setters here raise change notifications for the getters that read their backing fields, and
 * bindings refresh when SetProperty reports a change. InitializeAsync fills this state from a
 * navigation parameter. A new evaluation gets defaults, a missing one gets defaults plus a
 * not-found status, and a stored one has its fields copied from the repository record, then its
 * student work items are loaded or built from evaluation-level fields and the first is selected.
 * The whole load runs synchronously with _isInitializing raised, and the flag is cleared in a
 * finally block.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Evaluation;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Maps the selected item's review state to the primary step label. NeedsText, TextReady and
    /// PrivacyReady share "Generate Feedback Draft", so they differ only in other UI cues. Any
    /// state not listed falls to "Select student work".
    /// </summary>
    public string CurrentStudentWorkStepText => SelectedStudentWorkReviewState switch
    {
        StudentWorkReviewState.NoWork => "Add Student Work",
        StudentWorkReviewState.NeedsText => "Generate Feedback Draft",
        StudentWorkReviewState.TextReady => "Generate Feedback Draft",
        StudentWorkReviewState.PrivacyChecking => "Checking privacy...",
        StudentWorkReviewState.PrivacyReady => "Generate Feedback Draft",
        StudentWorkReviewState.GeneratingDraft => "Preparing feedback...",
        StudentWorkReviewState.PrivacyBlocked => "Feedback generation blocked",
        StudentWorkReviewState.DraftReady => "Review feedback draft",
        StudentWorkReviewState.Reviewed => "Preview or export reviewed feedback",
        _ => "Select student work"
    };

    /// <summary>
    /// Accept and reject use identical gates: student work mode, a selected item and an existing
    /// draft. Neither checks the privacy pass; that check applies only when reviewed feedback
    /// leaves the app through copy or output.
    /// </summary>
    public bool CanAcceptStudentFeedback =>
        EvaluationMode == EvaluationModes.StudentWorkReview
        && SelectedStudentWorkItem is not null
        && HasStudentFeedbackDraft;

    public bool CanRejectStudentFeedback =>
        EvaluationMode == EvaluationModes.StudentWorkReview
        && SelectedStudentWorkItem is not null
        && HasStudentFeedbackDraft;

    /// <summary>
    /// Copying reviewed feedback reuses the output gate, so it is blocked by the same privacy and
    /// status rules as export. Draft copying checks only selection and draft presence, and not the
    /// mode.
    /// </summary>
    public bool CanCopyReviewedFeedback => CanOutputReviewedFeedback;
    public bool CanCopyDraftFeedback => SelectedStudentWorkItem is not null && HasStudentFeedbackDraft;
    public bool CanCopyStudentFeedbackDraft => CanCopyDraftFeedback;
    /// <summary>
    /// All four conditions must hold. Because &amp;&amp; short-circuits,
    /// IsCurrentPrivacyPassAuthorized and IsReviewedFeedbackOutputStatusAllowed run only when an
    /// item is selected and reviewed text exists.
    /// </summary>
    public bool CanOutputReviewedFeedback =>
        SelectedStudentWorkItem is not null
        && HasReviewedFeedback
        && IsCurrentPrivacyPassAuthorized()
        && IsReviewedFeedbackOutputStatusAllowed();

    /// <summary>
    /// Reset is offered when anything reviewed could be cleared: reviewed text, an Accepted,
    /// Rejected or TeacherEdited status in any letter case, or a non-blank reviewer note. A status
    /// such as "Pending" with no text and no note leaves reset disabled.
    /// </summary>
    public bool CanResetReviewedFeedback =>
        SelectedStudentWorkItem is not null
        && (HasReviewedFeedback
            || string.Equals(StudentFeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase)
            || string.Equals(StudentFeedbackReviewStatus, "Rejected", StringComparison.OrdinalIgnoreCase)
            || string.Equals(StudentFeedbackReviewStatus, "TeacherEdited", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(StudentFeedbackReviewerNote));

    /// <summary>
    /// A new snapshot notifies the has-snapshot flag, the panel visibility and, through
    /// RaiseStudentFeedbackDebugPropertiesChanged, the computed debug lines. Assigning an equal
    /// value raises nothing when SetProperty reports no change.
    /// </summary>
    public AiDebugSnapshot? LastStudentFeedbackDebugSnapshot
    {
        get => _lastStudentFeedbackDebugSnapshot;
        private set
        {
            if (SetProperty(ref _lastStudentFeedbackDebugSnapshot, value))
            {
                RaisePropertyChanged(nameof(HasStudentFeedbackDebugSnapshot));
                RaisePropertyChanged(nameof(StudentFeedbackDebugVisibility));
                RaiseStudentFeedbackDebugPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// A null snapshot means no student feedback request has been captured, so the debug panel
    /// collapses.
    /// </summary>
    public bool HasStudentFeedbackDebugSnapshot => LastStudentFeedbackDebugSnapshot is not null;

    public Visibility StudentFeedbackDebugVisibility =>
        HasStudentFeedbackDebugSnapshot ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// StudentFeedbackDebugParseText reads this value, so it is notified whenever the value
    /// changes.
    /// </summary>
    public string StudentFeedbackParseStatus
    {
        get => _studentFeedbackParseStatus;
        private set
        {
            if (SetProperty(ref _studentFeedbackParseStatus, value))
            {
                RaisePropertyChanged(nameof(StudentFeedbackDebugParseText));
            }
        }
    }

    /// <summary>
    /// Each debug line interpolates a member of a possibly null snapshot. With no snapshot, the
    /// label prints with an empty value, for example "Provider: ".
    /// </summary>
    public string StudentFeedbackDebugProviderText =>
        $"Provider: {LastStudentFeedbackDebugSnapshot?.ProviderName}";

    public string StudentFeedbackDebugEndpointText =>
        $"Endpoint: {LastStudentFeedbackDebugSnapshot?.Endpoint}";

    public string StudentFeedbackDebugModelText =>
        $"Model: {LastStudentFeedbackDebugSnapshot?.ModelName}";

    public string StudentFeedbackDebugProcessingModeText =>
        $"Mode: {LastStudentFeedbackDebugSnapshot?.AiProcessingMode}";

    public string StudentFeedbackDebugTaskText =>
        $"Task: {LastStudentFeedbackDebugSnapshot?.TaskKind}";

    /// <summary>
    /// Nullable booleans are compared with true, so a missing snapshot or a false flag both read
    /// "No" rather than failing.
    /// </summary>
    public string StudentFeedbackDebugStudentDataText =>
        $"Student data: {(LastStudentFeedbackDebugSnapshot?.ContainsStudentData == true ? "Yes" : "No")}";

    public string StudentFeedbackDebugPrivacyPassText =>
        $"Privacy Pass: {(LastStudentFeedbackDebugSnapshot?.PrivacyPassCompleted == true ? "Completed" : "Not completed")}";

    public string StudentFeedbackDebugPrivacyReportText =>
        $"Privacy report id: {LastStudentFeedbackDebugSnapshot?.PrivacyPassReportId}";

    public string StudentFeedbackDebugEndpointLocalText =>
        $"Endpoint local: {(LastStudentFeedbackDebugSnapshot?.EndpointIsLocal == true ? "Yes" : "No")}";

    public string StudentFeedbackDebugStandardsPresentText =>
        $"Standards present: {(LastStudentFeedbackDebugSnapshot?.StandardsPresent == true ? "Yes" : "No")}";

    public string StudentFeedbackDebugStandardsMetadataOnlyText =>
        $"Standards metadata-only: {(LastStudentFeedbackDebugSnapshot?.StandardsMetadataOnly == true ? "Yes" : "No")}";

    public string StudentFeedbackDebugSafetyText =>
        $"Safety decision: {LastStudentFeedbackDebugSnapshot?.SafetyDecision}";

    /// <summary>
    /// The ?? 0 keeps the line numeric when no snapshot exists, giving "Estimated input tokens: 0".
    /// </summary>
    public string StudentFeedbackDebugEstimatedTokensText =>
        $"Estimated input tokens: {LastStudentFeedbackDebugSnapshot?.EstimatedInputTokens ?? 0}";

    /// <summary>
    /// A blank parse status reads "Structured parse: Not run". Any other value is shown exactly as
    /// stored.
    /// </summary>
    public string StudentFeedbackDebugParseText =>
        string.IsNullOrWhiteSpace(StudentFeedbackParseStatus)
            ? "Structured parse: Not run"
            : StudentFeedbackParseStatus;

    /// <summary>
    /// When the snapshot or its PromptPreview is null, a fixed notice replaces the prompt text.
    /// </summary>
    public string StudentFeedbackPromptPreviewText =>
        LastStudentFeedbackDebugSnapshot?.PromptPreview ?? "Prompt preview hidden for student-data safety.";

    /// <summary>
    /// The diagnostic text drives its own visibility, so the setter also notifies
    /// StudentFeedbackDiagnosticVisibility.
    /// </summary>
    public string StudentFeedbackDiagnosticText
    {
        get => _studentFeedbackDiagnosticText;
        private set
        {
            if (SetProperty(ref _studentFeedbackDiagnosticText, value))
            {
                RaisePropertyChanged(nameof(StudentFeedbackDiagnosticVisibility));
            }
        }
    }

    public Visibility StudentFeedbackDiagnosticVisibility =>
        string.IsNullOrWhiteSpace(StudentFeedbackDiagnosticText)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public string StudentFeedbackStandardsGuidanceText =>
        "Evaluation standards can guide qualitative feedback. NorraVio does not assign points, grades, rubric levels, or pass/fail decisions.";

    /// <summary>
    /// Returns an empty string when no standards item is assigned, which collapses the status
    /// through StudentFeedbackStandardsStatusVisibility. If an id is assigned but the lookup
    /// returns null, the "== true" test is false, so "Standards available" is shown.
    /// </summary>
    public string StudentFeedbackStandardsStatusText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(EvaluationStandardsSlot.ContextItemId))
            {
                return "";
            }

            return GetEvaluationStandardsContextItem()?.IsMetadataOnly == true
                ? "This file is metadata-only. The file contents were not read."
                : "Standards available for feedback guidance.";
        }
    }

    public Visibility StudentFeedbackStandardsStatusVisibility =>
        string.IsNullOrWhiteSpace(StudentFeedbackStandardsStatusText)
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Teaching material feedback needs teaching mode, no run in progress, an empty student work
    /// slot and a target that can be reviewed. A filled student work slot blocks generation even in
    /// teaching mode.
    /// </summary>
    public bool CanGenerateTeachingMaterialFeedback =>
        EvaluationMode == EvaluationModes.TeachingMaterialReview
        && !IsTeachingMaterialFeedbackBusy
        && string.IsNullOrWhiteSpace(StudentWorkSlot.ContextItemId)
        && ReviewTargetCanReview;

    /// <summary>
    /// Busy changes re-evaluate the generate gate, so the button disables while a run is in
    /// progress and the progress indicator appears.
    /// </summary>
    public bool IsTeachingMaterialFeedbackBusy
    {
        get => _isTeachingMaterialFeedbackBusy;
        private set
        {
            if (SetProperty(ref _isTeachingMaterialFeedbackBusy, value))
            {
                RaisePropertyChanged(nameof(CanGenerateTeachingMaterialFeedback));
                RaisePropertyChanged(nameof(TeachingMaterialFeedbackBusyVisibility));
            }
        }
    }

    public Visibility TeachingMaterialFeedbackBusyVisibility =>
        IsTeachingMaterialFeedbackBusy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A blank backing value reads as the "Select one review target first." prompt. InitializeAsync
    /// relies on this by storing "" when the evaluation has no feedback status.
    /// </summary>
    public string TeachingMaterialFeedbackStatusText
    {
        get => string.IsNullOrWhiteSpace(_teachingMaterialFeedbackStatusText)
            ? "Select one review target first."
            : _teachingMaterialFeedbackStatusText;
        private set => SetProperty(ref _teachingMaterialFeedbackStatusText, value);
    }

    /// <summary>
    /// This setter is public, unlike most here. The feedback text feeds the apply gate, the copy
    /// gate, target matching and the readiness and header text, so each of these is notified on
    /// change.
    /// </summary>
    public string TeachingMaterialFeedbackText
    {
        get => _teachingMaterialFeedbackText;
        set
        {
            if (SetProperty(ref _teachingMaterialFeedbackText, value))
            {
                RaisePropertyChanged(nameof(CanApplyTeachingMaterialFeedback));
                RaisePropertyChanged(nameof(CanCopyTeachingMaterialReview));
                RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
                RaisePropertyChanged(nameof(ImprovedCopyReadinessText));
                RaisePropertyChanged(nameof(ReviewResultTargetHeaderText));
                RaisePropertyChanged(nameof(ReviewResultTargetHeaderVisibility));
            }
        }
    }

    /// <summary>
    /// Creating an improved copy requires teaching mode, feedback text, a target that is not
    /// metadata-only and is of a supported type, and a review produced for this same target.
    /// </summary>
    public bool CanApplyTeachingMaterialFeedback =>
        EvaluationMode == EvaluationModes.TeachingMaterialReview
        && !string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText)
        && HasReviewTarget
        && !ReviewTargetIsMetadataOnly
        && ReviewResultMatchesCurrentTarget
        && ReviewTargetSupportsImprovedCopy;

    /// <summary>
    /// Only these three target types, matched in any case, support an improved copy. Any other type
    /// value fails.
    /// </summary>
    public bool ReviewTargetSupportsImprovedCopy =>
        string.Equals(ReviewTargetType, "Material", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ReviewTargetType, "Worksheet", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ReviewTargetType, "LessonPlan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key stored when the review was produced must equal a freshly built key for the current
    /// target, ignoring case. An empty stored key never matches, so a review with no recorded
    /// target cannot be applied.
    /// </summary>
    public bool ReviewResultMatchesCurrentTarget =>
        !string.IsNullOrWhiteSpace(_reviewResultTargetKey)
        && string.Equals(_reviewResultTargetKey, BuildReviewTargetKey(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in the same order as the conditions in CanApplyTeachingMaterialFeedback, so the
    /// first failing condition supplies the message. The text is empty outside teaching mode, and
    /// the last line appears only when every gate passes.
    /// </summary>
    public string ImprovedCopyReadinessText
    {
        get
        {
            if (EvaluationMode != EvaluationModes.TeachingMaterialReview)
            {
                return "";
            }

            if (!HasReviewTarget)
            {
                return "Select a Material, Worksheet, or Lesson Plan target to create an improved copy.";
            }

            if (ReviewTargetIsMetadataOnly)
            {
                return "Cannot create improved copy from metadata-only target.";
            }

            if (!ReviewTargetSupportsImprovedCopy)
            {
                return "Improved copy is available for Materials, Worksheets, and Lesson Plans.";
            }

            if (string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText))
            {
                return "Generate a review before creating an improved copy.";
            }

            if (!ReviewResultMatchesCurrentTarget)
            {
                return "Review target changed. Generate a new review before creating an improved copy.";
            }

            return "Creates a safe editable copy with review suggestions attached. Original stays unchanged.";
        }
    }

    /// <summary>
    /// Visibility depends on the mode alone. Inside teaching mode the readiness text is never
    /// empty, so the area always has something to show.
    /// </summary>
    public Visibility ImprovedCopyReadinessVisibility =>
        EvaluationMode == EvaluationModes.TeachingMaterialReview
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Copying a review needs only teaching mode and non-blank text. Unlike applying, it does not
    /// require the review to match the current target.
    /// </summary>
    public bool CanCopyTeachingMaterialReview =>
        EvaluationMode == EvaluationModes.TeachingMaterialReview
        && !string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText);

    /// <summary>
    /// Mirrors the student snapshot setter: the flag, the visibility and the teaching material
    /// debug lines are notified together.
    /// </summary>
    public AiDebugSnapshot? LastTeachingMaterialReviewDebugSnapshot
    {
        get => _lastTeachingMaterialReviewDebugSnapshot;
        private set
        {
            if (SetProperty(ref _lastTeachingMaterialReviewDebugSnapshot, value))
            {
                RaisePropertyChanged(nameof(HasTeachingMaterialReviewDebugSnapshot));
                RaisePropertyChanged(nameof(TeachingMaterialReviewDebugVisibility));
                RaiseTeachingMaterialDebugPropertiesChanged();
            }
        }
    }

    public bool HasTeachingMaterialReviewDebugSnapshot => LastTeachingMaterialReviewDebugSnapshot is not null;

    public Visibility TeachingMaterialReviewDebugVisibility =>
        HasTeachingMaterialReviewDebugSnapshot ? Visibility.Visible : Visibility.Collapsed;

    public string TeachingMaterialReviewPromptPreviewText
    {
        get => _teachingMaterialReviewPromptPreviewText;
        private set => SetProperty(ref _teachingMaterialReviewPromptPreviewText, value);
    }

    public string TeachingMaterialReviewParseStatus
    {
        get => _teachingMaterialReviewParseStatus;
        private set
        {
            if (SetProperty(ref _teachingMaterialReviewParseStatus, value))
            {
                RaisePropertyChanged(nameof(TeachingMaterialReviewDebugParseText));
            }
        }
    }

    public string TeachingMaterialReviewDebugProviderText =>
        $"Provider: {LastTeachingMaterialReviewDebugSnapshot?.ProviderName}";

    public string TeachingMaterialReviewDebugEndpointText =>
        $"Endpoint: {LastTeachingMaterialReviewDebugSnapshot?.Endpoint}";

    public string TeachingMaterialReviewDebugModelText =>
        $"Model: {LastTeachingMaterialReviewDebugSnapshot?.ModelName}";

    public string TeachingMaterialReviewDebugTaskText =>
        $"Task: {LastTeachingMaterialReviewDebugSnapshot?.TaskKind}";

    public string TeachingMaterialReviewDebugEstimatedTokensText =>
        $"Estimated input tokens: {LastTeachingMaterialReviewDebugSnapshot?.EstimatedInputTokens ?? 0}";

    /// <summary>
    /// With no snapshot, all three values print as 0 rather than as blanks, so the line keeps its
    /// shape.
    /// </summary>
    public string TeachingMaterialReviewDebugMaxOutputTokensText =>
        LastTeachingMaterialReviewDebugSnapshot is null
            ? "Requested max output tokens: 0; Effective max output tokens: 0; Resolved context size: 0"
            : $"Requested max output tokens: {LastTeachingMaterialReviewDebugSnapshot.RequestedMaxOutputTokens}; Effective max output tokens: {LastTeachingMaterialReviewDebugSnapshot.EffectiveMaxOutputTokens}; Resolved context size: {LastTeachingMaterialReviewDebugSnapshot.ResolvedContextSize}";

    public string TeachingMaterialReviewDebugResultText =>
        $"Result: {LastTeachingMaterialReviewDebugSnapshot?.ResultStatus}";

    public string TeachingMaterialReviewDebugSubjectText =>
        $"Subject: {LastTeachingMaterialReviewDebugSnapshot?.Subject}";

    public string TeachingMaterialReviewDebugGradeLevelText =>
        $"Grade level: {LastTeachingMaterialReviewDebugSnapshot?.GradeLevel}";

    public string TeachingMaterialReviewDebugClassroomText =>
        $"Classroom: {LastTeachingMaterialReviewDebugSnapshot?.ClassroomName}";

    public string TeachingMaterialReviewDebugSequenceText =>
        $"Sequence: {LastTeachingMaterialReviewDebugSnapshot?.SequenceName}";

    public string TeachingMaterialReviewDebugLessonText =>
        $"Lesson: {LastTeachingMaterialReviewDebugSnapshot?.LessonName}";

    public string TeachingMaterialReviewDebugLearningObjectiveText =>
        $"Learning objective: {LastTeachingMaterialReviewDebugSnapshot?.LearningObjective}";

    /// <summary>
    /// The target and lesson scope lines fall back to the bare label when no snapshot exists,
    /// because their interpolations dereference the snapshot without ?.
    /// </summary>
    public string TeachingMaterialReviewDebugTargetText =>
        LastTeachingMaterialReviewDebugSnapshot is null
            ? "Target: "
            : $"Target: {LastTeachingMaterialReviewDebugSnapshot.ReviewTargetType} | Id: {LastTeachingMaterialReviewDebugSnapshot.EffectiveReviewTargetId} | Source: {LastTeachingMaterialReviewDebugSnapshot.EffectiveReviewTargetSource}";

    public string TeachingMaterialReviewDebugLessonScopeText =>
        LastTeachingMaterialReviewDebugSnapshot is null
            ? "Lesson scope: "
            : $"Lesson scope: {LastTeachingMaterialReviewDebugSnapshot.ReviewLessonScopeMode} | Duration source: {LastTeachingMaterialReviewDebugSnapshot.LessonReviewDurationSource} | Phase duration sum: {LastTeachingMaterialReviewDebugSnapshot.LessonReviewFinalPhaseDurationSum} | Generic context suppressed: {(LastTeachingMaterialReviewDebugSnapshot.LessonReviewGenericContextSuppressed ? "Yes" : "No")}";

    public string TeachingMaterialReviewDebugPackagePreviewText =>
        LastTeachingMaterialReviewDebugSnapshot?.ReviewPackagePreview ?? "";

    public string TeachingMaterialReviewDebugPromptPreviewText =>
        TeachingMaterialReviewPromptPreviewText;

    /// <summary>
    /// A non-blank parse status is passed through AppendTeachingMaterialReviewScopeDiagnostics
    /// before display. A blank status reads "Structured parse: Not run".
    /// </summary>
    public string TeachingMaterialReviewDebugParseText =>
        string.IsNullOrWhiteSpace(TeachingMaterialReviewParseStatus)
            ? "Structured parse: Not run"
            : AppendTeachingMaterialReviewScopeDiagnostics(TeachingMaterialReviewParseStatus);

    /// <summary>
    /// The body runs synchronously and returns a completed task from each branch. _isInitializing
    /// is true for the whole body and is cleared in finally, even on an early return or an
    /// exception.
    /// </summary>
    public Task InitializeAsync(EvaluationStudioNavigationParameter parameter)
    {
        _isInitializing = true;
        try
        {
            // Both calls run before the branch on IsNew, so the new, missing and loaded paths all
            // start from the same base.
            LoadOptions();
            ResetState();

            if (parameter.IsNew)
            {
                EvaluationId = "";
                // The classroom is resolved and its context loaded before the mode is set. The
                // mode is normalized from the parameter, and the title follows the mode.
                ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
                LoadClassroomContext(ClassroomId);
                EvaluationMode = EvaluationModes.Normalize(parameter.InitialEvaluationMode);
                Title = EvaluationMode == EvaluationModes.TeachingMaterialReview
                    ? "Teaching Material Review"
                    : "Student Work Review";
                ApplyNewDefaults(parameter);
                LoadSelectionOptions(parameter.SequenceId, parameter.WorksheetId, parameter.LessonId, parameter.MaterialId);
                // Only teaching mode applies a target passed in the parameter. Student work mode
                // ignores it.
                if (EvaluationMode == EvaluationModes.TeachingMaterialReview)
                {
                    ApplyInitialReviewTarget(parameter);
                }

                StatusText = EvaluationMode == EvaluationModes.TeachingMaterialReview
                    ? "Teaching Material Review loaded. Select one review target first."
                    : "Student Work Review loaded. Add or select student work to prepare feedback.";
                // When a target was resolved from the parameter, the generic loaded message is
                // replaced with one naming the target type.
                if (EvaluationMode == EvaluationModes.TeachingMaterialReview && HasReviewTarget)
                {
                    StatusText = $"{ReviewTargetTypeDisplayText} review target selected.";
                }
                // The new path finishes with ApplyActiveSelectionContext. The loaded path instead
                // calls ApplyActiveContext with the stored evaluation.
                ApplyActiveSelectionContext();
                return Task.CompletedTask;
            }

            // The id is trimmed before lookup, so surrounding whitespace in the parameter does not
            // cause a miss.
            EvaluationId = parameter.EvaluationId.Trim();
            var evaluation = _evaluationRepository.GetById(EvaluationId);
            if (evaluation is null)
            {
                // The missing path sets defaults much like a new evaluation but keeps the trimmed
                // id. It sets no title, applies no initial review target and loads no student work
                // items.
                _wasEvaluationMissing = true;
                ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
                LoadClassroomContext(ClassroomId);
                EvaluationMode = EvaluationModes.Normalize(parameter.InitialEvaluationMode);
                ApplyNewDefaults(parameter);
                LoadSelectionOptions(parameter.SequenceId, parameter.WorksheetId, parameter.LessonId, parameter.MaterialId);
                StatusText = "Evaluation not found. Return to Evaluation and refresh the list.";
                return Task.CompletedTask;
            }

            _loadedEvaluation = evaluation;
            // A null classroom id becomes "" before its context is loaded.
            ClassroomId = evaluation.ClassroomId ?? "";
            LoadClassroomContext(ClassroomId);
            EvaluationMode = evaluation.EvaluationMode;
            Title = evaluation.Title;
            EvaluationType = string.IsNullOrWhiteSpace(evaluation.EvaluationType) ? "Review" : evaluation.EvaluationType;
            // A stored date is converted to local time before wrapping, and a missing date stays
            // null.
            EvaluationDate = evaluation.EvaluationDate.HasValue
                ? new DateTimeOffset(evaluation.EvaluationDate.Value.ToLocalTime())
                : null;
            // A blank school year or term falls back to the computed default rather than staying
            // empty.
            SelectedSchoolYear = string.IsNullOrWhiteSpace(evaluation.SchoolYear)
                ? ResolveDefaultSchoolYear()
                : evaluation.SchoolYear;
            SelectedTerm = string.IsNullOrWhiteSpace(evaluation.Term)
                ? _termSuggestionService.GetDefaultTerm()
                : evaluation.Term;
            AssignmentTitle = evaluation.AssignmentTitle ?? "";
            EvaluationObjectives = evaluation.EvaluationObjectives ?? "";
            EvaluationStandards = evaluation.EvaluationStandards ?? "";
            Notes = evaluation.Notes ?? "";
            TeacherNotes = evaluation.TeacherNotes ?? "";
            ManualObservation = evaluation.ManualObservation ?? "";
            TeachingMaterialFeedbackText = evaluation.AiFeedbackText ?? "";
            // A stored status such as "Draft" becomes "Feedback status: Draft". A blank one maps
            // to "", which the getter shows as the select-target prompt.
            TeachingMaterialFeedbackStatusText = string.IsNullOrWhiteSpace(evaluation.AiFeedbackStatus)
                ? ""
                : $"Feedback status: {evaluation.AiFeedbackStatus}";
            StudentFeedbackDraftText = evaluation.StudentFeedbackDraftText ?? "";
            StudentFeedbackParseStatus = evaluation.StudentFeedbackParseStatus ?? "";
            _studentFeedbackCreatedAt = evaluation.StudentFeedbackCreatedAt;
            StudentFeedbackReviewedText = evaluation.StudentFeedbackReviewedText ?? "";
            // This flag is taken from the raw stored fields before the resolved status is assigned
            // on the next line. It is true only when the stored status is blank but reviewed text
            // exists.
            _studentFeedbackReviewStatusWasMissing =
                string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewStatus)
                && !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewedText);
            StudentFeedbackReviewStatus = ResolveLoadedFeedbackReviewStatus(evaluation);
            _studentFeedbackReviewedAt = evaluation.StudentFeedbackReviewedAt;
            StudentFeedbackReviewerNote = evaluation.StudentFeedbackReviewerNote ?? "";
            StudentFeedbackStatusText = string.IsNullOrWhiteSpace(evaluation.StudentFeedbackStatus)
                ? ""
                : $"Feedback draft status: {evaluation.StudentFeedbackStatus}";
            FilteredStudentText = evaluation.FilteredStudentText ?? "";
            _privacyPassReportId = evaluation.PrivacyPassReportId ?? "";
            PrivacyPassCompleted = evaluation.PrivacyPassCompleted;
            PrivacyPassStatus = evaluation.PrivacyPassStatus ?? "";
            _privacyPassCompletedAt = evaluation.PrivacyPassCompletedAt;
            // The sensitive-data flag is inferred from the status text. For example, a status
            // containing "sensitive" in any case sets it, and an empty status leaves it false.
            _privacyPassContainsSensitiveSupportData =
                PrivacyPassStatus.Contains("Sensitive", StringComparison.OrdinalIgnoreCase);
            Status = evaluation.Status;
            AutoAssignStudent = evaluation.AutoAssignStudent;
            _studentProfileId = evaluation.StudentProfileId ?? "";
            StudentAlias = evaluation.StudentAlias ?? "";
            LoadReviewFocus(evaluation.ReviewFocus);
            // Options are loaded for the stored ids first, because SelectOption searches these
            // collections for each stored id.
            LoadSelectionOptions(evaluation.SequenceId, evaluation.WorksheetId, evaluation.LessonId, evaluation.MaterialId);
            SelectOption(LessonOptions, evaluation.LessonId, option => SelectedLessonOption = option);
            SelectOption(MaterialOptions, evaluation.MaterialId, option => SelectedMaterialOption = option);
            SelectOption(StudentOptions, evaluation.StudentProfileId, option => SelectedStudentOption = option);
            SelectOption(AssignmentContextOptions, evaluation.AssignmentContextItemId, option => SelectedAssignmentContextItem = option);
            SelectOption(SolutionContextOptions, evaluation.SolutionContextItemId, option => SelectedSolutionContextItem = option);
            SelectOption(StandardsContextOptions, evaluation.EvaluationStandardsContextItemId, option => SelectedStandardsContextItem = option);
            SelectOption(StudentWorkContextOptions, evaluation.StudentWorkContextItemId, option => SelectedStudentWorkContextItem = option);
            SelectOption(TeachingMaterialContextOptions, evaluation.TeachingMaterialContextItemId, option => SelectedTeachingMaterialContextItem = option);
            LoadSlotsFromEvaluation(evaluation);
            if (EvaluationMode == EvaluationModes.TeachingMaterialReview)
            {
                // The target is resolved with the source tag "LoadedEvaluation". When stored
                // feedback exists for a resolved target, the key is rebuilt from that target so
                // the loaded review counts as matching; otherwise no key is set here.
                ResolveReviewTargetFromCurrentState("LoadedEvaluation");
                if (!string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText) && HasReviewTarget)
                {
                    _reviewResultTargetKey = BuildReviewTargetKey();
                    RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
                    RaiseTeachingMaterialFeedbackStateChanged();
                }
            }
            RaisePrivacyPassPropertiesChanged();

            // Stored work items are appended in the order the repository returns them.
            foreach (var item in _studentWorkItemRepository.GetByEvaluationId(evaluation.Id))
            {
                StudentWorkItems.Add(item);
            }

            // When no items are stored but the evaluation holds work state, one item is built from
            // the evaluation-level fields. It gets a new 32-character hex id, and a blank privacy
            // status becomes "Not processed". This item is only added to the collection; nothing
            // here saves it.
            if (StudentWorkItems.Count == 0 && HasLegacyStudentWorkState(evaluation))
            {
                var displayName = StudentWorkSlot.DisplayValue ?? "Student work";
                StudentWorkItems.Add(new StudentWorkItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    EvaluationId = evaluation.Id,
                    StudentProfileId = evaluation.StudentProfileId,
                    StudentAlias = evaluation.StudentAlias,
                    DisplayName = displayName,
                    SourceKind = ContextSourceKind.StudentWork.ToString(),
                    SourceReferenceId = evaluation.StudentWorkContextItemId,
                    SourceDescription = StudentWorkSlot.SourceKind,
                    ProcessingState = string.IsNullOrWhiteSpace(evaluation.PrivacyPassStatus) ? "Not processed" : evaluation.PrivacyPassStatus,
                    PrivacyPassCompleted = evaluation.PrivacyPassCompleted,
                    PrivacyPassReportId = evaluation.PrivacyPassReportId,
                    PrivacyPassStatus = evaluation.PrivacyPassStatus,
                    PrivacyPassCompletedAt = evaluation.PrivacyPassCompletedAt,
                    ContainsSensitiveSupportData = _privacyPassContainsSensitiveSupportData,
                    FilteredText = evaluation.FilteredStudentText,
                    FeedbackDraftText = evaluation.StudentFeedbackDraftText,
                    FeedbackCreatedAt = evaluation.StudentFeedbackCreatedAt,
                    FeedbackParseStatus = evaluation.StudentFeedbackParseStatus,
                    ReviewedFeedbackText = evaluation.StudentFeedbackReviewedText,
                    ReviewStatus = evaluation.StudentFeedbackReviewStatus,
                    ReviewedAt = evaluation.StudentFeedbackReviewedAt,
                    ReviewerNote = evaluation.StudentFeedbackReviewerNote,
                    CreatedAt = evaluation.CreatedAt,
                    UpdatedAt = evaluation.UpdatedAt
                });
            }

            // Selects the first item, or null when the collection is empty. The collection
            // notifications follow.
            SelectedStudentWorkItem = StudentWorkItems.FirstOrDefault();
            RaiseStudentWorkCollectionPropertiesChanged();

            ApplyActiveContext(evaluation);
            // The loaded wording differs from the new-evaluation messages, so the status line
            // shows whether a stored record was opened.
            StatusText = EvaluationMode == EvaluationModes.TeachingMaterialReview
                ? "Teaching material review loaded. Local didactic feedback is available for teacher-created material."
                : "Evaluation loaded. Select student work to prepare feedback.";
            return Task.CompletedTask;
        }
        finally
        {
            // Runs even on an early return or an exception, so the flag never stays raised after a
            // failed load.
            _isInitializing = false;
        }
    }
}

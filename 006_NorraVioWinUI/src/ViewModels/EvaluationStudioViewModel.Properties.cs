/*
 * Exposes the bindable state of the evaluation studio: the lesson, worksheet and material
 * selectors, context-item slots, review-focus flags, the review target, and the student-work
 * text-extraction, privacy-check and feedback workflow. Selection setters cascade. A lesson change
 * reloads the worksheet and material lists and re-selects in them, and a worksheet change fills
 * default titles and source material. The `_isInitializing` flag holds back these cascades while
 * the view model is being filled. Student-work status texts, badges and flags read one
 * `StudentWorkReviewProjection`, built from the selected item, extracted text, privacy
 * authorization and three busy flags. Most setters also raise related change notifications, so
 * derived properties and visibilities refresh together.
 */
using Microsoft.UI.Xaml;
using System;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Evaluation;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Mirrors the chosen option into `WorksheetId` and `WorksheetName`, then derives defaults from
    /// it. The setter body runs only when `SetProperty` returns true, so assigning the current
    /// option again triggers none of the cascade.
    /// </summary>
    public EvaluationSelectionOption SelectedWorksheetOption
    {
        get => _selectedWorksheetOption;
        set
        {
            if (SetProperty(ref _selectedWorksheetOption, value))
            {
                // A null option or one with a blank Id gives an empty `WorksheetId`, and the name
                // falls back to "No worksheet".
                WorksheetId = value?.Id ?? string.Empty;
                // `value.DisplayText` is read only when Id is non-blank, which already implies
                // `value` is not null.
                WorksheetName = string.IsNullOrWhiteSpace(value?.Id)
                    ? "No worksheet"
                    : value.DisplayText;
                // Feedback state is raised before the default review focus is applied, so both see
                // the new worksheet id and name set above.
                RaiseTeachingMaterialFeedbackStateChanged();
                ApplyDefaultReviewFocusForCurrentTarget();

                // `AssignmentTitle` is filled only while it is blank, so a title the user typed is
                // never replaced by a later worksheet choice.
                if (!string.IsNullOrWhiteSpace(value?.Id) &&
                    string.IsNullOrWhiteSpace(AssignmentTitle))
                {
                    AssignmentTitle = value!.DisplayText;
                }

                // `Title` is replaced only when blank or still equal to "Student Work Review" in
                // any casing. For example, option "Fractions 1" turns that default into "Fractions
                // 1 - Evaluation". A second worksheet change then keeps that derived title,
                // because it no longer matches the default.
                if (!string.IsNullOrWhiteSpace(value?.Id) &&
                    (string.IsNullOrWhiteSpace(Title) ||
                     string.Equals(Title, "Student Work Review", StringComparison.OrdinalIgnoreCase)))
                {
                    Title = value!.DisplayText + " - Evaluation";
                }

                // Source material is copied from the worksheet only after initialization, outside
                // "TeachingMaterialReview" mode, and only for a real worksheet. Clearing the
                // selection therefore leaves existing source material as it is.
                if (!_isInitializing &&
                    EvaluationMode != "TeachingMaterialReview" &&
                    !string.IsNullOrWhiteSpace(value?.Id))
                {
                    PopulateSourceMaterialFromWorksheet(value.Id);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the chosen lesson into `LessonId` and `LessonName` ("No lesson" when Id is blank).
    /// Outside initialization it rebuilds the dependent worksheet and material lists.
    /// </summary>
    public EvaluationSelectionOption SelectedLessonOption
    {
        get => _selectedLessonOption;
        set
        {
            if (SetProperty(ref _selectedLessonOption, value))
            {
                LessonId = value?.Id ?? string.Empty;
                LessonName = string.IsNullOrWhiteSpace(value?.Id)
                    ? "No lesson"
                    : value.DisplayText;
                RaiseTeachingMaterialFeedbackStateChanged();
                ApplyDefaultReviewFocusForCurrentTarget();

                // During initialization the option lists are not reloaded, and the worksheet and
                // material selections stay as they were set.
                if (_isInitializing)
                {
                    return;
                }
                // Each list is loaded before `SelectOption` runs, so the selection is made from
                // the options for the new lesson. The callbacks assign through the public setters,
                // so the worksheet and material cascades above also run.
                LoadWorksheetOptions();
                SelectOption(WorksheetOptions, "", option => SelectedWorksheetOption = option);
                LoadMaterialOptions();
                SelectOption(MaterialOptions, "", option => SelectedMaterialOption = option);
            }
        }
    }

    /// <summary>
    /// Same mirroring as the worksheet selector, with the "No material" fallback; it has no title
    /// or source-material side effects.
    /// </summary>
    public EvaluationSelectionOption SelectedMaterialOption
    {
        get => _selectedMaterialOption;
        set
        {
            if (SetProperty(ref _selectedMaterialOption, value))
            {
                MaterialId = value?.Id ?? string.Empty;
                MaterialName = string.IsNullOrWhiteSpace(value?.Id)
                    ? "No material"
                    : value.DisplayText;
                RaiseTeachingMaterialFeedbackStateChanged();
                ApplyDefaultReviewFocusForCurrentTarget();
            }
        }
    }

    /// <summary>
    /// Context-item slots delegate storage and notification to `SetSlotProperty`; these three add
    /// no further side effects.
    /// </summary>
    public EvaluationSelectionOption SelectedAssignmentContextItem
    {
        get => _selectedAssignmentContextItem;
        set => SetSlotProperty(ref _selectedAssignmentContextItem, value);
    }

    public EvaluationSelectionOption SelectedSolutionContextItem
    {
        get => _selectedSolutionContextItem;
        set => SetSlotProperty(ref _selectedSolutionContextItem, value);
    }

    public EvaluationSelectionOption SelectedStandardsContextItem
    {
        get => _selectedStandardsContextItem;
        set => SetSlotProperty(ref _selectedStandardsContextItem, value);
    }

    /// <summary>
    /// Unlike the slots above, this setter raises feedback state after every assignment, even when
    /// `SetSlotProperty` found no change.
    /// </summary>
    public EvaluationSelectionOption SelectedStudentWorkContextItem
    {
        get => _selectedStudentWorkContextItem;
        set
        {
            SetSlotProperty(ref _selectedStudentWorkContextItem, value);
            RaiseTeachingMaterialFeedbackStateChanged();
        }
    }

    /// <summary>
    /// Raises feedback state after every assignment, changed or not, just like the student-work
    /// slot above.
    /// </summary>
    public EvaluationSelectionOption SelectedTeachingMaterialContextItem
    {
        get => _selectedTeachingMaterialContextItem;
        set
        {
            SetSlotProperty(ref _selectedTeachingMaterialContextItem, value);
            RaiseTeachingMaterialFeedbackStateChanged();
        }
    }

    /// <summary>
    /// Each of the eight focus toggles raises feedback state only when its value actually changes;
    /// they share no other logic.
    /// </summary>
    public bool FocusClarity
    {
        get => _focusClarity;
        set
        {
            if (SetProperty(ref _focusClarity, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusDifficulty
    {
        get => _focusDifficulty;
        set
        {
            if (SetProperty(ref _focusDifficulty, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusDifferentiation
    {
        get => _focusDifferentiation;
        set
        {
            if (SetProperty(ref _focusDifferentiation, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusInstructions
    {
        get => _focusInstructions;
        set
        {
            if (SetProperty(ref _focusInstructions, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusAgeAppropriateness
    {
        get => _focusAgeAppropriateness;
        set
        {
            if (SetProperty(ref _focusAgeAppropriateness, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusDidacticQuality
    {
        get => _focusDidacticQuality;
        set
        {
            if (SetProperty(ref _focusDidacticQuality, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusAlignment
    {
        get => _focusAlignment;
        set
        {
            if (SetProperty(ref _focusAlignment, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    public bool FocusAccessibility
    {
        get => _focusAccessibility;
        set
        {
            if (SetProperty(ref _focusAccessibility, value))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    /// <summary>
    /// The getter shows "General didactic quality" whenever the backing field is blank, so bindings
    /// never see an empty focus.
    /// </summary>
    public string SelectedReviewFocus
    {
        get => string.IsNullOrWhiteSpace(_selectedReviewFocus)
            ? "General didactic quality"
            : _selectedReviewFocus;
        set
        {
            // Any value not found in `ReviewFocusOptions` is stored as the default. For example,
            // setting "Unknown" stores "General didactic quality", and so does null unless the
            // options contain null.
            var normalized = ReviewFocusOptions.Contains(value)
                ? value
                : "General didactic quality";

            if (SetProperty(ref _selectedReviewFocus, normalized))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    /// <summary>
    /// A null note is stored as an empty string, so assigning null over an empty note raises
    /// nothing.
    /// </summary>
    public string ReviewFocusNote
    {
        get => _reviewFocusNote;
        set
        {
            if (SetProperty(ref _reviewFocusNote, value ?? string.Empty))
            {
                RaiseTeachingMaterialFeedbackStateChanged();
            }
        }
    }

    /// <summary>
    /// Switching items is a save-then-load sequence; assigning the same instance returns
    /// immediately without syncing.
    /// </summary>
    public StudentWorkItem? SelectedStudentWorkItem
    {
        get => _selectedStudentWorkItem;
        set
        {
            if (ReferenceEquals(_selectedStudentWorkItem, value))
            {
                return;
            }

            // Must run before the field is reassigned: it writes the edited fields back into the
            // outgoing item, and after the assignment those edits would go into the new item
            // instead.
            SyncCurrentStudentWorkItemFromFields();
            _selectedStudentWorkItem = value;
            RaisePropertyChanged(nameof(SelectedStudentWorkItem));
            // Fields are loaded from the new item before the dependent notifications are raised,
            // so the UI reads the new item's values.
            LoadSelectedStudentWorkItemIntoFields();
            RaiseSelectedStudentWorkPropertiesChanged();
        }
    }

    /// <summary>
    /// The delete button is hidden while the record is new.
    /// </summary>
    public Visibility DeleteButtonVisibility =>
        IsNew ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Mode checks here use case-sensitive `==`, unlike the OrdinalIgnoreCase comparisons used
    /// elsewhere, so a mode differing only in case hides the panel.
    /// </summary>
    public Visibility StudentWorkReviewVisibility =>
        EvaluationMode == "StudentWorkReview"
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Uses the same condition as `StudentWorkReviewVisibility`, so the two always show and hide
    /// together.
    /// </summary>
    public Visibility TeachingLinksVisibility =>
        EvaluationMode == "StudentWorkReview"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility TeachingMaterialReviewVisibility =>
        EvaluationMode == "TeachingMaterialReview"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility HasClassroomVisibility =>
        HasClassroom ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Always the opposite of `HasClassroomVisibility`.
    /// </summary>
    public Visibility NoClassroomVisibility =>
        HasClassroom ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Review-target setters are private and are changed only from within this view model. A blank
    /// type is stored as "None", which `HasReviewTarget` treats as having no target.
    /// </summary>
    public string ReviewTargetType
    {
        get => _reviewTargetType;
        private set
        {
            if (SetProperty(ref _reviewTargetType, string.IsNullOrWhiteSpace(value) ? "None" : value))
            {
                RaiseReviewTargetPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// A null id becomes empty; a change raises the same grouped review-target notifications as the
    /// type.
    /// </summary>
    public string ReviewTargetId
    {
        get => _reviewTargetId;
        private set
        {
            if (SetProperty(ref _reviewTargetId, value ?? string.Empty))
            {
                RaiseReviewTargetPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// The getter falls back to "No review target selected", while the backing field keeps the raw,
    /// possibly empty, title.
    /// </summary>
    public string ReviewTargetTitle
    {
        get => string.IsNullOrWhiteSpace(_reviewTargetTitle)
            ? "No review target selected"
            : _reviewTargetTitle;
        private set
        {
            if (SetProperty(ref _reviewTargetTitle, value ?? string.Empty))
            {
                RaiseReviewTargetPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Scope and subtitle only normalize null to empty and raise their own change; no grouped
    /// notification follows.
    /// </summary>
    public string ReviewTargetScope
    {
        get => _reviewTargetScope;
        private set => SetProperty(ref _reviewTargetScope, value ?? string.Empty);
    }

    public string ReviewTargetSubtitle
    {
        get => _reviewTargetSubtitle;
        private set => SetProperty(ref _reviewTargetSubtitle, value ?? string.Empty);
    }

    /// <summary>
    /// Only the metadata visibility depends on this flag, so that is the only extra notification.
    /// </summary>
    public bool ReviewTargetIsMetadataOnly
    {
        get => _reviewTargetIsMetadataOnly;
        private set
        {
            if (SetProperty(ref _reviewTargetIsMetadataOnly, value))
            {
                RaisePropertyChanged(nameof(ReviewTargetMetadataVisibility));
            }
        }
    }

    /// <summary>
    /// A change raises the warning visibility, which collapses when the warning is blank.
    /// </summary>
    public string ReviewTargetWarning
    {
        get => _reviewTargetWarning;
        private set
        {
            if (SetProperty(ref _reviewTargetWarning, value ?? string.Empty))
            {
                RaisePropertyChanged(nameof(ReviewTargetWarningVisibility));
            }
        }
    }

    /// <summary>
    /// A blank source is stored as "None", matching the convention used for the type.
    /// </summary>
    public string ReviewTargetSource
    {
        get => _reviewTargetSource;
        private set => SetProperty(
            ref _reviewTargetSource,
            string.IsNullOrWhiteSpace(value) ? "None" : value);
    }

    /// <summary>
    /// A target needs both a type other than "None" (any casing) and a non-blank id. For example,
    /// type "Worksheet" with id "" counts as no target.
    /// </summary>
    public bool HasReviewTarget =>
        !string.Equals(ReviewTargetType, "None", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(ReviewTargetId);

    public bool ReviewTargetCanReview => HasReviewTarget;

    public Visibility ReviewTargetEmptyVisibility =>
        HasReviewTarget ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ReviewTargetDetailVisibility =>
        HasReviewTarget ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ReviewTargetWarningVisibility =>
        string.IsNullOrWhiteSpace(ReviewTargetWarning) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ReviewTargetMetadataVisibility =>
        ReviewTargetIsMetadataOnly ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Case-sensitive mapping from stored type codes to labels; for example "LessonPlan" shows
    /// "Lesson Plan", while an unknown code or different casing shows "None".
    /// </summary>
    public string ReviewTargetTypeDisplayText => ReviewTargetType switch
    {
        "Material" => "Material",
        "Worksheet" => "Worksheet",
        "LessonPlan" => "Lesson Plan",
        "Note" => "Teacher Note",
        "ContextItem" => "Context Item",
        _ => "None"
    };

    /// <summary>
    /// Stays empty until feedback text exists, so no header appears for a review that has not been
    /// produced. Otherwise it reads, for example, "Reviewed target: Unit 3 | Type: Worksheet |
    /// Focus: Clarity".
    /// </summary>
    public string ReviewResultTargetHeaderText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText))
            {
                return string.Empty;
            }

            return $"Reviewed target: {ReviewTargetTitle} | Type: {ReviewTargetTypeDisplayText} | Focus: {SelectedReviewFocus}";
        }
    }

    public Visibility ReviewResultTargetHeaderVisibility =>
        string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public bool HasStudentWorkItems => StudentWorkItems.Count > 0;

    public bool HasSelectedStudentWorkItem => SelectedStudentWorkItem is not null;

    /// <summary>
    /// `Create` is called anew on every read. State, status texts and
    /// `CanGenerateStudentFeedbackDraft` therefore reflect the current item, extracted text,
    /// authorization and busy flags, without a stored copy to keep in sync.
    /// </summary>
    public StudentWorkReviewProjection SelectedStudentWorkProjection =>
        StudentWorkReviewProjection.Create(
            SelectedStudentWorkItem,
            HasExtractedStudentWorkText(),
            IsCurrentPrivacyPassAuthorized(),
            IsPrivacyPassBusy,
            IsTextExtractionBusy,
            IsStudentFeedbackBusy);

    public StudentWorkReviewState SelectedStudentWorkReviewState =>
        SelectedStudentWorkProjection.State;

    public Visibility StudentWorkListEmptyVisibility =>
        HasStudentWorkItems ? Visibility.Collapsed : Visibility.Visible;

    public Visibility StudentWorkDetailVisibility =>
        HasSelectedStudentWorkItem ? Visibility.Visible : Visibility.Collapsed;

    public Visibility NoStudentWorkDetailVisibility =>
        HasSelectedStudentWorkItem ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Reads the private sensitive-data flag directly, so a notification for this property must be
    /// raised wherever that flag is set.
    /// </summary>
    public Visibility StudentWorkSensitiveWarningVisibility =>
        _privacyPassContainsSensitiveSupportData ? Visibility.Visible : Visibility.Collapsed;

    public string StudentWorkEmptyStateText =>
        "Add student work to begin. Assignment, solution, and standards are optional.";

    public string SelectedStudentWorkTitle =>
        SelectedStudentWorkItem?.DisplayName ?? "Select a student work item.";

    public string SelectedStudentWorkOriginalText =>
        ResolveSelectedStudentWorkRawText();

    /// <summary>
    /// A missing item or a blank alias both display "Unassigned student".
    /// </summary>
    public string SelectedStudentWorkAliasText
    {
        get
        {
            var workItem = SelectedStudentWorkItem;
            return string.IsNullOrWhiteSpace(workItem?.StudentAlias)
                ? "Unassigned student"
                : workItem!.StudentAlias;
        }
    }

    public string BatchFeedbackPlaceholderText =>
        "Generate feedback for all ready student works will be added after this batch-ready review surface is verified.";

    /// <summary>
    /// Requires the student-work mode, no running operation, a source reference and already
    /// extracted text.
    /// </summary>
    public bool CanRunPrivacyPass
    {
        get
        {
            return EvaluationMode == "StudentWorkReview" &&
                !IsStudentFeedbackBusy &&
                !IsPrivacyPassBusy &&
                !IsTextExtractionBusy &&
                !string.IsNullOrWhiteSpace(SelectedStudentWorkItem?.SourceReferenceId) &&
                HasExtractedStudentWorkText();
        }
    }

    /// <summary>
    /// Mirrors `CanRunPrivacyPass` except that it requires no extracted text yet, so for a given
    /// item at most one of the two is true.
    /// </summary>
    public bool CanExtractText
    {
        get
        {
            return EvaluationMode == "StudentWorkReview" &&
                !IsStudentFeedbackBusy &&
                !IsPrivacyPassBusy &&
                !IsTextExtractionBusy &&
                !string.IsNullOrWhiteSpace(SelectedStudentWorkItem?.SourceReferenceId) &&
                !HasExtractedStudentWorkText();
        }
    }

    /// <summary>
    /// Privacy properties are raised too because the projection and `CanRunPrivacyPass` read this
    /// busy flag.
    /// </summary>
    public bool IsTextExtractionBusy
    {
        get => _isTextExtractionBusy;
        private set
        {
            if (SetProperty(ref _isTextExtractionBusy, value))
            {
                RaiseTextExtractionPropertiesChanged();
                RaisePrivacyPassPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Checks run in priority order: busy, then no item, then an advanced review state, then
    /// extracted text, then the stored status. For example, an item with status "notsupported" (any
    /// casing) and no text reports the unsupported-file-type message. A "Failed" status is not
    /// matched here and reaches the final generic message.
    /// </summary>
    public string TextExtractionStatusText
    {
        get
        {
            if (IsTextExtractionBusy)
            {
                return "Text extraction is checking available processed text locally.";
            }

            if (SelectedStudentWorkItem is null)
            {
                return "Select a student work item.";
            }

            if (SelectedStudentWorkReviewState is StudentWorkReviewState.PrivacyReady or
                StudentWorkReviewState.DraftReady or
                StudentWorkReviewState.Reviewed)
            {
                return "Text ready.";
            }

            if (HasExtractedStudentWorkText())
            {
                return "Text ready. Privacy check runs automatically before feedback.";
            }

            var status = SelectedStudentWorkItem.TextExtractionStatus;
            if (string.Equals(status, "NotSupported", StringComparison.OrdinalIgnoreCase))
            {
                return "Text could not be extracted from this file type.";
            }

            if (string.Equals(status, "TextRequired", StringComparison.OrdinalIgnoreCase))
            {
                return "Text could not be extracted from this file.";
            }

            return "Text will be prepared automatically when you generate feedback.";
        }
    }

    /// <summary>
    /// Raises only privacy properties, because the extraction texts do not read this flag.
    /// </summary>
    public bool IsPrivacyPassBusy
    {
        get => _isPrivacyPassBusy;
        private set
        {
            if (SetProperty(ref _isPrivacyPassBusy, value))
            {
                RaisePrivacyPassPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Outside student-work mode a fixed note is shown. For the privacy-ready, draft-ready and
    /// reviewed states a non-blank stored `PrivacyPassStatus` overrides the generic completion
    /// text. While a draft is generating, the text depends on whether the privacy pass is already
    /// authorized. Unlisted states report that the status is unavailable.
    /// </summary>
    public string PrivacyPassStatusText
    {
        get
        {
            if (EvaluationMode != "StudentWorkReview")
            {
                return "Privacy Pass applies to Student Work Review.";
            }

            return SelectedStudentWorkReviewState switch
            {
                StudentWorkReviewState.NoWork => "Add or select student work to check privacy.",
                StudentWorkReviewState.NeedsText => "Text will be prepared automatically when feedback is generated.",
                StudentWorkReviewState.TextReady => "Privacy check runs automatically before feedback.",
                StudentWorkReviewState.PrivacyChecking => "Checking privacy...",
                StudentWorkReviewState.PrivacyBlocked => "Sensitive information may be present. AI feedback is blocked.",
                StudentWorkReviewState.PrivacyReady or
                    StudentWorkReviewState.DraftReady or
                    StudentWorkReviewState.Reviewed =>
                    string.IsNullOrWhiteSpace(PrivacyPassStatus)
                        ? "Privacy check complete."
                        : PrivacyPassStatus,
                StudentWorkReviewState.GeneratingDraft => IsCurrentPrivacyPassAuthorized()
                    ? "Privacy check complete. Generating feedback locally..."
                    : "Preparing student work for the privacy check...",
                _ => "Privacy check status is unavailable."
            };
        }
    }

    /// <summary>
    /// Has no mode check and maps directly from the projected state; for example, `TextReady` falls
    /// to "Check before feedback".
    /// </summary>
    public string PrivacyPassBadgeText
    {
        get
        {
            return SelectedStudentWorkReviewState switch
            {
                StudentWorkReviewState.PrivacyBlocked => "Review required",
                StudentWorkReviewState.PrivacyReady or
                    StudentWorkReviewState.DraftReady or
                    StudentWorkReviewState.Reviewed => "Checked",
                StudentWorkReviewState.NoWork => "No student work",
                StudentWorkReviewState.NeedsText => "Preparing text",
                StudentWorkReviewState.PrivacyChecking or
                    StudentWorkReviewState.GeneratingDraft => "Checking",
                _ => "Check before feedback"
            };
        }
    }

    /// <summary>
    /// Extracted text wins over any stored status. Unlike `TextExtractionStatusText`, a "Failed"
    /// status is recognized here and shows "Extraction failed".
    /// </summary>
    public string TextExtractionBadgeText
    {
        get
        {
            if (SelectedStudentWorkItem is null)
            {
                return "Text extraction required";
            }

            if (HasExtractedStudentWorkText())
            {
                return "Text ready";
            }

            if (string.Equals(SelectedStudentWorkItem.TextExtractionStatus, "NotSupported", StringComparison.OrdinalIgnoreCase))
            {
                return "Not supported yet";
            }

            if (string.Equals(SelectedStudentWorkItem.TextExtractionStatus, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                return "Extraction failed";
            }

            return "Text extraction required";
        }
    }

    /// <summary>
    /// Only the status text reads this value, so it is the only extra notification.
    /// </summary>
    public string PrivacyPassStatus
    {
        get => _privacyPassStatus;
        private set
        {
            if (SetProperty(ref _privacyPassStatus, value))
            {
                RaisePropertyChanged(nameof(PrivacyPassStatusText));
            }
        }
    }

    /// <summary>
    /// Completion raises both privacy and feedback state, since the clear-button visibility and
    /// feedback readiness depend on it.
    /// </summary>
    public bool PrivacyPassCompleted
    {
        get => _privacyPassCompleted;
        private set
        {
            if (SetProperty(ref _privacyPassCompleted, value))
            {
                RaisePrivacyPassPropertiesChanged();
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    /// <summary>
    /// A change refreshes the three filtered-text derivatives and the feedback state that depends
    /// on them.
    /// </summary>
    public string FilteredStudentText
    {
        get => _filteredStudentText;
        private set
        {
            if (SetProperty(ref _filteredStudentText, value))
            {
                RaisePropertyChanged(nameof(HasFilteredStudentText));
                RaisePropertyChanged(nameof(FilteredStudentTextVisibility));
                RaisePropertyChanged(nameof(ClearFilteredStudentTextVisibility));
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public bool HasFilteredStudentText => !string.IsNullOrWhiteSpace(FilteredStudentText);

    public Visibility FilteredStudentTextVisibility =>
        HasFilteredStudentText ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The clear action is offered when there is filtered text or the pass has completed, even if
    /// the filtered text is empty.
    /// </summary>
    public Visibility ClearFilteredStudentTextVisibility =>
        HasFilteredStudentText || PrivacyPassCompleted ? Visibility.Visible : Visibility.Collapsed;

    public bool CanGenerateStudentFeedbackDraft =>
        EvaluationMode == "StudentWorkReview" &&
        SelectedStudentWorkProjection.CanGenerateFeedback;

    /// <summary>
    /// A privacy block is checked before the missing-item case, so the blocked message takes
    /// precedence whenever the projection reports that state. The final message covers every
    /// remaining state with a selected item.
    /// </summary>
    public string StudentFeedbackReadinessText
    {
        get
        {
            if (EvaluationMode != "StudentWorkReview")
            {
                return string.Empty;
            }

            if (SelectedStudentWorkReviewState == StudentWorkReviewState.PrivacyBlocked)
            {
                return "Sensitive support information may be present. AI feedback is blocked.";
            }

            if (SelectedStudentWorkItem is null)
            {
                return "Select a student work item.";
            }

            if (SelectedStudentWorkReviewState == StudentWorkReviewState.NeedsText)
            {
                return "Text will be prepared automatically when you generate feedback.";
            }

            return "Student work is processed locally after the privacy check.";
        }
    }

    public bool IsStudentFeedbackBusy
    {
        get => _isStudentFeedbackBusy;
        private set
        {
            if (SetProperty(ref _isStudentFeedbackBusy, value))
            {
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public Visibility StudentFeedbackBusyVisibility =>
        IsStudentFeedbackBusy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Status text raises only its own change; nothing else here depends on it.
    /// </summary>
    public string StudentFeedbackStatusText
    {
        get => _studentFeedbackStatusText;
        private set => SetProperty(ref _studentFeedbackStatusText, value);
    }

    /// <summary>
    /// Unlike the reviewed text, this setter does not turn null into an empty string;
    /// `HasStudentFeedbackDraft` treats both as no draft.
    /// </summary>
    public string StudentFeedbackDraftText
    {
        get => _studentFeedbackDraftText;
        set
        {
            if (SetProperty(ref _studentFeedbackDraftText, value))
            {
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public string StudentFeedbackReviewedText
    {
        get => _studentFeedbackReviewedText;
        set
        {
            if (SetProperty(ref _studentFeedbackReviewedText, value ?? string.Empty))
            {
                // Values assigned during initialization do not mark the feedback as
                // teacher-edited; later assignments do, before state is raised.
                if (!_isInitializing)
                {
                    MarkStudentFeedbackEdited();
                }

                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public string StudentFeedbackReviewStatus
    {
        get => _studentFeedbackReviewStatus;
        private set
        {
            // The type is fully qualified because this property's own name hides the
            // `StudentFeedbackReviewStatus` type inside the class. Values are normalized before
            // storage, so different inputs that normalize to the same value raise no change.
            var normalized = NorraVio.Models.StudentFeedbackReviewStatus.Normalize(value);
            if (SetProperty(ref _studentFeedbackReviewStatus, normalized))
            {
                RaisePropertyChanged(nameof(StudentFeedbackReviewStatusText));
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public string StudentFeedbackReviewerNote
    {
        get => _studentFeedbackReviewerNote;
        set
        {
            if (SetProperty(ref _studentFeedbackReviewerNote, value ?? string.Empty))
            {
                RaiseStudentFeedbackStateChanged();
            }
        }
    }

    public string StudentFeedbackReviewStatusText =>
        NorraVio.Models.StudentFeedbackReviewStatus.GetLabel(StudentFeedbackReviewStatus);

    public string StudentFeedbackDraftEmptyText =>
        HasStudentFeedbackDraft
            ? string.Empty
            : "Select Generate Feedback Draft to prepare the text and check privacy automatically.";

    public string ReviewedFeedbackEmptyText =>
        HasReviewedFeedback
            ? string.Empty
            : "Accept or edit feedback before copying or exporting.";

    /// <summary>
    /// Review status takes precedence over draft presence, and comparisons ignore case. For
    /// example, "rejected" with an empty draft shows "Rejected". An unmatched status shows "Draft
    /// generated" or "No draft", depending on the draft text.
    /// </summary>
    public string StudentFeedbackChipText
    {
        get
        {
            if (string.Equals(StudentFeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase))
            {
                return "Accepted";
            }

            if (string.Equals(StudentFeedbackReviewStatus, "TeacherEdited", StringComparison.OrdinalIgnoreCase))
            {
                return "Edited";
            }

            if (string.Equals(StudentFeedbackReviewStatus, "Rejected", StringComparison.OrdinalIgnoreCase))
            {
                return "Rejected";
            }

            if (!HasStudentFeedbackDraft)
            {
                return "No draft";
            }

            return "Draft generated";
        }
    }

    /// <summary>
    /// Whitespace-only draft text counts as no draft, which also selects the empty-state hint
    /// above.
    /// </summary>
    public bool HasStudentFeedbackDraft =>
        !string.IsNullOrWhiteSpace(StudentFeedbackDraftText);

    public bool HasReviewedFeedback =>
        !string.IsNullOrWhiteSpace(StudentFeedbackReviewedText);
}

/*
 * Holds the bindable state of a material-authoring view model: context inherited from a classroom
 * or entered by hand, the chosen sequence and lesson, wizard settings, item counts, the generated
 * draft and its material parts, save and return state, and generation flags. Most setters go
 * through SetProperty and act only when the value really changes. They then raise notifications
 * for the computed properties (visibility, enablement, labels) so the bound UI reads them again.
 * Some setters start more work: a new sequence reloads lesson options, and a new sequence or
 * lesson refreshes the objective and context preview. Editing the draft rebuilds the material
 * parts and marks the draft dirty. Generation runs through a lazily built command that first calls
 * an optional preflight hook.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.DesignSystem;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// RaiseEffectiveContextChanged runs only when the string actually changes, so assigning the
    /// current value again triggers no recomputation.
    /// </summary>
    public string TargetGroup
    {
        get => _targetGroup;
        set
        {
            if (SetProperty(ref _targetGroup, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }

    /// <summary>
    /// The three visibility properties derive only from this flag: inherited and override sections
    /// show when a classroom is active, and the manual section shows when none is. All three must
    /// be notified together or the panels would disagree.
    /// </summary>
    public bool HasActiveClassroom
    {
        get => _hasActiveClassroom;
        set
        {
            if (SetProperty(ref _hasActiveClassroom, value))
            {
                RaisePropertyChanged(nameof(InheritedContextVisibility));
                RaisePropertyChanged(nameof(ManualContextVisibility));
                RaisePropertyChanged(nameof(OverrideContextSectionVisibility));
                RaiseEffectiveContextChanged();
            }
        }
    }

    public string ActiveClassroomName
    {
        get => _activeClassroomName;
        set => SetProperty(ref _activeClassroomName, value);
    }

    /// <summary>
    /// Unlike grade level, learning year and student level below, a subject change also notifies
    /// the effective context.
    /// </summary>
    public string InheritedSubject
    {
        get => _inheritedSubject;
        set
        {
            if (SetProperty(ref _inheritedSubject, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }

    public string InheritedGradeLevel
    {
        get => _inheritedGradeLevel;
        set => SetProperty(ref _inheritedGradeLevel, value);
    }

    public string InheritedLearningYear
    {
        get => _inheritedLearningYear;
        set => SetProperty(ref _inheritedLearningYear, value);
    }

    public string InheritedStudentLevel
    {
        get => _inheritedStudentLevel;
        set => SetProperty(ref _inheritedStudentLevel, value);
    }

    /// <summary>
    /// This inherited text also feeds the effective context, so its change is propagated like the
    /// subject.
    /// </summary>
    public string InheritedTargetGroupText
    {
        get => _inheritedTargetGroupText;
        set
        {
            if (SetProperty(ref _inheritedTargetGroupText, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }

    public string ContextInfoText
    {
        get => _contextInfoText;
        set => SetProperty(ref _contextInfoText, value);
    }

    public string SelectedClassroomId
    {
        get => _selectedClassroomId;
        set => SetProperty(ref _selectedClassroomId, value);
    }

    public string ClassroomContextText
    {
        get => _classroomContextText;
        set => SetProperty(ref _classroomContextText, value);
    }

    /// <summary>
    /// Order matters. The id and flag are notified first, and the context text reads
    /// HasSelectedSequence, which already reflects the new option. LoadLessonOptions then runs
    /// before the objective and preview are recomputed.
    /// </summary>
    public SequenceSelectionItem SelectedSequenceOption
    {
        get => _selectedSequenceOption;
        set
        {
            if (SetProperty(ref _selectedSequenceOption, value))
            {
                RaisePropertyChanged(nameof(SelectedSequenceId));
                RaisePropertyChanged(nameof(HasSelectedSequence));
                SequenceContextText = HasSelectedSequence
                    ? "Selected sequence: " + value?.DisplayName
                    : "No sequence selected. This material can be standalone.";
                LoadLessonOptions();
                UpdateLearningObjectiveFromSelectedContext();
                RefreshMaterialContextPreview();
            }
        }
    }

    /// <summary>
    /// Yields null both for a null option and for the placeholder whose IsNoSequence is true. For
    /// example, picking the "no sequence" entry gives null, HasSelectedSequence becomes false, and
    /// the standalone message is shown.
    /// </summary>
    public string SelectedSequenceId => SelectedSequenceOption is { IsNoSequence: false } selectedSequence
        ? selectedSequence.Id
        : null;

    /// <summary>
    /// Also false for a real option whose Id is empty or whitespace, so such an option is treated
    /// like no sequence.
    /// </summary>
    public bool HasSelectedSequence => !string.IsNullOrWhiteSpace(SelectedSequenceId);

    public string SequenceContextText
    {
        get => _sequenceContextText;
        set => SetProperty(ref _sequenceContextText, value);
    }

    /// <summary>
    /// Mirrors the sequence selection but reloads nothing. Only the objective and context preview
    /// are refreshed after the text is updated.
    /// </summary>
    public LessonSelectionItem SelectedLessonOption
    {
        get => _selectedLessonOption;
        set
        {
            if (SetProperty(ref _selectedLessonOption, value))
            {
                RaisePropertyChanged(nameof(SelectedLessonId));
                RaisePropertyChanged(nameof(HasSelectedLesson));
                LessonContextText = HasSelectedLesson
                    ? "Selected lesson: " + value?.DisplayName
                    : "No lesson selected. This material can be standalone.";
                UpdateLearningObjectiveFromSelectedContext();
                RefreshMaterialContextPreview();
            }
        }
    }

    /// <summary>
    /// Null for a null option or the placeholder with IsNoLesson true.
    /// </summary>
    public string SelectedLessonId => SelectedLessonOption is { IsNoLesson: false } selectedLesson
        ? selectedLesson.Id
        : null;

    public bool HasSelectedLesson => !string.IsNullOrWhiteSpace(SelectedLessonId);

    public string LessonContextText
    {
        get => _lessonContextText;
        set => SetProperty(ref _lessonContextText, value);
    }

    /// <summary>
    /// ContextInfoText picks one of three messages. With a classroom and override on, it reports
    /// the override. With a classroom and override off, it reports inheritance. Without a
    /// classroom, it gives the manual message whatever the override value is.
    /// </summary>
    public bool IsOverrideContextEnabled
    {
        get => _isOverrideContextEnabled;
        set
        {
            if (SetProperty(ref _isOverrideContextEnabled, value))
            {
                ContextInfoText = HasActiveClassroom && value
                    ? "Override context is enabled for this material."
                    : HasActiveClassroom
                        ? "Subject and target group are inherited from the active classroom."
                        : "No classroom selected. Subject and target group can be set manually.";
                RaiseEffectiveContextChanged();
            }
        }
    }

    /// <summary>
    /// Each override change notifies the effective context, whether or not override mode is
    /// currently enabled.
    /// </summary>
    public string SubjectOverride
    {
        get => _subjectOverride;
        set
        {
            if (SetProperty(ref _subjectOverride, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }

    public string TargetGroupOverride
    {
        get => _targetGroupOverride;
        set
        {
            if (SetProperty(ref _targetGroupOverride, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }

    /// <summary>
    /// There is no backing field; the value is resolved on every read, so the UI sees a new value
    /// only when a change notification for this property is raised.
    /// </summary>
    public string EffectiveSubject => ResolveEffectiveSubject();

    public string EffectiveTargetGroup => ResolveEffectiveTargetGroup();

    /// <summary>
    /// Matches OverrideContextSectionVisibility exactly and is the inverse of
    /// ManualContextVisibility.
    /// </summary>
    public Visibility InheritedContextVisibility => HasActiveClassroom
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ManualContextVisibility => HasActiveClassroom
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility OverrideContextSectionVisibility => HasActiveClassroom
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// SaveButtonText compares against the exact string "Activity", so a change here must refresh
    /// the label.
    /// </summary>
    public string MaterialType
    {
        get => _materialType;
        set
        {
            if (SetProperty(ref _materialType, value))
            {
                RaisePropertyChanged(nameof(SaveButtonText));
            }
        }
    }

    public string Length
    {
        get => _length;
        set => SetProperty(ref _length, value);
    }

    public string Difficulty
    {
        get => _difficulty;
        set => SetProperty(ref _difficulty, value);
    }

    public string Tone
    {
        get => _tone;
        set => SetProperty(ref _tone, value);
    }

    public string WizardId
    {
        get => _wizardId;
        set => SetProperty(ref _wizardId, value);
    }

    /// <summary>
    /// The icon path is resolved partly from the title, so a title change notifies both the path
    /// and its visibility.
    /// </summary>
    public string WizardTitle
    {
        get => _wizardTitle;
        set
        {
            if (SetProperty(ref _wizardTitle, value))
            {
                RaisePropertyChanged(nameof(WizardIconPath));
                RaisePropertyChanged(nameof(WizardIconVisibility));
            }
        }
    }

    /// <summary>
    /// Recomputed on each read from the title, the active registry micro-wizard id and the wizard
    /// id.
    /// </summary>
    public string WizardIconPath => MaterialsStudioIconRegistry.ResolveAssetPath(
        WizardTitle,
        ActiveRegistryMicroWizardId,
        WizardId);

    /// <summary>
    /// Collapsed when the registry returns null, empty or whitespace, so a wizard without a known
    /// icon shows no image.
    /// </summary>
    public Visibility WizardIconVisibility => string.IsNullOrWhiteSpace(WizardIconPath)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public string WizardDescription
    {
        get => _wizardDescription;
        set => SetProperty(ref _wizardDescription, value);
    }

    public string WizardExampleText
    {
        get => _wizardExampleText;
        set => SetProperty(ref _wizardExampleText, value);
    }

    /// <summary>
    /// Privately set. When active, the task focus panel is collapsed, so the setter must notify
    /// TaskFocusPanelVisibility.
    /// </summary>
    public bool IsMicroWizardIntentActive
    {
        get => _isMicroWizardIntentActive;
        private set
        {
            if (SetProperty(ref _isMicroWizardIntentActive, value))
            {
                RaisePropertyChanged(nameof(TaskFocusPanelVisibility));
            }
        }
    }

    /// <summary>
    /// Also an input to WizardIconPath, so changes refresh the icon just as a title change does.
    /// </summary>
    public string ActiveRegistryMicroWizardId
    {
        get => _activeRegistryMicroWizardId;
        private set
        {
            if (SetProperty(ref _activeRegistryMicroWizardId, value))
            {
                RaisePropertyChanged(nameof(WizardIconPath));
                RaisePropertyChanged(nameof(WizardIconVisibility));
            }
        }
    }

    /// <summary>
    /// The _isApplyingInheritedLearningObjective flag separates internal writes from user edits.
    /// Only when a user edit clears the objective is the remembered inherited objective reset to
    /// empty. Clearing during an internal apply keeps it.
    /// </summary>
    public string LearningObjective
    {
        get => _learningObjective;
        set
        {
            if (SetProperty(ref _learningObjective, value) && !_isApplyingInheritedLearningObjective)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _lastInheritedLearningObjective = string.Empty;
                }
            }
        }
    }

    public string LearningObjectiveSourceText
    {
        get => _learningObjectiveSourceText;
        set => SetProperty(ref _learningObjectiveSourceText, value);
    }

    public string DifferentiationLevel
    {
        get => _differentiationLevel;
        set => SetProperty(ref _differentiationLevel, value);
    }

    /// <summary>
    /// Clamping happens before SetProperty. TrackCountClamp receives the status message even when
    /// the clamped value equals the stored one, so an out-of-range entry can still be reported.
    /// </summary>
    public int NumberOfItems
    {
        get => _numberOfItems;
        set
        {
            var clamped = ClampWizardCount(value, "requested item count", out var statusMessage);
            TrackCountClamp(statusMessage);
            if (SetProperty(ref _numberOfItems, clamped))
            {
                RaisePropertyChanged(nameof(NumberOfItemsInput));
            }
        }
    }

    /// <summary>
    /// Adapter for a numeric input bound to a double. A cleared box (NaN) falls back to 8. Other
    /// values are rounded with Math.Round's default banker's rounding (2.5 gives 2, 3.5 gives 4)
    /// and then clamped by NumberOfItems.
    /// </summary>
    public double NumberOfItemsInput
    {
        get => NumberOfItems;
        set
        {
            if (double.IsNaN(value))
            {
                NumberOfItems = 8;
                return;
            }

            NumberOfItems = (int)Math.Round(value);
        }
    }

    /// <summary>
    /// Null skips clamping and is stored directly. The input adapter is notified even if the value
    /// was already null, so the displayed fallback of 4 refreshes.
    /// </summary>
    public int? SecondaryNumberOfItems
    {
        get => _secondaryNumberOfItems;
        set
        {
            if (value is null)
            {
                SetProperty(ref _secondaryNumberOfItems, null);
                RaisePropertyChanged(nameof(SecondaryNumberOfItemsInput));
                return;
            }

            var clamped = ClampWizardCount(value.Value, "secondary item count", out var statusMessage);
            TrackCountClamp(statusMessage);
            if (SetProperty(ref _secondaryNumberOfItems, clamped))
            {
                RaisePropertyChanged(nameof(SecondaryNumberOfItemsInput));
            }
        }
    }

    /// <summary>
    /// A null secondary count is displayed as 4, and a NaN entry stores 4. Other entries are
    /// rounded like the primary count.
    /// </summary>
    public double SecondaryNumberOfItemsInput
    {
        get => SecondaryNumberOfItems ?? 4;
        set
        {
            if (double.IsNaN(value))
            {
                SecondaryNumberOfItems = 4;
                return;
            }

            SecondaryNumberOfItems = (int)Math.Round(value);
        }
    }

    public string ItemsText
    {
        get => _itemsText;
        set => SetProperty(ref _itemsText, value);
    }

    public string IdeasText
    {
        get => _ideasText;
        set => SetProperty(ref _ideasText, value);
    }

    public string MaterialIdeasText
    {
        get => _materialIdeasText;
        set => SetProperty(ref _materialIdeasText, value);
    }

    public string OutputFormat
    {
        get => _outputFormat;
        set => SetProperty(ref _outputFormat, value);
    }

    /// <summary>
    /// Blank or whitespace input is normalised to "Auto", so the stored mode is never empty.
    /// </summary>
    public string FocusOutputMode
    {
        get => _focusOutputMode;
        set => SetProperty(ref _focusOutputMode, string.IsNullOrWhiteSpace(value) ? "Auto" : value);
    }

    public bool ProduceDidacticRemarks
    {
        get => _produceDidacticRemarks;
        set => SetProperty(ref _produceDidacticRemarks, value);
    }

    /// <summary>
    /// The advanced options panel's visibility is derived from this flag and notified with it.
    /// </summary>
    public bool IsAdvancedOptionsOpen
    {
        get => _isAdvancedOptionsOpen;
        set
        {
            if (SetProperty(ref _isAdvancedOptionsOpen, value))
            {
                RaisePropertyChanged(nameof(AdvancedOptionsVisibility));
            }
        }
    }

    public string NumberOfItemsLabel
    {
        get => _numberOfItemsLabel;
        set => SetProperty(ref _numberOfItemsLabel, value);
    }

    public string SecondaryNumberOfItemsLabel
    {
        get => _secondaryNumberOfItemsLabel;
        set => SetProperty(ref _secondaryNumberOfItemsLabel, value);
    }

    public string PrimaryItemLabel
    {
        get => _primaryItemLabel;
        set => SetProperty(ref _primaryItemLabel, value);
    }

    public string PrimaryItemHelpText
    {
        get => _primaryItemHelpText;
        set => SetProperty(ref _primaryItemHelpText, value);
    }

    /// <summary>
    /// Drives NumberOfItemsVisibility; the counter is hidden for wizards that do not use an item
    /// count.
    /// </summary>
    public bool UsesNumberOfItems
    {
        get => _usesNumberOfItems;
        set
        {
            if (SetProperty(ref _usesNumberOfItems, value))
            {
                RaisePropertyChanged(nameof(NumberOfItemsVisibility));
            }
        }
    }

    public bool UsesSecondaryNumberOfItems
    {
        get => _usesSecondaryNumberOfItems;
        set
        {
            if (SetProperty(ref _usesSecondaryNumberOfItems, value))
            {
                RaisePropertyChanged(nameof(SecondaryNumberOfItemsVisibility));
            }
        }
    }

    public Visibility NumberOfItemsVisibility => UsesNumberOfItems ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SecondaryNumberOfItemsVisibility => UsesSecondaryNumberOfItems ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both the task mode selector and the gap-fill grammar focus field depend on the selection, so
    /// both visibilities are refreshed.
    /// </summary>
    public MaterialTaskModeOption SelectedTaskModeOption
    {
        get => _selectedTaskModeOption;
        set
        {
            if (SetProperty(ref _selectedTaskModeOption, value))
            {
                RaisePropertyChanged(nameof(TaskModeVisibility));
                RaisePropertyChanged(nameof(GapFillGrammarFocusVisibility));
            }
        }
    }

    public string GapFillGrammarFocus
    {
        get => _gapFillGrammarFocus;
        set => SetProperty(ref _gapFillGrammarFocus, value);
    }

    /// <summary>
    /// The mode selector is hidden when there are zero or one options, since there is nothing to
    /// choose.
    /// </summary>
    public Visibility TaskModeVisibility => TaskModeOptions.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The null-conditional access lets a null selection be compared without throwing.
    /// </summary>
    public Visibility GapFillGrammarFocusVisibility => SelectedTaskModeOption?.SubtypeId == MaterialTaskSubtypeIds.GapFillGrammarFocus
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility TaskFocusPanelVisibility => IsMicroWizardIntentActive ? Visibility.Collapsed : Visibility.Visible;

    public Visibility AdvancedOptionsVisibility =>
        IsAdvancedOptionsOpen ? Visibility.Visible : Visibility.Collapsed;

    public string MustHaveText
    {
        get => _mustHaveText;
        set => SetProperty(ref _mustHaveText, value);
    }

    public string MustNotHaveText
    {
        get => _mustNotHaveText;
        set => SetProperty(ref _mustNotHaveText, value);
    }

    /// <summary>
    /// Blank input becomes "Inherit from Classroom", the first entry of
    /// MaterialLanguageOverrideOptions, so the selector keeps a matching item. The two properties
    /// below follow the same rule.
    /// </summary>
    public string YourLanguageOverride
    {
        get => _yourLanguageOverride;
        set => SetProperty(ref _yourLanguageOverride, string.IsNullOrWhiteSpace(value) ? "Inherit from Classroom" : value);
    }

    public string StudentInstructionLanguageOverride
    {
        get => _studentInstructionLanguageOverride;
        set => SetProperty(ref _studentInstructionLanguageOverride, string.IsNullOrWhiteSpace(value) ? "Inherit from Classroom" : value);
    }

    public string TargetLanguageOverride
    {
        get => _targetLanguageOverride;
        set => SetProperty(ref _targetLanguageOverride, string.IsNullOrWhiteSpace(value) ? "Inherit from Classroom" : value);
    }

    /// <summary>
    /// The first entry is the inherit sentinel that the three language override setters fall back
    /// to.
    /// </summary>
    public ObservableCollection<string> MaterialLanguageOverrideOptions { get; } =
    [
        "Inherit from Classroom",
        "English",
        "Deutsch",
        "Français",
        "Русский"
    ];

    /// <summary>
    /// CanSave follows whether the text is non-blank. When _isSettingDraftInternally is false, a
    /// non-blank edit marks the draft dirty and rebuilds the parts from the text with the fallback
    /// builder, while a blank edit empties the parts. Internal writes skip both steps.
    /// </summary>
    public string GeneratedDraft
    {
        get => _generatedDraft;
        set
        {
            if (SetProperty(ref _generatedDraft, value))
            {
                CanSave = !string.IsNullOrWhiteSpace(value);
                RaisePropertyChanged(nameof(CanVaryMaterial));
                RaisePropertyChanged(nameof(CanSaveAsCopy));
                if (!_isSettingDraftInternally && !string.IsNullOrWhiteSpace(value))
                {
                    IsDraftDirty = true;
                    SaveStatusText = "Unsaved changes.";
                    SetMaterialParts(GetMaterialPackageBuilder().BuildFallbackParts(value, string.Empty), "Material package follows the edited draft.");
                }
                else if (!_isSettingDraftInternally)
                {
                    SetMaterialParts(Array.Empty<NorraVio.Models.MaterialPart>(), "No material package yet.");
                }
            }
        }
    }

    /// <summary>
    /// HasMaterialParts and both visibility properties read this collection's count on each access.
    /// </summary>
    public ObservableCollection<NorraVio.Models.MaterialPart> MaterialParts { get; } = new();

    public bool HasMaterialParts => MaterialParts.Count > 0;

    public Visibility MaterialPackageVisibility => HasMaterialParts ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The formatted draft is shown standalone only when a draft exists but no material parts do;
    /// otherwise the package view takes over.
    /// </summary>
    public Visibility StandaloneFormattedDraftVisibility => HasGeneratedDraft && !HasMaterialParts
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Needs no variation in progress, a non-blank draft, and a material id from either a save or a
    /// loaded source. For example, a fresh unsaved draft with neither id cannot be varied.
    /// </summary>
    public bool CanVaryMaterial =>
        !IsVariationBusy &&
        !string.IsNullOrWhiteSpace(GeneratedDraft) &&
        (!string.IsNullOrWhiteSpace(SavedMaterialId) || !string.IsNullOrWhiteSpace(_sourceLoadedMaterialId));

    public string CurrentMaterialId => SavedMaterialId;

    /// <summary>
    /// True once a saved id is present; SavedMaterialId's setter notifies this and the properties
    /// derived from it.
    /// </summary>
    public bool IsExistingMaterial => !string.IsNullOrWhiteSpace(CurrentMaterialId);

    /// <summary>
    /// Privately set; a change notifies CanOverwrite, which depends on it.
    /// </summary>
    public bool IsOpenedAsCopy
    {
        get => _isOpenedAsCopy;
        private set
        {
            if (SetProperty(ref _isOpenedAsCopy, value))
            {
                RaisePropertyChanged(nameof(CanOverwrite));
            }
        }
    }

    /// <summary>
    /// A material opened as a copy has an id but cannot overwrite it, so saving has to create a new
    /// material.
    /// </summary>
    public bool CanOverwrite => IsExistingMaterial && !IsOpenedAsCopy;

    public string SaveButtonText => MaterialType == "Activity" ? "Save Activity" : "Save";

    /// <summary>
    /// Repeats the draft check, so it also needs a non-blank draft even if CanSave was set true by
    /// HasGeneratedDraft.
    /// </summary>
    public bool CanSaveAsCopy => CanSave && !string.IsNullOrWhiteSpace(GeneratedDraft);

    public string CombinedMaterialOutputText
    {
        get => _combinedMaterialOutputText;
        private set => SetProperty(ref _combinedMaterialOutputText, value);
    }

    public string MaterialPackageStatusText
    {
        get => _materialPackageStatusText;
        private set => SetProperty(ref _materialPackageStatusText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Assigned both from GeneratedDraft's setter (text alone) and from HasGeneratedDraft's setter
    /// (flag and text), so whichever setter ran last determines it.
    /// </summary>
    public bool CanSave
    {
        get => _canSave;
        set
        {
            if (SetProperty(ref _canSave, value))
            {
                RaisePropertyChanged(nameof(CanSaveAsCopy));
            }
        }
    }

    public string SaveStatusText
    {
        get => _saveStatusText;
        set => SetProperty(ref _saveStatusText, value);
    }

    public string ContextSummaryText
    {
        get => _contextSummaryText;
        set => SetProperty(ref _contextSummaryText, value);
    }

    public string ContextTokenText
    {
        get => _contextTokenText;
        set => SetProperty(ref _contextTokenText, value);
    }

    /// <summary>
    /// Session draft registration is updated only on an actual change of the dirty flag.
    /// </summary>
    public bool IsDraftDirty
    {
        get => _isDraftDirty;
        set
        {
            if (SetProperty(ref _isDraftDirty, value))
            {
                UpdateSessionDraftRegistration();
            }
        }
    }

    /// <summary>
    /// Four dependent properties are notified because identity, overwrite permission and variation
    /// all derive from this id.
    /// </summary>
    public string SavedMaterialId
    {
        get => _savedMaterialId;
        set
        {
            if (SetProperty(ref _savedMaterialId, value))
            {
                RaisePropertyChanged(nameof(CurrentMaterialId));
                RaisePropertyChanged(nameof(IsExistingMaterial));
                RaisePropertyChanged(nameof(CanOverwrite));
                RaisePropertyChanged(nameof(CanVaryMaterial));
            }
        }
    }

    public string LastSavedMaterialId
    {
        get => _lastSavedMaterialId;
        private set => SetProperty(ref _lastSavedMaterialId, value);
    }

    /// <summary>
    /// Privately set; notifies its visibility so the save-and-return button appears or disappears
    /// with it.
    /// </summary>
    public bool CanSaveAndReturn
    {
        get => _canSaveAndReturn;
        private set
        {
            if (SetProperty(ref _canSaveAndReturn, value))
            {
                RaisePropertyChanged(nameof(SaveAndReturnVisibility));
            }
        }
    }

    public Visibility SaveAndReturnVisibility =>
        CanSaveAndReturn ? Visibility.Visible : Visibility.Collapsed;

    public string ReturnTo
    {
        get => _returnTo;
        private set => SetProperty(ref _returnTo, value);
    }

    public string ReturnLessonId
    {
        get => _returnLessonId;
        private set => SetProperty(ref _returnLessonId, value);
    }

    public string ReturnClassroomId
    {
        get => _returnClassroomId;
        private set => SetProperty(ref _returnClassroomId, value);
    }

    public string ReturnSequenceId
    {
        get => _returnSequenceId;
        private set => SetProperty(ref _returnSequenceId, value);
    }

    /// <summary>
    /// On change it swaps the draft and empty-state views, refreshes the standalone draft view, and
    /// sets CanSave only if the flag is true and the draft text is non-blank.
    /// </summary>
    public bool HasGeneratedDraft
    {
        get => _hasGeneratedDraft;
        set
        {
            if (SetProperty(ref _hasGeneratedDraft, value))
            {
                RaisePropertyChanged(nameof(DraftVisibility));
                RaisePropertyChanged(nameof(EmptyDraftVisibility));
                RaisePropertyChanged(nameof(StandaloneFormattedDraftVisibility));
                CanSave = value && !string.IsNullOrWhiteSpace(GeneratedDraft);
            }
        }
    }

    public Visibility DraftVisibility => HasGeneratedDraft ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyDraftVisibility => HasGeneratedDraft ? Visibility.Collapsed : Visibility.Visible;

    public string SourceType
    {
        get => _sourceType;
        set => SetProperty(ref _sourceType, value);
    }

    public string LanguageCode
    {
        get => _languageCode;
        set => SetProperty(ref _languageCode, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        set => SetProperty(ref _summaryText, value);
    }

    public string ContentText
    {
        get => _contentText;
        set => SetProperty(ref _contentText, value);
    }

    /// <summary>
    /// RefreshCommand is asked to requery its CanExecute so refreshing can be blocked or allowed
    /// with the loading state.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// While generating, the generate button is swapped for a stop button, the label reads "Stop",
    /// and the command requeries CanExecute.
    /// </summary>
    public bool IsGeneratingWithEldeNor
    {
        get => _isGeneratingWithEldeNor;
        set
        {
            if (SetProperty(ref _isGeneratingWithEldeNor, value))
            {
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonText));
                RaisePropertyChanged(nameof(GenerateButtonVisibility));
                RaisePropertyChanged(nameof(StopButtonVisibility));
                GenerateMaterialCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Generation needs the material capability to be resolved and no generation to be running.
    /// </summary>
    public bool CanGenerateWithEldeNor => IsMaterialCapabilityResolved && !IsGeneratingWithEldeNor;

    /// <summary>
    /// Created on first access with ??=, then reused. Execution awaits GenerateMaterialAsync,
    /// CanExecute reads CanGenerateWithEldeNor, and an exception's message is written to
    /// StatusText.
    /// </summary>
    public MaterialGenerationCommand GenerateMaterialCommand => _generateMaterialCommand ??= new MaterialGenerationCommand(
        async () => await GenerateMaterialAsync(),
        () => CanGenerateWithEldeNor,
        ex => StatusText = "Material generation failed: " + ex.Message);

    /// <summary>
    /// Optional hook. When null, preflight is skipped. When it returns false, generation stops
    /// after logging "preflight-declined".
    /// </summary>
    public Func<Task<bool>> GenerationPreflightAsync { get; set; }

    /// <summary>
    /// Diagnostics log the preflight start, then either a decline or completion before generation.
    /// ConfigureAwait(true) resumes on the captured context so later property writes happen there.
    /// The finally block clears the source-text confirmation whether the run is declined, completes
    /// or throws.
    /// </summary>
    private async Task GenerateMaterialAsync()
    {
        try
        {
            ApplicationLifecycleDiagnostics.Write("preflight-started", _diagnosticInstanceId, null, null, null);
            if (GenerationPreflightAsync != null && !await GenerationPreflightAsync().ConfigureAwait(true))
            {
                ApplicationLifecycleDiagnostics.Write("preflight-declined", _diagnosticInstanceId, null, null, null);
                return;
            }

            ApplicationLifecycleDiagnostics.Write("preflight-completed", _diagnosticInstanceId, null, null, null);
            await GenerateWizardMaterialAsync().ConfigureAwait(true);
        }
        finally
        {
            GenerateWithoutSourceTextConfirmed = false;
        }
    }

    /// <summary>
    /// Privately set. A change notifies CanGenerateWithEldeNor and makes the command requery, which
    /// also creates the command if it does not exist yet.
    /// </summary>
    public bool IsMaterialCapabilityResolved
    {
        get => _isMaterialCapabilityResolved;
        private set
        {
            if (SetProperty(ref _isMaterialCapabilityResolved, value))
            {
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
                GenerateMaterialCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The same flag drives the label and the button swap below, so they change together.
    /// </summary>
    public string GenerateEldeNorButtonText => IsGeneratingWithEldeNor ? "Stop" : "Generate with AI";

    public Visibility GenerateButtonVisibility => IsGeneratingWithEldeNor ? Visibility.Collapsed : Visibility.Visible;

    public Visibility StopButtonVisibility => IsGeneratingWithEldeNor ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reset after each generation attempt, so a confirmation covers only the next run.
    /// </summary>
    public bool GenerateWithoutSourceTextConfirmed
    {
        get => _generateWithoutSourceTextConfirmed;
        set => SetProperty(ref _generateWithoutSourceTextConfirmed, value);
    }

    /// <summary>
    /// Blocks CanVaryMaterial while a variation runs, so the setter notifies it.
    /// </summary>
    public bool IsVariationBusy
    {
        get => _isVariationBusy;
        set
        {
            if (SetProperty(ref _isVariationBusy, value))
            {
                RaisePropertyChanged(nameof(CanVaryMaterial));
            }
        }
    }
}

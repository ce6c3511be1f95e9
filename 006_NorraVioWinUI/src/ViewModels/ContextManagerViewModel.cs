/*
 * Backs the context panel: it keeps the context items for the active page, tracks which one is
 * selected, and derives the labels, flags and visibilities that the panel binds to. The
 * constructor stores its services and repositories and subscribes to changes in the active
 * teaching context and the session draft registry. It then builds the use modes, add targets and
 * rubrics and records a teaching-context key as the starting baseline. Switching pages with
 * SetActivePage reloads persisted items, rubrics and the preview for the new tag. Most
 * selection-based properties first go through HasSelectedItem, so a selected item that is no
 * longer visible counts as no selection. New placeholder items pass through rubric-key resolution
 * and the context manager service before AddContextItemInternal adds them.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Import;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    private readonly ContextRubricDefinitionService _rubricDefinitionService;
    private readonly ContextManagerService _contextManagerService;
    private readonly SessionDraftRegistry _sessionDraftRegistry;
    private readonly ContextPlannerService _contextPlannerService;
    private readonly FileIntakeService _fileIntakeService;
    private readonly ContextFileProcessingService _contextFileProcessingService;
    private readonly ImageCropArtifactService _imageCropArtifactService;
    private readonly ITeacherContextMediaTranscriptionService _teacherContextMediaTranscriptionService;
    private readonly ITeacherPdfPageProcessingService _teacherPdfPageProcessingService;
    private readonly TeacherContextAudioTranscriptionService _teacherContextAudioTranscriptionService;
    private readonly IImportedActivityMaterialProjectionService _importedActivityMaterialProjectionService;
    private readonly IImportedResourceStorageRouter _importedResourceStorageRouter;
    private readonly IImportedResourceContextItemMapper _importedResourceContextItemMapper;
    private readonly ShellNavigationService _navigationService;
    private readonly IAppStatusMessageService _appStatusMessageService;
    private readonly NorraVio.Repositories.MaterialRepository _materialRepository;
    private readonly NorraVio.Repositories.MaterialPartRepository _materialPartRepository;
    private readonly NorraVio.Repositories.TeachingWorksheetRepository _worksheetRepository;
    private readonly NorraVio.Repositories.WorksheetSectionRepository _worksheetSectionRepository;
    private readonly NorraVio.Repositories.LessonRepository _lessonRepository;
    private readonly NorraVio.Repositories.LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly NorraVio.Repositories.LessonPlanItemMaterialRepository _lessonPlanItemMaterialRepository;
    private readonly NorraVio.Repositories.UserProfileRepository _userProfileRepository;
    private readonly NorraVio.Repositories.ClassroomRepository _classroomRepository;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    /// <summary>
    /// Backing list of loaded context items; DocumentCount reports its raw count, including items
    /// that are pending removal.
    /// </summary>
    private readonly List<ContextItem> _items = [];
    /// <summary>
    /// Per-item session state keyed by string with case-insensitive comparison, so ids that differ
    /// only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, ContextSessionItemState> _sessionItemStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Items marked for removal, keyed case-insensitively; IsPendingRemoval and
    /// GetVisibleContextItems consult this set or the item flag to hide such items.
    /// </summary>
    private readonly Dictionary<string, PendingContextRemoval> _pendingRemovals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot used for undoing a clear; CanUndoClear needs this list to be non-empty and
    /// _canUndoClear to be set.
    /// </summary>
    private List<ContextItem>? _lastClearedItems;
    private bool _canUndoClear;

    private bool _isOpen;
    private bool _isPinned;
    /// <summary>
    /// Page tag starts as "home"; SetActivePage replaces it with a normalized tag.
    /// </summary>
    private string _activePageTag = "home";
    private string _headerTitle = "Context";
    private string _statusText = "Workspace context is ready.";
    private ContextItem? _selectedItem;
    private ContextBundle? _currentBundle;
    private int _activeContextReloadVersion;
    private string _bundleStatusText = "Open Material to preview planned context.";
    private string _bundleTokenText = "No active preview.";
    /// <summary>
    /// Key of the active teaching context captured at construction, kept to compare against later
    /// context keys.
    /// </summary>
    private string _lastReloadTeachingContextKey = string.Empty;

    public ContextManagerViewModel(
        ContextRubricDefinitionService rubricDefinitionService,
        ContextManagerService contextManagerService,
        SessionDraftRegistry sessionDraftRegistry,
        ContextPlannerService contextPlannerService,
        FileIntakeService fileIntakeService,
        ContextFileProcessingService contextFileProcessingService,
        ImageCropArtifactService imageCropArtifactService,
        ITeacherContextMediaTranscriptionService teacherContextMediaTranscriptionService,
        ITeacherPdfPageProcessingService teacherPdfPageProcessingService,
        TeacherContextAudioTranscriptionService teacherContextAudioTranscriptionService,
        IImportedActivityMaterialProjectionService importedActivityMaterialProjectionService,
        IImportedResourceStorageRouter importedResourceStorageRouter,
        IImportedResourceContextItemMapper importedResourceContextItemMapper,
        ShellNavigationService navigationService,
        NorraVio.Repositories.MaterialRepository materialRepository,
        NorraVio.Repositories.MaterialPartRepository materialPartRepository,
        NorraVio.Repositories.TeachingWorksheetRepository worksheetRepository,
        NorraVio.Repositories.WorksheetSectionRepository worksheetSectionRepository,
        NorraVio.Repositories.LessonRepository lessonRepository,
        NorraVio.Repositories.LessonPlanItemRepository lessonPlanItemRepository,
        NorraVio.Repositories.LessonPlanItemMaterialRepository lessonPlanItemMaterialRepository,
        NorraVio.Repositories.UserProfileRepository userProfileRepository,
        NorraVio.Repositories.ClassroomRepository classroomRepository,
        ActiveTeachingContextService activeTeachingContextService,
        IAppStatusMessageService appStatusMessageService)
    {
        _rubricDefinitionService = rubricDefinitionService;
        _contextManagerService = contextManagerService;
        _sessionDraftRegistry = sessionDraftRegistry;
        _contextPlannerService = contextPlannerService;
        _fileIntakeService = fileIntakeService;
        _contextFileProcessingService = contextFileProcessingService;
        _imageCropArtifactService = imageCropArtifactService;
        _teacherContextMediaTranscriptionService = teacherContextMediaTranscriptionService;
        _teacherPdfPageProcessingService = teacherPdfPageProcessingService;
        _teacherContextAudioTranscriptionService = teacherContextAudioTranscriptionService;
        _importedActivityMaterialProjectionService = importedActivityMaterialProjectionService;
        _importedResourceStorageRouter = importedResourceStorageRouter;
        _importedResourceContextItemMapper = importedResourceContextItemMapper;
        _navigationService = navigationService;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _worksheetRepository = worksheetRepository;
        _worksheetSectionRepository = worksheetSectionRepository;
        _lessonRepository = lessonRepository;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _lessonPlanItemMaterialRepository = lessonPlanItemMaterialRepository;
        _userProfileRepository = userProfileRepository;
        _classroomRepository = classroomRepository;
        _activeTeachingContextService = activeTeachingContextService;
        _appStatusMessageService = appStatusMessageService;
        // The view model subscribes to the shared active-context service's event and the code here
        // never unsubscribes, so the service keeps a reference to this instance.
        _activeTeachingContextService.ContextChanged += ActiveTeachingContextService_ContextChanged;

        // SessionDrafts and DraftsSectionVisibility both read from the registry, so each registry
        // change must notify both bindings.
        _sessionDraftRegistry.DraftsChanged += (_, _) =>
        {
            RaisePropertyChanged(nameof(SessionDrafts));
            RaisePropertyChanged(nameof(DraftsSectionVisibility));
        };

        // UseModes is a fixed list of every ContextUseMode value, taken once for the use-mode
        // picker.
        UseModes = Enum.GetValues<ContextUseMode>();
        RebuildAddTargets();
        StatusText = "Context is ready to load.";
        // Recorded after RebuildAddTargets and before RebuildRubrics, while the page tag is still
        // "home".
        _lastReloadTeachingContextKey = BuildActiveTeachingContextKey();
        RebuildRubrics();
    }

    public ObservableCollection<ContextRubricViewModel> Rubrics { get; } = [];

    public ObservableCollection<ContextSectionViewModel> ContextSections { get; } = [];

    public ObservableCollection<ContextAddTarget> AddTargets { get; } = [];

    public ObservableCollection<ContextBundleItem> CurrentBundleItems { get; } = [];

    public ObservableCollection<string> BundleWarnings { get; } = [];

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // SetProperty returns true only when the value actually changes, so OpenButtonText is
            // re-announced only on a real toggle.
            if (SetProperty(ref _isOpen, value))
            {
                RaisePropertyChanged(nameof(OpenButtonText));
            }
        }
    }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (SetProperty(ref _isPinned, value))
            {
                // PinButtonText depends on IsPinned, so it is notified here instead of through its
                // own backing field.
                RaisePropertyChanged(nameof(PinButtonText));
            }
        }
    }

    public string ActivePageTag
    {
        get => _activePageTag;
        private set => SetProperty(ref _activePageTag, value);
    }

    public string HeaderTitle
    {
        get => _headerTitle;
        set => SetProperty(ref _headerTitle, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ContextItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Assigning the already selected item raises no notifications but sets IsSelected to
            // true again, in case the item's own flag was cleared elsewhere.
            if (ReferenceEquals(_selectedItem, value))
            {
                if (_selectedItem is not null)
                {
                    _selectedItem.IsSelected = true;
                }

                return;
            }

            // The old item's IsSelected flag is cleared before the swap, so the flag on items
            // follows this property whenever selection changes through the setter.
            if (_selectedItem is not null)
            {
                _selectedItem.IsSelected = false;
            }

            _selectedItem = value;

            if (_selectedItem is not null)
            {
                _selectedItem.IsSelected = true;
            }

            RaisePropertyChanged(nameof(SelectedItem));
            // Many properties below are computed from SelectedItem and have no backing field, so
            // they must be notified together after every real selection change.
            RaiseSelectionPropertiesChanged();
        }
    }

    /// <summary>
    /// Returns a new list that excludes items flagged IsPendingRemoval, so callers get a snapshot
    /// that later changes to the backing list do not affect.
    /// </summary>
    public IReadOnlyList<ContextItem> GetVisibleContextItems() => GetVisibleItems().Where(item => !item.IsPendingRemoval).ToList();

    public bool IsPendingRemoval(string itemId) => _pendingRemovals.ContainsKey(itemId);

    public ObservableCollection<SessionDraftItem> SessionDrafts => _sessionDraftRegistry.Drafts;

    /// <summary>
    /// Visibility is derived from HasDrafts, so the drafts section collapses when the registry is
    /// empty.
    /// </summary>
    public Visibility DraftsSectionVisibility =>
        _sessionDraftRegistry.HasDrafts ? Visibility.Visible : Visibility.Collapsed;

    public ContextBundle? CurrentBundle
    {
        get => _currentBundle;
        private set => SetProperty(ref _currentBundle, value);
    }

    public string BundleStatusText
    {
        get => _bundleStatusText;
        private set => SetProperty(ref _bundleStatusText, value);
    }

    public string BundleTokenText
    {
        get => _bundleTokenText;
        private set => SetProperty(ref _bundleTokenText, value);
    }

    public bool HasBundleWarnings => BundleWarnings.Count > 0;

    public int DocumentCount => _items.Count;

    public int TotalContextItemCount => GetSummaryItems().Count();

    /// <summary>
    /// Each read rebuilds the direct material plan and counts the items that pass IsPromptIncluded;
    /// ReadyContextItemCount below uses the same expression.
    /// </summary>
    public int ActiveContextItemCount =>
        GetDirectMaterialPlan().Items.Count(IsPromptIncluded);

    public int ReadyContextItemCount =>
        GetDirectMaterialPlan().Items.Count(IsPromptIncluded);

    public bool HasReadyContextDocuments => ReadyContextItemCount > 0;

    public Visibility NoReadyContextDocumentsVisibility =>
        HasReadyContextDocuments ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Example: 3 items with 3 active gives "Context: 3 active items"; 3 items with 1 active gives
    /// "Context: 3 items, 1 active"; 0 items gives the empty label whatever the active count is.
    /// </summary>
    public string ContextSummaryText
    {
        get
        {
            var totalCount = TotalContextItemCount;
            var activeCount = ActiveContextItemCount;

            if (totalCount == 0)
            {
                return "Context · Empty";
            }

            return totalCount == activeCount
                ? $"Context: {activeCount} active {(activeCount == 1 ? "item" : "items")}"
                : $"Context: {totalCount} {(totalCount == 1 ? "item" : "items")}, {activeCount} active";
        }
    }

    public string ContextSummaryTooltip
    {
        get
        {
            var totalCount = TotalContextItemCount;
            var activeCount = ActiveContextItemCount;

            // Example: total 1 and active 0 gives "1 context item is available. 0 are ready for
            // inclusion in the next material request."; singular and plural are chosen separately
            // for each count.
            return totalCount == 0
                ? "No context items are currently available."
                : $"{totalCount} context {(totalCount == 1 ? "item is" : "items are")} available. {activeCount} {(activeCount == 1 ? "is" : "are")} ready for inclusion in the next material request.";
        }
    }

    /// <summary>
    /// A selection only counts when IsCurrentVisibleItem still accepts it, so a reference left over
    /// from a previous page or list turns off every selection-based action.
    /// </summary>
    public bool HasSelectedItem => SelectedItem is not null && IsCurrentVisibleItem(SelectedItem);

    /// <summary>
    /// True for a paused item, for an item whose processing is metadata-only, blocked or failed, or
    /// for an item that is an audio candidate, always provided a visible item is selected.
    /// </summary>
    public bool CanActivateOrProcessSelectedItem
    {
        get
        {
            return HasSelectedItem &&
                   (SelectedItem?.AvailabilityState == ContextAvailabilityState.Paused ||
                    SelectedItem?.ProcessingState is ContextProcessingState.MetadataOnly or ContextProcessingState.Blocked or ContextProcessingState.Failed ||
                    CanProcessSelectedAudio);
        }
    }

    public bool CanReprocessSelectedItem => CanReprocessItem(SelectedItem);

    /// <summary>
    /// Shows "Process..." when nothing is selected or ShouldUseProcessLabel accepts the item;
    /// otherwise it shows "Reprocess...".
    /// </summary>
    public string ProcessOrReprocessSelectedLabel =>
        SelectedItem is not null && !ShouldUseProcessLabel(SelectedItem) ? "Reprocess..." : "Process...";

    public bool CanPauseSelectedItem => HasSelectedItem && SelectedItem?.AvailabilityState == ContextAvailabilityState.Active;

    public bool CanTogglePauseSelectedItem => HasSelectedItem;

    public bool CanEditSelectedItem => HasSelectedItem;

    public bool CanRenameSelectedItem =>
        HasSelectedItem && SelectedItem?.SourceKind == ContextSourceKind.TeacherMaterial;

    public bool CanEjectSelectedItem => HasSelectedItem && SelectedItem?.IsPendingRemoval != true;

    public bool CanDeleteSelectedItem => HasSelectedItem;

    public bool CanProcessSelectedArea =>
        HasSelectedItem && IsTeacherContextImageCropCandidate(SelectedItem);

    /// <summary>
    /// The dedicated process button appears only for non-paused image-crop or audio candidates
    /// whose processing is metadata-only or failed, or whose transcript review metadata is
    /// rejected.
    /// </summary>
    public bool ShouldShowSelectedItemProcessButton =>
        HasSelectedItem &&
        SelectedItem is not null &&
        SelectedItem.AvailabilityState != ContextAvailabilityState.Paused &&
        (IsTeacherContextImageCropCandidate(SelectedItem) || IsTeacherContextAudioCandidate(SelectedItem)) &&
        (SelectedItem.ProcessingState is ContextProcessingState.MetadataOnly or ContextProcessingState.Failed ||
         ContextTranscriptReviewMetadata.IsRejected(SelectedItem.MetadataJson));

    public Visibility SelectedItemProcessButtonVisibility =>
        ShouldShowSelectedItemProcessButton ? Visibility.Visible : Visibility.Collapsed;

    public bool CanUseSelectedItemProcessButton =>
        ShouldShowSelectedItemProcessButton && (CanActivateOrProcessSelectedItem || CanReprocessSelectedItem || CanProcessSelectedAudio);

    /// <summary>
    /// Exactly the inverse of the process button's condition, so the pause button and the process
    /// button never show at the same time.
    /// </summary>
    public Visibility SelectedItemPauseButtonVisibility =>
        ShouldShowSelectedItemProcessButton ? Visibility.Collapsed : Visibility.Visible;

    public bool CanProcessSelectedAudio =>
        HasSelectedItem && IsTeacherContextAudioCandidate(SelectedItem);

    /// <summary>
    /// Adding to a worksheet requires the worksheet page to be active, a non-blank active worksheet
    /// id, and that IsWorksheetAddCandidate accepts the item.
    /// </summary>
    public bool CanAddSelectedItemToCurrentWorksheet =>
        HasSelectedItem &&
        ActivePageTag == "worksheet" &&
        !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveWorksheetId) &&
        IsWorksheetAddCandidate(SelectedItem);

    /// <summary>
    /// Attaching requires the lesson page, non-blank lesson and lesson-plan-item ids, and a
    /// selected item whose source is teacher material.
    /// </summary>
    public bool CanAttachSelectedItemToCurrentLessonPhase =>
        HasSelectedItem &&
        ActivePageTag == "lesson" &&
        !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId) &&
        !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonPlanItemId) &&
        SelectedItem?.SourceKind == ContextSourceKind.TeacherMaterial;

    public bool CanCopySelectedItemToTarget => false;

    public bool CanCreateMaterialsFromSelectedSource =>
        HasSelectedItem &&
        SelectedItem is not null &&
        CanUseContextItemAsMaterialSource(SelectedItem);

    /// <summary>
    /// The tooltip follows CanCreateMaterialsFromSelectedSource, so the transcript hint also
    /// appears when nothing is selected.
    /// </summary>
    public string CreateMaterialsFromSelectedSourceTooltip =>
        CanCreateMaterialsFromSelectedSource
            ? "Open Materials and use this source as the active material source."
            : "Review and accept this transcript before using it as a material source.";

    /// <summary>
    /// True when GetVisibleItems yields any item; this check does not look at the pending-removal
    /// flag.
    /// </summary>
    public bool CanClearContext => GetVisibleItems().Any();

    public bool CanUndoClear => _canUndoClear && _lastClearedItems is { Count: > 0 };

    public IReadOnlyList<ContextUseMode> UseModes { get; }

    public ContextUseMode SelectedUseMode
    {
        // With no selection the picker shows AutoRespect, which is the neutral default used here.
        get => SelectedItem?.UseMode ?? ContextUseMode.AutoRespect;
        set
        {
            // Changes are ignored without a visible selection or when the mode is unchanged, so
            // nothing is persisted and no status text is set in those cases.
            if (!HasSelectedItem || SelectedItem is null || SelectedItem.UseMode == value)
            {
                return;
            }

            SelectedItem.UseMode = value;
            // The UTC timestamp is set before PersistUpdatedItem, so the stored item carries the
            // time of this change.
            SelectedItem.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(SelectedItem);
            // Session state gets "Ignore" only for ForceExclude; ForceInclude and AutoRespect are
            // both stored as "Include".
            StoreContextItemState(SelectedItem, value == ContextUseMode.ForceExclude ? "Ignore" : "Include");
            StatusText = value switch
            {
                ContextUseMode.ForceInclude => "Material included.",
                ContextUseMode.ForceExclude => "Material ignored.",
                _ => "Material use set to automatic.",
            };
            RaiseSelectionPropertiesChanged();
            // Selection-dependent properties are refreshed first, then context-wide listeners are
            // notified through NotifyContextChanged.
            NotifyContextChanged();
        }
    }

    public string OpenButtonText => IsOpen ? "Hide Context" : "Context";

    public string PinButtonText => IsPinned ? "Unpin" : "Pin";

    /// <summary>
    /// The glyph and PauseResumeToolbarTooltip switch on the same paused check, so the icon and its
    /// tooltip always agree; with no selection both show the pause variant.
    /// </summary>
    public string PauseResumeToolbarGlyph =>
        SelectedItem?.AvailabilityState == ContextAvailabilityState.Paused ? "\uE768" : "\uE769";

    public string PauseResumeToolbarTooltip =>
        SelectedItem?.AvailabilityState == ContextAvailabilityState.Paused ? "Resume" : "Pause";

    /// <summary>
    /// Checks are made in order and the first failing one supplies the text: no visible selection,
    /// then wrong page or blank worksheet id, then a metadata-only item.
    /// </summary>
    public string AddToCurrentWorksheetTooltip
    {
        get
        {
            if (!HasSelectedItem)
            {
                return "Select a context item first.";
            }

            if (ActivePageTag != "worksheet" ||
                string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveWorksheetId))
            {
                return "Open a worksheet first.";
            }

            if (SelectedItem?.IsMetadataOnly == true)
            {
                return "Metadata-only item cannot be added because contents are unavailable.";
            }

            return "Add selected item to the current worksheet.";
        }
    }

    /// <summary>
    /// Checks run in order: no visible selection, not on the lesson page, blank lesson phase id,
    /// then a source that is not teacher material; the first failing check decides the text.
    /// </summary>
    public string AttachToCurrentLessonPhaseTooltip
    {
        get
        {
            if (!HasSelectedItem)
            {
                return "Select a context item first.";
            }

            if (ActivePageTag != "lesson")
            {
                return "Open a lesson first.";
            }

            if (string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonPlanItemId))
            {
                return "Select a lesson phase first.";
            }

            if (SelectedItem?.SourceKind != ContextSourceKind.TeacherMaterial)
            {
                return "Only saved NorraVio materials can be attached in this pass.";
            }

            return "Attach selected material to the current lesson phase.";
        }
    }

    public string CopyToTargetTooltip => "Copy to another lesson/sequence is planned.";

    public string SelectedMaterialName => SelectedItem?.DisplayName ?? "No material selected";

    public string SelectedMaterialType => SelectedItem?.FileTypeLabel ?? "Select a material to see details.";

    public string SelectedContentStatusText => SelectedItem?.ContentStatusText ?? "Content: Not selected";

    public string SelectedUseStatusText => SelectedItem?.UseStatusText ?? "Use: Not selected";

    public string SelectedStorageStatusText => SelectedItem?.StorageStatusText ?? "Storage: Not selected";

    public string SelectedAreaStatusText => SelectedItem?.AreaStatusText ?? "Area: Not selected";

    public string SelectedTextSizeText => SelectedItem?.TextSizeText ?? "Text size: Not available yet";

    public string SelectedHintText => SelectedItem?.HintText ?? "Select a material from the list.";

    public Visibility SelectedDetailVisibility => HasSelectedItem ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyDetailVisibility => HasSelectedItem ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Both branches reload persisted items, rubrics and the preview; only an actual tag change
    /// also rebuilds AddTargets first, so the add targets match the new page before items load.
    /// </summary>
    public void SetActivePage(string pageTag)
    {
        // Comparison happens on the normalized tag, so a tag that normalizes to the current page
        // takes the reload-only path.
        var normalized = NormalizeTag(pageTag);
        if (ActivePageTag != normalized)
        {
            ActivePageTag = normalized;
            RebuildAddTargets();
            LoadPersistedItemsForActivePage();
            RebuildRubrics();
            RefreshPreviewForActivePage();
            return;
        }

        LoadPersistedItemsForActivePage();
        RebuildRubrics();
        RefreshPreviewForActivePage();
    }

    public void ToggleOpen()
    {
        IsOpen = !IsOpen;
    }

    /// <summary>
    /// Pinning also opens the panel; Unpin leaves IsOpen as it is.
    /// </summary>
    public void Pin()
    {
        IsPinned = true;
        IsOpen = true;
    }

    public void Unpin()
    {
        IsPinned = false;
    }

    public void AddPlaceholderItem()
    {
        // Uses the default target, which throws if AddTargets is empty (see GetDefaultAddTarget).
        AddPlaceholderItemToTarget(GetDefaultAddTarget());
    }

    public void AddPlaceholderItemToRubric(string rubricKey)
    {
        // The given key is first mapped through ResolveVisibleRubricKey, and the scope kind is
        // looked up for that resolved key on the active page.
        var resolvedRubricKey = ResolveVisibleRubricKey(rubricKey);
        var item = _contextManagerService.CreatePlaceholderItem(
            resolvedRubricKey,
            _rubricDefinitionService.GetScopeKindForRubric(ActivePageTag, resolvedRubricKey));
        // The status message names the resolved rubric's title, which can differ from the key that
        // was passed in.
        AddContextItemInternal(item, $"Placeholder item added to {GetRubricTitle(resolvedRubricKey)}.");
    }

    public void AddPlaceholderItemToTarget(ContextAddTarget target)
    {
        // The target's own rubric key and scope are used as they are, without resolving against
        // visible rubrics.
        var item = _contextManagerService.CreatePlaceholderItem(target.RubricKey, target.ScopeKind);
        AddContextItemInternal(item, $"Placeholder item added to {target.DisplayName}.");
    }

    public ContextAddTarget GetDefaultAddTarget()
    {
        // Prefers the target flagged IsDefault and otherwise takes the first one; First throws
        // InvalidOperationException when AddTargets is empty.
        return AddTargets.FirstOrDefault(target => target.IsDefault) ?? AddTargets.First();
    }

    public ContextAddTarget GetAddTargetForRubric(string rubricKey)
    {
        var targetRubricKey = ResolveVisibleRubricKey(rubricKey);
        // Matches on rubric key case-insensitively; when no target matches it builds a new target
        // for the resolved key, and that target is not added to AddTargets.
        return AddTargets.FirstOrDefault(target =>
            string.Equals(target.RubricKey, targetRubricKey, StringComparison.OrdinalIgnoreCase)) ??
            new ContextAddTarget
            {
                Key = targetRubricKey,
                DisplayName = GetRubricTitle(targetRubricKey),
                ScopeKind = _rubricDefinitionService.GetScopeKindForRubric(ActivePageTag, targetRubricKey),
                RubricKey = targetRubricKey,
                Description = "Add a file or note here.",
            };
    }
}

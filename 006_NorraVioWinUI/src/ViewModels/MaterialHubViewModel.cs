/*
 * Drives a WinUI Materials Studio page that lists material wizards as cards and also shows recent
 * saved materials and the active teaching context. Load fills Wizards from the catalog and
 * projects the registry's runtime definitions once into a sorted card cache, pairing each with the
 * catalog wizard it opens. It then builds the filter option lists, runs the first projection, and
 * loads the recent-materials and context panels. Each later search, filter or flag change
 * re-filters the cached cards in memory, unless the combined filter key equals the last one
 * applied. Search input is debounced on the UI dispatcher when one exists. Results fill both a
 * flat card collection and per-category groups, which are trimmed to short previews when no filter
 * is active.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.WinUI.ViewModels;

public sealed class MaterialHubViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel for "no restriction", used as the first entry of every filter list. The setters
    /// turn null or whitespace into it, and every match method compares against it
    /// case-insensitively.
    /// </summary>
    private const string AllFilter = "All";
    /// <summary>
    /// Upper bound passed to each repository query for recent materials, for both the
    /// classroom-scoped and the library-wide lists.
    /// </summary>
    private const int RecentMaterialCount = 6;
    /// <summary>
    /// Quiet period between the last search keystroke and the projection. The same value is
    /// reported through MaterialsStudioSearchDebounceMs.
    /// </summary>
    private const int SearchDebounceMilliseconds = 250;
    /// <summary>
    /// Maximum number of cards each category group renders while no search or filter is active. The
    /// group still carries its full card count.
    /// </summary>
    private const int DefaultCategoryPreviewCardCount = 8;
    private readonly MaterialWizardCatalogService _catalogService;
    private readonly IMaterialsStudioWizardRegistry _studioWizardRegistry;
    private readonly MaterialRepository _materialRepository;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    /// <summary>
    /// Null when the constructing thread has no DispatcherQueue. In that case
    /// ScheduleSearchFilterUpdate projects at once instead of waiting.
    /// </summary>
    private readonly DispatcherQueueTimer? _searchDebounceTimer;
    /// <summary>
    /// Assigned only in EnsureMaterialsStudioCardCache and never reset in this class. Every
    /// projection and the material-input filter options read from this one snapshot, so registry or
    /// catalog changes after the first build do not appear.
    /// </summary>
    private IReadOnlyList<MaterialsStudioWizardCardViewModel>? _studioCardCache;
    private bool _firstWaveOnly;
    private bool _hasRecentMaterials;
    private int _materialsStudioRegistryEntryCount;
    private int _materialsStudioVisibleEntryCount;
    private int _materialsStudioRenderedCardCount;
    private long _materialsStudioInitialProjectionMs;
    private long _materialsStudioSearchProjectionMs;
    private long _materialsStudioFilterProjectionMs;
    private long _materialsStudioLiveMappingMs;
    private long _materialsStudioSearchDebounceMs;
    private long _materialsStudioFirstLoadMs;
    /// <summary>
    /// Raised only while ClearFilters resets its properties. It stops the SearchText setter from
    /// scheduling a search, but the selector setters do not check it.
    /// </summary>
    private bool _suppressFilterUpdates;
    /// <summary>
    /// Maps a studio definition Id to the catalog wizard Id that opens it, ignoring case.
    /// Definitions with no usable match have no entry.
    /// </summary>
    private IReadOnlyDictionary<string, string> _liveWizardIdLookup =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filter key of the last projection. Every key contains separator characters, so the empty
    /// start value never equals a real key and the first projection always runs.
    /// </summary>
    private string _lastAppliedStudioFilterKey = string.Empty;
    private string _searchText = string.Empty;
    private string _selectedCategoryFilter = AllFilter;
    private string _selectedToolTypeFilter = AllFilter;
    private string _selectedStatusFilter = AllFilter;
    private string _selectedMaterialInputFilter = AllFilter;
    private string _statusText = "Choose a material wizard to start.";
    private string _recentMaterialsStatusText = "No saved materials yet.";
    private string _recentMaterialsHeading = "Recent materials";
    private string _recentMaterialsHelpText = "Saved materials will appear here for quick access.";
    private string _activeContextTitle = "No classroom selected";
    private string _activeContextDetailText = "Materials can be standalone or use classroom, sequence, and lesson context.";
    private string _activeContextStatusText = "No materials yet.";

    public ObservableCollection<MaterialWizardDefinition> Wizards { get; } = [];
    public ObservableCollection<MaterialWizardDefinition> FilteredWizards { get; } = [];
    public ObservableCollection<MaterialsStudioWizardCardViewModel> StudioWizardCards { get; } = [];
    public ObservableCollection<MaterialsStudioCategoryGroupViewModel> StudioCategoryGroups { get; } = [];
    public ObservableCollection<string> CategoryFilters { get; } = [];
    public ObservableCollection<string> ToolTypeFilters { get; } = [];
    public ObservableCollection<string> StatusFilters { get; } = [];
    public ObservableCollection<string> MaterialInputFilters { get; } = [];
    public ObservableCollection<MaterialSummary> RecentMaterials { get; } = [];
    public MaterialHubViewModel(
        MaterialWizardCatalogService catalogService,
        IMaterialsStudioWizardRegistry studioWizardRegistry,
        MaterialRepository materialRepository,
        ActiveTeachingContextService activeTeachingContextService,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository)
    {
        _catalogService = catalogService;
        _studioWizardRegistry = studioWizardRegistry;
        _materialRepository = materialRepository;
        _activeTeachingContextService = activeTeachingContextService;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        // DispatcherQueue is normally available on the WinUI UI thread. Tests and
        // non-UI contexts keep the existing immediate fallback; off Windows there is no WinRT to ask.
        var dispatcherQueue = OperatingSystem.IsWindows() ? DispatcherQueue.GetForCurrentThread() : null;
        // The timer exists only when a dispatcher was found. Creating it here ties its ticks to
        // this thread, which owns the bound collections.
        if (dispatcherQueue is not null)
        {
            _searchDebounceTimer = dispatcherQueue.CreateTimer();
            _searchDebounceTimer.Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds);
            // Non-repeating, so each restart by ScheduleSearchFilterUpdate gives exactly one tick,
            // 250 ms after the last change.
            _searchDebounceTimer.IsRepeating = false;
            // The tick runs a search projection. That projection still returns early if the
            // normalized key matches the last one, for example when the text changed only in case
            // or accents.
            _searchDebounceTimer.Tick += (_, _) => ApplyFilters(isSearchUpdate: true);
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Materials Studio search is debounced and reuses cached card projections.
            if (SetProperty(ref _searchText, value) && !_suppressFilterUpdates)
            {
                ScheduleSearchFilterUpdate();
            }
        }
    }

    /// <summary>
    /// Null or whitespace becomes AllFilter. An actual change re-projects at once with no debounce,
    /// because selector changes arrive one at a time.
    /// </summary>
    public string SelectedCategoryFilter
    {
        get => _selectedCategoryFilter;
        set
        {
            if (SetProperty(ref _selectedCategoryFilter, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedToolTypeFilter
    {
        get => _selectedToolTypeFilter;
        set
        {
            if (SetProperty(ref _selectedToolTypeFilter, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        set
        {
            if (SetProperty(ref _selectedStatusFilter, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedMaterialInputFilter
    {
        get => _selectedMaterialInputFilter;
        set
        {
            if (SetProperty(ref _selectedMaterialInputFilter, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                ApplyFilters();
            }
        }
    }

    /// <summary>
    /// When true, only cards flagged as recommended for the first wave pass MatchesStudioFilters.
    /// </summary>
    public bool FirstWaveOnly
    {
        get => _firstWaveOnly;
        set
        {
            if (SetProperty(ref _firstWaveOnly, value))
            {
                ApplyFilters();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string RecentMaterialsStatusText
    {
        get => _recentMaterialsStatusText;
        set => SetProperty(ref _recentMaterialsStatusText, value);
    }

    public string RecentMaterialsHeading
    {
        get => _recentMaterialsHeading;
        set => SetProperty(ref _recentMaterialsHeading, value);
    }

    public string RecentMaterialsHelpText
    {
        get => _recentMaterialsHelpText;
        set => SetProperty(ref _recentMaterialsHelpText, value);
    }

    public string ActiveContextTitle
    {
        get => _activeContextTitle;
        set => SetProperty(ref _activeContextTitle, value);
    }

    public string ActiveContextDetailText
    {
        get => _activeContextDetailText;
        set => SetProperty(ref _activeContextDetailText, value);
    }

    public string ActiveContextStatusText
    {
        get => _activeContextStatusText;
        set => SetProperty(ref _activeContextStatusText, value);
    }

    /// <summary>
    /// The two visibility properties are computed from this flag rather than stored, so the setter
    /// raises their change notifications itself.
    /// </summary>
    public bool HasRecentMaterials
    {
        get => _hasRecentMaterials;
        set
        {
            if (SetProperty(ref _hasRecentMaterials, value))
            {
                RaisePropertyChanged(nameof(RecentMaterialsVisibility));
                RaisePropertyChanged(nameof(RecentMaterialsEmptyVisibility));
            }
        }
    }

    /// <summary>
    /// Computed on each read. ApplyFilters raises the change notification for both empty-state
    /// properties after every projection, because collection changes do not notify these
    /// properties.
    /// </summary>
    public Visibility EmptyStateVisibility =>
        FilteredWizards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StudioEmptyStateVisibility =>
        StudioWizardCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentMaterialsVisibility =>
        HasRecentMaterials ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentMaterialsEmptyVisibility =>
        HasRecentMaterials ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Diagnostic counters and timings, set only through private setters by the cache build, the
    /// projections and the debounce scheduling.
    /// </summary>
    public int MaterialsStudioRegistryEntryCount
    {
        get => _materialsStudioRegistryEntryCount;
        private set => SetProperty(ref _materialsStudioRegistryEntryCount, value);
    }

    public int MaterialsStudioVisibleEntryCount
    {
        get => _materialsStudioVisibleEntryCount;
        private set => SetProperty(ref _materialsStudioVisibleEntryCount, value);
    }

    public int MaterialsStudioRenderedCardCount
    {
        get => _materialsStudioRenderedCardCount;
        private set => SetProperty(ref _materialsStudioRenderedCardCount, value);
    }

    /// <summary>
    /// EnsureMaterialsStudioCardCache first writes the cache projection time here. On Load, the
    /// initial ApplyFilters pass then overwrites it, so after Load it holds the filter projection
    /// time.
    /// </summary>
    public long MaterialsStudioInitialProjectionMs
    {
        get => _materialsStudioInitialProjectionMs;
        private set => SetProperty(ref _materialsStudioInitialProjectionMs, value);
    }

    public long MaterialsStudioSearchProjectionMs
    {
        get => _materialsStudioSearchProjectionMs;
        private set => SetProperty(ref _materialsStudioSearchProjectionMs, value);
    }

    public long MaterialsStudioFilterProjectionMs
    {
        get => _materialsStudioFilterProjectionMs;
        private set => SetProperty(ref _materialsStudioFilterProjectionMs, value);
    }

    public long MaterialsStudioLiveMappingMs
    {
        get => _materialsStudioLiveMappingMs;
        private set => SetProperty(ref _materialsStudioLiveMappingMs, value);
    }

    /// <summary>
    /// Holds the configured debounce interval, written each time a search is scheduled. It is not a
    /// measured duration.
    /// </summary>
    public long MaterialsStudioSearchDebounceMs
    {
        get => _materialsStudioSearchDebounceMs;
        private set => SetProperty(ref _materialsStudioSearchDebounceMs, value);
    }

    /// <summary>
    /// Covers the whole of Load: catalog copy, cache build, filter options, first projection,
    /// recent materials and context lookup.
    /// </summary>
    public long MaterialsStudioFirstLoadMs
    {
        get => _materialsStudioFirstLoadMs;
        private set => SetProperty(ref _materialsStudioFirstLoadMs, value);
    }

    /// <summary>
    /// Call order matters. The card cache must exist before the input filter options are read from
    /// it, and the first projection needs both. Calling Load again rebuilds Wizards and the option
    /// lists and re-projects, but it reuses the existing card cache.
    /// </summary>
    public void Load()
    {
        var overallStopwatch = Stopwatch.StartNew();
        Wizards.Clear();
        // The catalog list is sorted by Position before it is copied. The studio cards do not read
        // Wizards, because BuildLiveWizardLookup queries the catalog itself.
        foreach (var wizard in _catalogService.GetWizards().OrderBy(wizard => wizard.Position))
        {
            Wizards.Add(wizard);
        }

        EnsureMaterialsStudioCardCache();
        RebuildFilterOptions();
        // isInitialLoad skips the unchanged-key shortcut. A repeated Load therefore always
        // re-projects, even though the filters still match the last key.
        ApplyFilters(isInitialLoad: true);
        LoadRecentMaterials();
        RefreshActiveContextInfo();
        overallStopwatch.Stop();
        MaterialsStudioFirstLoadMs = overallStopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// Clears the list before the try block. If a repository call or the mapping throws, the catch
    /// sets HasRecentMaterials false and puts the exception message into the status text; the
    /// headings keep their last values.
    /// </summary>
    public void LoadRecentMaterials()
    {
        RecentMaterials.Clear();
        try
        {
            // The active classroom is used only when its id resolves to a classroom that is not
            // archived. A blank id, an unresolved id or an archived classroom falls back to the
            // library-wide recent list and the generic texts.
            var classroomId = _activeTeachingContextService.ActiveClassroomId;
            var activeClassroom = string.IsNullOrWhiteSpace(classroomId)
                ? null
                : _classroomRepository.GetById(classroomId);

            IReadOnlyList<Material> recent;
            if (activeClassroom is not null && !activeClassroom.IsArchived)
            {
                recent = GetRecentForActiveClassroom(activeClassroom);
            }
            else
            {
                recent = _materialRepository.GetRecent(RecentMaterialCount);
            }

            RecentMaterialsHeading = activeClassroom is null || activeClassroom.IsArchived
                ? "Recent materials"
                : $"Recent materials for {activeClassroom.Name}";
            RecentMaterialsHelpText = activeClassroom is null || activeClassroom.IsArchived
                ? "Saved materials will appear here for quick access."
                : "Showing recent materials for the active classroom.";

            foreach (var material in recent)
            {
                RecentMaterials.Add(MapMaterialSummary(material));
            }

            // Example: three mapped materials give "3 recent material(s).". An empty list gives a
            // classroom-specific or a generic message, depending on whether an active classroom
            // was used.
            HasRecentMaterials = RecentMaterials.Count > 0;
            RecentMaterialsStatusText = HasRecentMaterials
                ? $"{RecentMaterials.Count} recent material(s)."
                : activeClassroom is null || activeClassroom.IsArchived
                    ? "No saved materials yet."
                    : "No recent materials for this classroom yet.";
        }
        catch (Exception ex)
        {
            HasRecentMaterials = false;
            RecentMaterialsStatusText = $"Recent materials are unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// Resolves the active classroom with the same rule as LoadRecentMaterials. It then fills the
    /// three context texts from either the library-wide count or the classroom's own count and
    /// details.
    /// </summary>
    public void RefreshActiveContextInfo()
    {
        var classroomId = _activeTeachingContextService.ActiveClassroomId;
        var activeClassroom = string.IsNullOrWhiteSpace(classroomId)
            ? null
            : _classroomRepository.GetById(classroomId);

        // Without a usable classroom, the sequence and lesson ids are ignored, and the status
        // counts all materials via CountAll.
        if (activeClassroom is null || activeClassroom.IsArchived)
        {
            ActiveContextTitle = "No classroom selected";
            ActiveContextDetailText = "Materials can be standalone or use classroom, sequence, and lesson context.";
            var totalMaterialCount = _materialRepository.CountAll(false);
            ActiveContextStatusText = totalMaterialCount == 0
                ? "No materials yet."
                : $"{totalMaterialCount} materials saved.";
            return;
        }

        // The sequence and lesson are looked up by their own ids, with no check that they belong
        // to the classroom. A blank id yields null, and BuildContextDetailText then leaves that
        // part out.
        var activeSequence = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId)
            ? null
            : _sequenceRepository.GetById(_activeTeachingContextService.ActiveSequenceId);
        var activeLesson = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId)
            ? null
            : _lessonRepository.GetById(_activeTeachingContextService.ActiveLessonId);

        ActiveContextTitle = activeClassroom.Name;
        ActiveContextDetailText = BuildContextDetailText(activeClassroom, activeSequence, activeLesson);
        var classroomMaterialCount = _materialRepository.CountByClassroom(activeClassroom.Id, false);
        ActiveContextStatusText = classroomMaterialCount == 0
            ? "No materials yet."
            : $"{classroomMaterialCount} materials in this context.";
    }

    /// <summary>
    /// Public entry point. It records its elapsed time as a filter projection and skips the work
    /// when nothing in the filter key has changed.
    /// </summary>
    public void ApplyFilters()
    {
        ApplyFilters(isFilterUpdate: true);
    }

    /// <summary>
    /// The flags only choose which timing property receives the elapsed time, and more than one may
    /// be set. Cards are kept when the normalized search is empty or is a substring of their
    /// precomputed index, and when they pass every selector. They are then ordered by category
    /// position, by SortOrder, and by name ignoring case.
    /// </summary>
    private void ApplyFilters(bool isInitialLoad = false, bool isSearchUpdate = false, bool isFilterUpdate = false)
    {
        EnsureMaterialsStudioCardCache();
        var filterKey = CreateStudioFilterKey();
        // Example: changing SearchText from "Quiz" to "quiz " normalizes to the same key fragment
        // only if it is identical after trimming rules. "Quiz" and "quiz" give the same key, so
        // the second change returns here without touching the collections.
        if (!isInitialLoad && string.Equals(filterKey, _lastAppliedStudioFilterKey, StringComparison.Ordinal))
        {
            return;
        }

        _lastAppliedStudioFilterKey = filterKey;
        var projectionStopwatch = Stopwatch.StartNew();
        // The search text is normalized the same way as each card's SearchIndexText. This way
        // "Größe" matches an index that contains "grosse", and "Café" matches "cafe".
        var normalizedSearch = NormalizeForSearch(SearchText);
        var cards = (_studioCardCache ?? Array.Empty<MaterialsStudioWizardCardViewModel>())
            .Where(card =>
                string.IsNullOrWhiteSpace(normalizedSearch)
                || card.SearchIndexText.Contains(normalizedSearch, StringComparison.Ordinal))
            .Where(MatchesStudioFilters)
            .OrderBy(card => card.PrimaryCategorySort)
            .ThenBy(card => card.SortOrder)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        FilteredWizards.Clear();
        // The flat card list is rebuilt with Clear followed by one Add per card, so bound views
        // receive a reset and then individual add notifications.
        StudioWizardCards.Clear();
        foreach (var card in cards)
        {
            StudioWizardCards.Add(card);
        }

        // The groups are built from the same filtered and sorted list, so flat and grouped views
        // always show the same set, apart from preview trimming.
        RebuildStudioGroups(cards);
        projectionStopwatch.Stop();
        if (isInitialLoad)
        {
            MaterialsStudioInitialProjectionMs = projectionStopwatch.ElapsedMilliseconds;
        }
        if (isSearchUpdate)
        {
            MaterialsStudioSearchProjectionMs = projectionStopwatch.ElapsedMilliseconds;
        }
        if (isFilterUpdate)
        {
            MaterialsStudioFilterProjectionMs = projectionStopwatch.ElapsedMilliseconds;
        }
        // Every projection resets the status message, replacing any text set by the Open, Import
        // or Scan methods.
        StatusText = "Open a saved material or start with a blank material.";
        RaisePropertyChanged(nameof(EmptyStateVisibility));
        RaisePropertyChanged(nameof(StudioEmptyStateVisibility));
    }

    /// <summary>
    /// Resets every filter, then projects once at the end. The selector setters still project on
    /// each actual change, so the final ApplyFilters does the work when only the search text
    /// differed. For example, if only "quiz" was typed, none of the selectors change, and the last
    /// call runs the single projection.
    /// </summary>
    public void ClearFilters()
    {
        _suppressFilterUpdates = true;
        try
        {
            SearchText = string.Empty;
            SelectedCategoryFilter = AllFilter;
            SelectedToolTypeFilter = AllFilter;
            SelectedStatusFilter = AllFilter;
            SelectedMaterialInputFilter = AllFilter;
            FirstWaveOnly = false;
        }
        finally
        {
            // Reset in finally, so an exception from a setter's projection cannot leave search
            // updates switched off.
            _suppressFilterUpdates = false;
        }

        ApplyFilters();
    }

    /// <summary>
    /// These four actions only replace StatusText and change nothing else.
    /// </summary>
    public void OpenPlaceholder()
    {
        StatusText = "Material library will be added later.";
    }

    public void ImportPlaceholder()
    {
        StatusText = "Import will be added later.";
    }

    public void ScanPlaceholder()
    {
        StatusText = "Scan will be added later.";
    }

    public void OpenRecentMaterialPlaceholder()
    {
        StatusText = "Opening saved materials will be added later.";
    }

    /// <summary>
    /// Each option list starts with AllFilter. The matchers compare selected strings with card
    /// strings, so each label here must be built the same way as the card field it filters:
    /// FormatCategory for categories, and enum names for tool type, maturity status and material
    /// input.
    /// </summary>
    private void RebuildFilterOptions()
    {
        EnsureMaterialsStudioCardCache();
        CategoryFilters.Clear();
        CategoryFilters.Add(AllFilter);
        foreach (var category in CategoryDisplayOrder)
        {
            CategoryFilters.Add(FormatCategory(category));
        }

        ToolTypeFilters.Clear();
        ToolTypeFilters.Add(AllFilter);
        foreach (var toolType in Enum.GetValues<MaterialsStudioToolType>())
        {
            ToolTypeFilters.Add(toolType.ToString());
        }

        StatusFilters.Clear();
        StatusFilters.Add(AllFilter);
        // Planned and Legacy maturities are left out of the status choices, although cards with
        // those maturities can still appear under All.
        foreach (var status in Enum.GetValues<MaterialMaturity>()
                     .Where(status => status is not MaterialMaturity.Planned
                         and not MaterialMaturity.Legacy)
                     .Select(status => status.ToString()))
        {
            StatusFilters.Add(status);
        }

        MaterialInputFilters.Clear();
        MaterialInputFilters.Add(AllFilter);
        // Only input types that occur on at least one cached card are offered. They are
        // deduplicated and sorted by enum name, so an input no card uses never appears as a
        // choice.
        foreach (var input in (_studioCardCache ?? Array.Empty<MaterialsStudioWizardCardViewModel>())
                     .SelectMany(card => card.MaterialInputTypes)
                     .Distinct()
                     .OrderBy(input => input.ToString()))
        {
            MaterialInputFilters.Add(input.ToString());
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown. If someone types "abc" quickly, the timer is
    /// restarted three times and projects once, 250 ms after the "c".
    /// </summary>
    private void ScheduleSearchFilterUpdate()
    {
        MaterialsStudioSearchDebounceMs = SearchDebounceMilliseconds;
        if (_searchDebounceTimer is null)
        {
            ApplyFilters(isSearchUpdate: true);
            return;
        }

        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    /// <summary>
    /// Builds the card cache once; it returns immediately on every later call. All definitions are
    /// counted, but only the runtime definitions become cards. The live-wizard lookup is built
    /// first because each card needs its mapped id to decide whether it can open.
    /// </summary>
    private void EnsureMaterialsStudioCardCache()
    {
        if (_studioCardCache is not null)
        {
            return;
        }

        var totalStopwatch = Stopwatch.StartNew();
        var registryLookupStopwatch = Stopwatch.StartNew();
        var allDefinitions = _studioWizardRegistry.GetAll();
        // Materialized into a list so the lookup build, the card projection and the visible count
        // all iterate the same snapshot.
        var runtimeDefinitions = _studioWizardRegistry.GetRuntimeCapabilities().ToList();
        registryLookupStopwatch.Stop();

        var liveMappingStopwatch = Stopwatch.StartNew();
        _liveWizardIdLookup = BuildLiveWizardLookup(runtimeDefinitions);
        liveMappingStopwatch.Stop();

        var projectionCacheStopwatch = Stopwatch.StartNew();
        _studioCardCache = runtimeDefinitions
            .Select(definition =>
            {
                // TryGetValue leaves liveWizardId null when there is no mapping. Such a card
                // cannot open unless it is one of the two context image tools.
                _liveWizardIdLookup.TryGetValue(definition.Id, out var liveWizardId);
                return CreateStudioCard(definition, liveWizardId);
            })
            .OrderBy(card => card.PrimaryCategorySort)
            .ThenBy(card => card.SortOrder)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        projectionCacheStopwatch.Stop();
        totalStopwatch.Stop();

        // The registry count covers every definition and the visible count only the runtime ones,
        // so their difference shows how many were not projected.
        MaterialsStudioRegistryEntryCount = allDefinitions.Count;
        MaterialsStudioVisibleEntryCount = runtimeDefinitions.Count;
        MaterialsStudioLiveMappingMs = liveMappingStopwatch.ElapsedMilliseconds;
        MaterialsStudioInitialProjectionMs = projectionCacheStopwatch.ElapsedMilliseconds;
        _ = _studioCardCache.FirstOrDefault(card =>
            string.Equals(card.Id, "describe-image", StringComparison.OrdinalIgnoreCase));
        _ = _studioCardCache.FirstOrDefault(card =>
            string.Equals(card.Id, "transcribe-text-from-image", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves each definition in order of precedence: an explicit LiveWizardId that exists in the
    /// catalog, then its own Id, then the first LegacyId that exists in the catalog. All
    /// comparisons ignore case. Metadata-only, technical-placeholder and zero-valued open behaviors
    /// skip the last two steps only.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildLiveWizardLookup(
        IReadOnlyList<MaterialsStudioWizardDefinition> definitions)
    {
        var liveWizardIds = _catalogService.GetWizards()
            .Select(wizard => wizard.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions)
        {
            // The explicit id is checked before the open behavior. A metadata-only definition
            // whose LiveWizardId exists in the catalog is therefore still mapped.
            if (!string.IsNullOrWhiteSpace(definition.LiveWizardId) && liveWizardIds.Contains(definition.LiveWizardId))
            {
                lookup[definition.Id] = definition.LiveWizardId;
                continue;
            }

            // default(WizardOpenBehavior) is the enum's zero value, so a definition that never set
            // an open behavior is treated like a placeholder here.
            if (definition.OpenBehavior is WizardOpenBehavior.MetadataOnly
                or WizardOpenBehavior.TechnicalPlaceholder
                or default(WizardOpenBehavior))
            {
                continue;
            }

            if (liveWizardIds.Contains(definition.Id))
            {
                lookup[definition.Id] = definition.Id;
                continue;
            }

            // The order of LegacyIds decides the match. With LegacyIds ["x", "matching"] and only
            // "matching" in the catalog, the definition maps to "matching". FirstOrDefault gives
            // null when nothing matches, and the blank check below covers that.
            var legacyId = definition.LegacyIds.FirstOrDefault(id => liveWizardIds.Contains(id));
            if (!string.IsNullOrWhiteSpace(legacyId))
            {
                lookup[definition.Id] = legacyId;
            }
        }

        return lookup;
    }

    /// <summary>
    /// The U+001F unit separator keeps adjacent parts from running together. The search part is
    /// normalized, so "Café" and "cafe" produce the same key. The flag uses invariant "True" or
    /// "False", so the key does not vary with culture.
    /// </summary>
    private string CreateStudioFilterKey()
    {
        return string.Join(
            '\u001f',
            NormalizeForSearch(SearchText),
            SelectedCategoryFilter,
            SelectedToolTypeFilter,
            SelectedStatusFilter,
            SelectedMaterialInputFilter,
            FirstWaveOnly.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A card must pass every selector. The &amp;&amp; chain stops at the first one that fails.
    /// </summary>
    private bool MatchesStudioFilters(MaterialsStudioWizardCardViewModel card)
    {
        return MatchesCategoryFilter(card)
            && MatchesToolTypeFilter(card)
            && MatchesStatusFilter(card)
            && MatchesMaterialInputFilter(card)
            && (!FirstWaveOnly || card.IsRecommendedForFirstWave);
    }

    /// <summary>
    /// The selected label is mapped back to a category through FormatCategory. A card passes if any
    /// of its didactic categories matches, not only its primary one. Such a card is still grouped
    /// under its primary category, so with the Practice filter, a card whose primary category is
    /// Comprehension but that also lists Practice appears in the Comprehension group.
    /// </summary>
    private bool MatchesCategoryFilter(MaterialsStudioWizardCardViewModel card)
    {
        if (string.Equals(SelectedCategoryFilter, AllFilter, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return CategoryDisplayOrder.Any(category =>
            string.Equals(FormatCategory(category), SelectedCategoryFilter, StringComparison.OrdinalIgnoreCase)
            && card.DidacticCategories.Contains(category));
    }

    private bool MatchesToolTypeFilter(MaterialsStudioWizardCardViewModel card)
    {
        return string.Equals(SelectedToolTypeFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.ToolType, SelectedToolTypeFilter, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesStatusFilter(MaterialsStudioWizardCardViewModel card)
    {
        return string.Equals(SelectedStatusFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.Status, SelectedStatusFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on enum names, the same strings RebuildFilterOptions offers, not the teacher-facing
    /// labels from FormatTeacherFacingInput.
    /// </summary>
    private bool MatchesMaterialInputFilter(MaterialsStudioWizardCardViewModel card)
    {
        return string.Equals(SelectedMaterialInputFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            || card.MaterialInputTypes.Any(input => string.Equals(
                input.ToString(),
                SelectedMaterialInputFilter,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A card can open if it is a context image tool, or if it has a mapped live wizard, is
    /// launchable, is not a TechnicalTool and opens a live wizard with or without a preset. Image
    /// tools are labelled "Run" and other openable cards "Open". Search index, category label and
    /// sort keys are computed here once, so filtering only compares strings.
    /// </summary>
    private MaterialsStudioWizardCardViewModel CreateStudioCard(
        MaterialsStudioWizardDefinition definition,
        string? liveWizardId)
    {
        var isContextImageTool = IsContextImageTool(definition.Id);
        var status = definition.Maturity.ToString();
        var canOpen = isContextImageTool || (
            !string.IsNullOrWhiteSpace(liveWizardId)
            && definition.IsLaunchable
            && definition.ToolType != MaterialsStudioToolType.TechnicalTool
            && (definition.OpenBehavior == WizardOpenBehavior.OpenLiveWizard
                || definition.OpenBehavior == WizardOpenBehavior.OpenLiveWizardWithPreset));

        var primaryCategory = ResolvePrimaryCategory(definition);
        // Only the first three material inputs give hints, and several inputs can format to the
        // same label, so there may be fewer than three. For example, ExistingText and any
        // unlisted input type both yield "Text", which leaves one hint.
        var cardOutputHints = definition.MaterialInputs
            .Take(3)
            .Select(FormatTeacherFacingInput)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The hint list is copied and deduplicated again, then joined with a padded bar. For
        // example, inputs [ExistingText, VisualInput] give "Text  |  Image".
        var skeletonHints = new List<string>();
        skeletonHints.AddRange(cardOutputHints);
        return new MaterialsStudioWizardCardViewModel(
            definition.Id,
            liveWizardId,
            ResolveIntendedSkeletonId(definition),
            definition.Name,
            definition.Description,
            definition.ToolType.ToString(),
            status,
            FormatCategory(primaryCategory),
            DesignSystem.MaterialsStudioIconRegistry.ResolveAssetPath(
                definition.Name,
                definition.Id,
                liveWizardId),
            string.Join(
                "  |  ",
                skeletonHints.Distinct(StringComparer.OrdinalIgnoreCase)),
            canOpen,
            canOpen
                ? isContextImageTool ? "Run" : "Open"
                : ResolveDisabledActionText(definition),
            ResolveActionHint(definition, canOpen),
            BuildSearchIndexText(definition, primaryCategory),
            primaryCategory,
            ResolvePrimaryCategorySort(definition),
            definition.SortOrder,
            definition.DidacticCategories,
            definition.MaterialInputs,
            definition.IsRecommendedForFirstWave);
    }

    /// <summary>
    /// Short labels used only for card hints. Any input type not listed shares the "Text" label
    /// with ExistingText.
    /// </summary>
    private static string FormatTeacherFacingInput(MaterialInputType input) => input switch
    {
        MaterialInputType.ExistingText => "Text",
        MaterialInputType.ExistingDocument => "Document",
        MaterialInputType.VisualInput => "Image",
        MaterialInputType.ExistingMaterial => "Source-based",
        MaterialInputType.TopicOnly => "Topic",
        _ => "Text"
    };

    /// <summary>
    /// Public and static, and also used by the preview ranking. These two ids are always openable,
    /// show "Run", and are ranked right after openability in category previews.
    /// </summary>
    public static bool IsContextImageTool(string? id)
    {
        return string.Equals(id, "describe-image", StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "transcribe-text-from-image", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit IntendedSkeletonId wins. Otherwise, only definitions that open a live wizard get
    /// a fallback chosen by their Id, and any other Id gives an empty string.
    /// </summary>
    private static string ResolveIntendedSkeletonId(MaterialsStudioWizardDefinition definition)
    {
        if (!string.IsNullOrWhiteSpace(definition.IntendedSkeletonId))
        {
            return definition.IntendedSkeletonId;
        }

        if (definition.OpenBehavior != WizardOpenBehavior.OpenLiveWizard
            && definition.OpenBehavior != WizardOpenBehavior.OpenLiveWizardWithPreset)
        {
            return string.Empty;
        }

        return definition.Id switch
        {
            "fill-in-the-gap" => "gap-fill-cloze-v0",
            "multiple-choice" => "multiple-choice-v0",
            "multiple-choice-test" => "multiple-choice-test-plain-v0",
            "matching" => "matching-v0",
            "true-false-not-in-text" => "true-false-not-in-text-v0",
            "short-answer-questions" => "short-answer-questions-v0",
            "open-questions" => "open-questions-v0",
            "who-says-what" => "who-says-what-v0",
            "sequence-put-in-order" => "sequencing-v0",
            "note-taking-table" => "note-taking-table-v0",
            _ => string.Empty,
        };
    }

    private static bool IsOpenableStatus(WizardImplementationStatus status)
    {
        return status is WizardImplementationStatus.Implemented
            or WizardImplementationStatus.PreviewImplemented
            or WizardImplementationStatus.Beta;
    }

    private static bool IsThirdWaveDedicatedSkeleton(string? intendedSkeletonId)
    {
        return intendedSkeletonId is "source-profile-v0"
            or "notebook-entry-v0"
            or "cause-effect-chain-v0"
            or "thesis-evidence-explanation-v0"
            or "graduated-hints-v0"
            or "three-level-version-v0"
            or "explanation-v0"
            or "board-plan-v0"
            or "timeline-v0"
            or "comparison-table-v0";
    }

    /// <summary>
    /// Label for the button of a card that cannot open. Technical tools and every status except
    /// Legacy show "Unavailable", and Legacy shows "Compatibility".
    /// </summary>
    private static string ResolveDisabledActionText(MaterialsStudioWizardDefinition definition)
    {
        if (definition.ToolType == MaterialsStudioToolType.TechnicalTool)
        {
            return "Unavailable";
        }

        return definition.Status switch
        {
            WizardImplementationStatus.Planned => "Unavailable",
            WizardImplementationStatus.Prototype => "Unavailable",
            WizardImplementationStatus.Legacy => "Compatibility",
            _ => "Unavailable",
        };
    }

    /// <summary>
    /// Chooses the hint in this order: the definition's OpenHint, then id-specific text for the two
    /// image tools or generic text for other technical tools, then text for openable live or preset
    /// cards, then a message by status. Any other status gets an empty string.
    /// </summary>
    private static string ResolveActionHint(MaterialsStudioWizardDefinition definition, bool canOpen)
    {
        if (!string.IsNullOrWhiteSpace(definition.OpenHint))
        {
            return definition.OpenHint;
        }

        if (definition.ToolType == MaterialsStudioToolType.TechnicalTool)
        {
            if (string.Equals(definition.Id, "describe-image", StringComparison.OrdinalIgnoreCase))
            {
                return "Select an image in Context Manager, then run this tool to create an AI-generated visual description.";
            }

            if (string.Equals(definition.Id, "transcribe-text-from-image", StringComparison.OrdinalIgnoreCase))
            {
                return "Select an image in Context Manager, then run this tool to create an AI-generated transcript. Best for clear images around 200 dpi or higher, worksheets, tables, and shorter text sections. Long dense pages may need a smaller crop.";
            }

            return "This preparation tool is not available in this installation.";
        }

        if (canOpen && definition.OpenBehavior == WizardOpenBehavior.OpenLiveWizard)
        {
            return "Create this material with the active teaching context.";
        }

        if (canOpen && definition.OpenBehavior == WizardOpenBehavior.OpenLiveWizardWithPreset)
        {
            return "Create this material with guided options.";
        }

        return definition.Status switch
        {
            WizardImplementationStatus.Planned => "This wizard is not available in this installation.",
            WizardImplementationStatus.Prototype => "This wizard needs an active compatible route.",
            WizardImplementationStatus.Legacy => "Compatibility workflow.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Walks the categories in display order and groups cards by their primary category label;
    /// categories with no cards are skipped. In default browse a group of 20 cards renders 8 but
    /// reports 20. A card whose label is not one of the listed categories stays in
    /// StudioWizardCards but appears in no group.
    /// </summary>
    private void RebuildStudioGroups(IReadOnlyList<MaterialsStudioWizardCardViewModel> cards)
    {
        StudioCategoryGroups.Clear();
        var isDefaultBrowse = IsDefaultStudioBrowse();
        var renderedCardCount = 0;

        foreach (var category in CategoryDisplayOrder)
        {
            var categoryName = FormatCategory(category);
            var groupCards = cards
                .Where(card => string.Equals(card.Category, categoryName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (groupCards.Count == 0)
            {
                continue;
            }

            var renderedCards = isDefaultBrowse
                ? BuildDefaultCategoryPreview(groupCards)
                : groupCards;
            renderedCardCount += renderedCards.Count;
            StudioCategoryGroups.Add(new MaterialsStudioCategoryGroupViewModel(
                categoryName,
                groupCards.Count,
                renderedCards));
        }

        MaterialsStudioRenderedCardCount = renderedCardCount;
    }

    /// <summary>
    /// True only when the search is blank and every selector is AllFilter with FirstWaveOnly off.
    /// Only then are groups trimmed to previews.
    /// </summary>
    private bool IsDefaultStudioBrowse()
    {
        return string.IsNullOrWhiteSpace(SearchText)
            && string.Equals(SelectedCategoryFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            && string.Equals(SelectedToolTypeFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            && string.Equals(SelectedStatusFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            && string.Equals(SelectedMaterialInputFilter, AllFilter, StringComparison.OrdinalIgnoreCase)
            && !FirstWaveOnly;
    }

    /// <summary>
    /// Ranks the cards by openability, image-tool status, first-wave flag, StatusSort, SortOrder
    /// and name, then keeps the first eight. An image tool missing from the preview replaces the
    /// last slot when the preview is full, or is appended otherwise. The final re-sort puts any
    /// inserted card back into rank order.
    /// </summary>
    private static List<MaterialsStudioWizardCardViewModel> BuildDefaultCategoryPreview(
        IReadOnlyList<MaterialsStudioWizardCardViewModel> categoryCards)
    {
        var preview = categoryCards
            .OrderByDescending(card => card.CanOpen)
            .ThenByDescending(card => IsContextImageTool(card.Id))
            .ThenByDescending(card => card.IsRecommendedForFirstWave)
            .ThenBy(card => card.StatusSort)
            .ThenBy(card => card.SortOrder)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase)
            .Take(DefaultCategoryPreviewCardCount)
            .ToList();

        foreach (var imageTool in categoryCards.Where(card => IsContextImageTool(card.Id)))
        {
            if (preview.Any(card => string.Equals(card.Id, imageTool.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (preview.Count >= DefaultCategoryPreviewCardCount)
            {
                preview[^1] = imageTool;
            }
            else
            {
                preview.Add(imageTool);
            }
        }

        return preview
            .OrderByDescending(card => card.CanOpen)
            .ThenByDescending(card => IsContextImageTool(card.Id))
            .ThenByDescending(card => card.IsRecommendedForFirstWave)
            .ThenBy(card => card.StatusSort)
            .ThenBy(card => card.SortOrder)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Position of the primary category in CategoryDisplayOrder, used as the first sort key.
    /// Array.IndexOf returns -1 for an unlisted category, which sorts ahead of every listed one.
    /// </summary>
    private static int ResolvePrimaryCategorySort(MaterialsStudioWizardDefinition definition)
    {
        return Array.IndexOf(CategoryDisplayOrder, ResolvePrimaryCategory(definition));
    }

    /// <summary>
    /// A TransformTool that lists TransformAndAdapt always takes that as its primary category.
    /// Otherwise the first listed category in display order wins: with categories
    /// [TransformAndAdapt, PracticeAndReinforcement] and any other tool type,
    /// PracticeAndReinforcement wins because it comes earlier. An empty list gives the enum's
    /// default value.
    /// </summary>
    private static DidacticCategory ResolvePrimaryCategory(MaterialsStudioWizardDefinition definition)
    {
        if (definition.ToolType == MaterialsStudioToolType.TransformTool
            && definition.DidacticCategories.Contains(DidacticCategory.TransformAndAdapt))
        {
            return DidacticCategory.TransformAndAdapt;
        }

        foreach (var category in CategoryDisplayOrder)
        {
            if (definition.DidacticCategories.Contains(category))
            {
                return category;
            }
        }

        return definition.DidacticCategories.FirstOrDefault();
    }

    /// <summary>
    /// Joins every descriptive field, list and enum name into one space-separated string and
    /// normalizes it once per card. Null or blank parts are dropped first, so they add no stray
    /// separators.
    /// </summary>
    private static string BuildSearchIndexText(
        MaterialsStudioWizardDefinition definition,
        DidacticCategory primaryCategory)
    {
        var parts = new List<string?>
        {
            definition.Id,
            definition.Name,
            definition.ShortName,
            definition.Description,
            definition.TaskType,
            definition.ToolType.ToString(),
            ProductCapabilityPolicy.GetLabel(definition.CapabilityLevel),
            definition.LiveWizardId,
            definition.LiveWizardTaskTypeOverride,
            definition.LiveWizardSubtypeOverride,
            definition.OpenBehavior.ToString(),
            definition.OpenHint,
            definition.SourceRegistryMicroWizardId,
            definition.IntendedSkeletonId,
            definition.OutputExpectationsSummary,
            definition.DefaultItemCountSemantics,
            FormatCategory(primaryCategory),
        };

        parts.AddRange(definition.DetailTaskTypes);
        parts.AddRange(definition.CompetenceSubGoals);
        parts.AddRange(definition.SubjectProfiles);
        parts.AddRange(definition.Keywords);
        parts.AddRange(definition.LegacyIds);
        parts.AddRange(definition.MaterialInputs.Select(input => input.ToString()));
        parts.AddRange(definition.OutputTypes.Select(output => output.ToString()));
        return NormalizeForSearch(string.Join(" ", parts.Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks, and the marks are
    /// dropped. Each character is then lowercased invariantly, ß becomes "ss", and arrows and
    /// slashes become spaces. For example, "Größe" becomes "grosse", and
    /// "Ursache-&gt;Wirkung/Folge" becomes "ursache wirkung folge".
    /// </summary>
    private static string NormalizeForSearch(string? value)
    {
        // Null and whitespace-only input both become empty, which ApplyFilters treats as "no
        // search".
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString()
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("->", " ", StringComparison.Ordinal)
            .Replace("<->", " ", StringComparison.Ordinal)
            .Replace("/", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// These labels serve at once as card category text, category filter values and group keys.
    /// Changing one changes all three together. Unlisted categories fall back to the enum name.
    /// </summary>
    private static string FormatCategory(DidacticCategory category)
    {
        return category switch
        {
            DidacticCategory.ComprehensionAndEvaluation => "Comprehension & Evaluation Tasks",
            DidacticCategory.PracticeAndReinforcement => "Practice & Reinforcement Tasks",
            DidacticCategory.WritingAndProduction => "Writing & Production Tasks",
            DidacticCategory.SpeakingAndInteraction => "Speaking & Interaction Tasks",
            DidacticCategory.AnalysisAndInterpretation => "Analysis & Interpretation Tasks",
            DidacticCategory.ExplanationAndConsolidation => "Explanation & Consolidation",
            DidacticCategory.DifferentiationAndSupport => "Differentiation & Support",
            DidacticCategory.AssessmentFeedbackAndEvaluationBlocks => "Assessment, Feedback & Evaluation Blocks",
            DidacticCategory.CreativeGameAndMotivation => "Creative, Game & Motivation",
            DidacticCategory.MediaVisualizationAndTechnicalPreparation => "Media, Visualization & Technical Preparation",
            DidacticCategory.SubjectSpecific => "Subject-Specific Wizard Families",
            DidacticCategory.TransformAndAdapt => "Transform & Adapt",
            _ => category.ToString(),
        };
    }

    /// <summary>
    /// Fills blank fields with fallbacks. Title becomes "Untitled material". Subject is taken from
    /// SubjectText, then SubjectId, then "General". The type prefers StudioMaterialType over the
    /// enum name. The chosen values are trimmed by FirstNonEmpty, but the title is kept as stored.
    /// </summary>
    private static MaterialSummary MapMaterialSummary(Material material)
    {
        return new MaterialSummary
        {
            Id = material.Id,
            Title = string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title,
            SubjectText = FirstNonEmpty(material.SubjectText, material.SubjectId, "General"),
            MaterialType = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material"),
            TargetGroup = FirstNonEmpty(material.TargetGroup, "General learners"),
            CreatedAt = material.CreatedAt,
            UpdatedAt = material.UpdatedAt,
        };
    }

    /// <summary>
    /// Tries the classroom's subject first. If that query returns nothing, or the classroom has no
    /// subject, it falls back to all recent materials of the classroom.
    /// </summary>
    private IReadOnlyList<Material> GetRecentForActiveClassroom(Classroom classroom)
    {
        if (!string.IsNullOrWhiteSpace(classroom.SubjectId))
        {
            var sameSubject = _materialRepository.GetRecentForClassroomAndSubject(classroom.Id, classroom.SubjectId, RecentMaterialCount);
            if (sameSubject.Count > 0)
            {
                return sameSubject;
            }
        }

        return _materialRepository.GetRecentForClassroom(classroom.Id, RecentMaterialCount);
    }

    /// <summary>
    /// Keeps only the non-blank classroom fields, trims them, appends the sequence and lesson
    /// titles, and joins everything with " · ". For example, subject "English" and grade "7" plus a
    /// sequence give "English · Grade 7 · Sequence: …". If no part remains, a fixed sentence is
    /// shown instead.
    /// </summary>
    private string BuildContextDetailText(Classroom classroom, Sequence? sequence, TeachingLesson? lesson)
    {
        var parts = new[]
        {
            ResolveSubjectDisplayName(classroom.SubjectId),
            FormatGradeLevel(classroom.GradeLevel),
            classroom.SchoolYear,
            classroom.InstitutionType,
            classroom.PerformanceLevel,
        }
        .Where(part => !string.IsNullOrWhiteSpace(part))
        .Select(part => part!.Trim())
        .ToList();

        if (sequence is not null)
        {
            parts.Add($"Sequence: {sequence.Title}");
        }

        if (lesson is not null)
        {
            parts.Add($"Lesson: {lesson.Title}");
        }

        return parts.Count > 0
            ? string.Join(" · ", parts)
            : "Materials can use classroom, sequence, and lesson context.";
    }

    /// <summary>
    /// A blank id returns an empty string, which the caller filters out. If the repository gives no
    /// subject, or a subject without a display name, the raw id is shown.
    /// </summary>
    private string? ResolveSubjectDisplayName(string? subjectId)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            return string.Empty;
        }

        var subject = _subjectRepository.GetById(subjectId);
        return subject?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// Adds a "Grade" prefix unless the trimmed text already contains "grade" in any case. For
    /// example, "7" becomes "Grade 7", while "grade 7b" is kept as it is.
    /// </summary>
    private static string? FormatGradeLevel(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return string.Empty;
        }

        var trimmed = gradeLevel.Trim();
        return trimmed.Contains("grade", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"Grade {trimmed}";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank.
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
    /// The single ordering source for the category filter options, group order, primary-category
    /// resolution and the primary sort key. Reordering it changes all four.
    /// </summary>
    private static readonly DidacticCategory[] CategoryDisplayOrder =
    [
        DidacticCategory.ComprehensionAndEvaluation,
        DidacticCategory.PracticeAndReinforcement,
        DidacticCategory.WritingAndProduction,
        DidacticCategory.SpeakingAndInteraction,
        DidacticCategory.AnalysisAndInterpretation,
        DidacticCategory.ExplanationAndConsolidation,
        DidacticCategory.DifferentiationAndSupport,
        DidacticCategory.AssessmentFeedbackAndEvaluationBlocks,
        DidacticCategory.CreativeGameAndMotivation,
        DidacticCategory.MediaVisualizationAndTechnicalPreparation,
        DidacticCategory.SubjectSpecific,
        DidacticCategory.TransformAndAdapt,
    ];
}

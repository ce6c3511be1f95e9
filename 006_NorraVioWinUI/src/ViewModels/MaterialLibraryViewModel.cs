/*
 * Backs a library page of saved materials. The search text and the material-type and subject
 * filters feed QueueSearch, which sets the loading state and schedules a LibraryQuery on a
 * debounced operation. That operation runs SearchAsync on a worker thread and then calls either
 * ApplySearchResult or ApplySearchError. A result replaces both collections with the same mapped
 * rows, restores the selection by id, and updates the status text and the visibility properties.
 * _totalMaterialCount changes only after a search with no active filters, so the empty-state
 * wording can tell an empty library from an empty match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class MaterialLibraryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Sentinel meaning "no restriction". It is always the first entry of each filter list, and the
    /// filter setters store it in place of blank input.
    /// </summary>
    private const string AllFilter = "All";
    /// <summary>
    /// Delay applied to search-text changes. Filter changes and explicit actions pass immediate:
    /// true instead.
    /// </summary>
    private const int SearchDebounceMilliseconds = 250;

    private readonly MaterialRepository _materialRepository;
    private MaterialSummary _selectedMaterial;
    private bool _hasMaterials;
    private bool _isLoading;
    private bool _hasLoadError;
    /// <summary>
    /// Row count from the most recent search run with no filters. It stays 0 until such a search
    /// completes, and it drives the empty-state title and description.
    /// </summary>
    private int _totalMaterialCount;
    private readonly DebouncedLatestOperation<LibraryQuery, IReadOnlyList<MaterialLibraryProjection>> _searchOperation;

    private string _searchText = "";
    private string _selectedMaterialTypeFilter = AllFilter;
    private string _selectedSubjectFilter = AllFilter;
    private string _statusText = "No saved materials yet.";

    public MaterialLibraryViewModel(MaterialRepository materialRepository)
    {
        _materialRepository = materialRepository;
        // The operation is given the delay, SearchAsync as the work, and one callback each for
        // success and failure.
        _searchOperation = new DebouncedLatestOperation<LibraryQuery, IReadOnlyList<MaterialLibraryProjection>>(
            TimeSpan.FromMilliseconds(SearchDebounceMilliseconds),
            SearchAsync,
            ApplySearchResult,
            ApplySearchError);
    }

    /// <summary>
    /// After each result, Materials and FilteredMaterials hold the same items, because filtering is
    /// done by the repository query rather than here.
    /// </summary>
    public ObservableCollection<MaterialSummary> Materials { get; } = new();

    public ObservableCollection<MaterialSummary> FilteredMaterials { get; } = new();

    public ObservableCollection<string> MaterialTypeFilters { get; } = new();

    public ObservableCollection<string> SubjectFilters { get; } = new();

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Only an actual change queues a search, and a text change uses the debounce delay so
            // typing does not trigger one query per keystroke.
            if (SetProperty(ref _searchText, value))
            {
                QueueSearch();
            }
        }
    }

    public string SelectedMaterialTypeFilter
    {
        get => _selectedMaterialTypeFilter;
        set
        {
            // Null or blank becomes AllFilter before comparison, so setting "" while already on
            // All changes nothing and queues no search.
            if (SetProperty(
                    ref _selectedMaterialTypeFilter,
                    string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                QueueSearch(immediate: true);
            }
        }
    }

    public string SelectedSubjectFilter
    {
        get => _selectedSubjectFilter;
        set
        {
            if (SetProperty(
                    ref _selectedSubjectFilter,
                    string.IsNullOrWhiteSpace(value) ? AllFilter : value))
            {
                QueueSearch(immediate: true);
            }
        }
    }

    public MaterialSummary SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            if (SetProperty(ref _selectedMaterial, value))
            {
                RaisePropertyChanged(nameof(HasSelection));
            }
        }
    }

    public bool HasMaterials
    {
        get => _hasMaterials;
        set
        {
            if (SetProperty(ref _hasMaterials, value))
            {
                RaisePropertyChanged(nameof(MaterialsVisibility));
                RaisePropertyChanged(nameof(EmptyStateVisibility));
            }
        }
    }

    public bool HasSelection => SelectedMaterial is not null;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public bool HasLoadError
    {
        get => _hasLoadError;
        private set => SetProperty(ref _hasLoadError, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Visible only when the library has materials and the current result has rows.
    /// EmptyStateVisibility is its exact complement. For example, with a total of 12 and a filter
    /// that matches 0 rows, the empty state shows.
    /// </summary>
    public Visibility MaterialsVisibility =>
        HasMaterials && FilteredMaterials.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility EmptyStateVisibility =>
        HasMaterials && FilteredMaterials.Count > 0
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Chooses between the two empty-state messages by the unfiltered total: 0 means nothing is
    /// saved, otherwise the filters excluded everything.
    /// </summary>
    public string EmptyStateTitle =>
        _totalMaterialCount == 0
            ? "No saved materials yet."
            : "No materials match your filters.";

    public string EmptyStateDescription =>
        _totalMaterialCount == 0
            ? "Create and save a material in one of the wizards first."
            : "Clear filters or adjust the search term.";

    /// <summary>
    /// Resets the filter fields without going through the setters, so no extra searches are queued.
    /// The filter lists are rebuilt from the now-empty Materials, leaving only "All", and one
    /// immediate search follows. That result then repopulates the filter options, because
    /// MaterialTypeFilters holds one entry.
    /// </summary>
    public void Load()
    {
        ResetFilterState();
        Materials.Clear();
        FilteredMaterials.Clear();
        SelectedMaterial = null;
        RebuildFilterOptions();
        QueueSearch(immediate: true);
    }

    public void ApplyFilters()
    {
        QueueSearch(immediate: true);
    }

    /// <summary>
    /// Goes through the setters, so each property that actually changes queues its own search
    /// before the final immediate call.
    /// </summary>
    public void ClearFilters()
    {
        SearchText = "";
        SelectedMaterialTypeFilter = AllFilter;
        SelectedSubjectFilter = AllFilter;
        QueueSearch(immediate: true);
    }

    public void SelectMaterial(MaterialSummary material)
    {
        SelectedMaterial = material;
    }

    /// <summary>
    /// Returns null when nothing is selected.
    /// </summary>
    public string GetSelectedMaterialId()
    {
        return SelectedMaterial?.Id;
    }

    /// <summary>
    /// Writes the backing fields directly so QueueSearch is not triggered, then raises change
    /// notifications so bound controls show the reset values.
    /// </summary>
    private void ResetFilterState()
    {
        _searchText = "";
        _selectedMaterialTypeFilter = AllFilter;
        _selectedSubjectFilter = AllFilter;

        RaisePropertyChanged(nameof(SearchText));
        RaisePropertyChanged(nameof(SelectedMaterialTypeFilter));
        RaisePropertyChanged(nameof(SelectedSubjectFilter));
    }

    /// <summary>
    /// Builds each list as "All" followed by the distinct, non-blank values from the current
    /// Materials, sorted with the default string comparer.
    /// </summary>
    private void RebuildFilterOptions()
    {
        MaterialTypeFilters.Clear();
        MaterialTypeFilters.Add(AllFilter);

        foreach (var value in Materials
                     .Select(material => material.MaterialType)
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct()
                     .OrderBy(value => value))
        {
            MaterialTypeFilters.Add(value);
        }

        SubjectFilters.Clear();
        SubjectFilters.Add(AllFilter);

        foreach (var value in Materials
                     .Select(material => material.SubjectText)
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct()
                     .OrderBy(value => value))
        {
            SubjectFilters.Add(value);
        }
    }

    /// <summary>
    /// The loading state is set before scheduling, so the UI shows it during the debounce wait too.
    /// The query snapshots the property values at this moment.
    /// </summary>
    private void QueueSearch(bool immediate = false)
    {
        IsLoading = true;
        HasLoadError = false;
        StatusText = "Loading saved materials...";
        _searchOperation.Schedule(new LibraryQuery(
            SearchText,
            SelectedMaterialTypeFilter,
            SelectedSubjectFilter), immediate);
    }

    /// <summary>
    /// Runs the repository call on the thread pool with a cap of 500 rows. Cancellation is checked
    /// before and after the call, so a query cancelled while it runs ends with
    /// OperationCanceledException instead of returning its rows.
    /// </summary>
    private Task<IReadOnlyList<MaterialLibraryProjection>> SearchAsync(LibraryQuery query, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<MaterialLibraryProjection>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rows = _materialRepository.SearchLibrary(
                query.SearchText,
                query.MaterialType,
                query.Subject,
                500);
            cancellationToken.ThrowIfCancellationRequested();
            return rows;
        }, cancellationToken);

    private void ApplySearchResult(IReadOnlyList<MaterialLibraryProjection> rows, long elapsedMilliseconds)
    {
        // The selection id is captured before the collections are cleared. The selection is then
        // re-pointed at the matching new instance, or set to null if that id is no longer among
        // the results.
        var selectionId = SelectedMaterial?.Id;
        var projected = rows.Select(MapMaterialSummary).ToList();
        Materials.Clear();
        FilteredMaterials.Clear();

        foreach (var material in projected)
        {
            Materials.Add(material);
            FilteredMaterials.Add(material);
        }

        SelectedMaterial = string.IsNullOrWhiteSpace(selectionId)
            ? null
            : FilteredMaterials.FirstOrDefault(material => material.Id == selectionId);

        // The "All" comparison ignores case. Search text counts as empty when it is only
        // whitespace.
        var emptyFilters = string.IsNullOrWhiteSpace(SearchText) &&
                           string.Equals(SelectedMaterialTypeFilter, AllFilter, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(SelectedSubjectFilter, AllFilter, StringComparison.OrdinalIgnoreCase);

        // A filtered search does not touch the total. For example, with a stored total of 12, a
        // search returning 3 rows keeps the total at 12.
        if (emptyFilters)
        {
            _totalMaterialCount = rows.Count;
        }

        HasMaterials = _totalMaterialCount > 0;
        IsLoading = false;
        HasLoadError = false;

        // Filter options are rebuilt only while the type list holds just "All" (as after Load) and
        // there is no search text. Once populated, they are kept through later searches.
        if (MaterialTypeFilters.Count <= 1 && string.IsNullOrWhiteSpace(SearchText))
        {
            RebuildFilterOptions();
        }

        // Example: 0 rows with a total of 0 and no filters gives "No saved materials yet."; 0 rows
        // otherwise gives the no-match text; 7 rows gives "7 saved material(s)."
        StatusText = rows.Count == 0
            ? (_totalMaterialCount == 0 && emptyFilters
                ? "No saved materials yet."
                : "No materials match your filters.")
            : $"{rows.Count} saved material(s).";

        // The computed visibility and empty-state properties depend on FilteredMaterials.Count and
        // _totalMaterialCount, which raise no notifications of their own.
        RaiseMaterialVisibilityChanged();
    }

    /// <summary>
    /// Clears the loading flag, sets the error flag and hides the list. Both collections keep
    /// whatever they held before.
    /// </summary>
    private void ApplySearchError(Exception exception)
    {
        IsLoading = false;
        HasLoadError = true;
        HasMaterials = false;
        StatusText = "Material library is unavailable. Try again.";
        RaiseMaterialVisibilityChanged();
    }

    private void RaiseMaterialVisibilityChanged()
    {
        RaisePropertyChanged(nameof(MaterialsVisibility));
        RaisePropertyChanged(nameof(EmptyStateVisibility));
        RaisePropertyChanged(nameof(EmptyStateTitle));
        RaisePropertyChanged(nameof(EmptyStateDescription));
    }

    /// <summary>
    /// Fills blank text fields with fallback labels and trims the rest through FirstNonEmpty. Id,
    /// preview and timestamps are copied unchanged.
    /// </summary>
    private static MaterialSummary MapMaterialSummary(MaterialLibraryProjection material)
        => new()
        {
            Id = material.Id,
            Title = FirstNonEmpty(material.Title, "Untitled material"),
            SubjectText = FirstNonEmpty(material.SubjectText, "General"),
            MaterialType = FirstNonEmpty(material.MaterialType, "Material"),
            TargetGroup = FirstNonEmpty(material.TargetGroup, "General learners"),
            ContentPreview = material.ContentPreview,
            CreatedAt = material.CreatedAt,
            UpdatedAt = material.UpdatedAt
        };

    public void Dispose()
    {
        _searchOperation.Dispose();
    }

    private static string CreatePreview(string content)
    {
        var trimmed = content.Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }

        return trimmed.Length <= 160
            ? trimmed
            : trimmed[..160] + "...";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when all are blank.
    /// For example, ("  Math ", "General") gives "Math".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Immutable snapshot of the three filter values, passed from QueueSearch to SearchAsync.
    /// </summary>
    private sealed record LibraryQuery(
        string SearchText,
        string MaterialType,
        string Subject);
}

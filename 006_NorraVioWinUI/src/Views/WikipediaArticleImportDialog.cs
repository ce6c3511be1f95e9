/*
 * Runs a dialog in which the user searches Wikipedia articles or Wikimedia Commons media, loads or
 * downloads one result, previews it, and hands it back through Resource when the primary button is
 * pressed. ModeBox picks the source, and both sources fill the same Results list. Two generation
 * counters let awaited searches and loads notice that newer input has replaced them, so they drop
 * their results. InvalidateCandidate clears the pending resource and disables the primary button
 * whenever inputs change. The button is re-enabled only at the end of a successful load or
 * download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Views;

public sealed partial class WikipediaArticleImportDialog : ContentDialog
{
    private readonly IWikipediaArticleService _service;
    private readonly IWikimediaCommonsService? _commons;
    private readonly WikimediaCommonsDownloadService? _downloads;
    private WikipediaSearchItem? _selected;
    private WikimediaCommonsSearchItem? _commonsSelected;
    /// <summary>
    /// Replaced on each new search. The previous source is cancelled so its awaited call can stop
    /// early.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Raised by every search and every language change. An awaited search compares it with the
    /// value it captured to learn whether a newer search has taken over.
    /// </summary>
    private long _searchGeneration;
    /// <summary>
    /// Raised by InvalidateCandidate. A Wikipedia load captures it after its own invalidation, so
    /// any later selection, mode or language change makes that load discard its article.
    /// </summary>
    private long _candidateGeneration;

    /// <summary>
    /// Holds the candidate the caller reads after the dialog closes. It stays null until a load or
    /// download succeeds and goes back to null on every invalidation.
    /// </summary>
    public ImportedResource? Resource { get; private set; }

    /// <summary>
    /// The Commons services are optional. Without them, a Commons search reports that it is
    /// unavailable and a Commons download returns without doing anything.
    /// </summary>
    public WikipediaArticleImportDialog(IWikipediaArticleService service, ImportedResourcePlacement placement = ImportedResourcePlacement.Workspace, IWikimediaCommonsService? commons = null, WikimediaCommonsDownloadService? downloads = null)
    {
        _service = service;
        _commons = commons;
        _downloads = downloads;
        InitializeComponent();
        ModeBox.SelectedIndex = 0;
        CommonsFilterBox.SelectedIndex = 0;
        LanguageBox.ItemsSource = WikipediaLanguage.Catalog;
        var active = App.Services.GetRequiredService<ActiveTeachingContextService>();
        var classroom = string.IsNullOrWhiteSpace(active.ActiveClassroomId) ? null : App.Services.GetRequiredService<NorraVio.Repositories.ClassroomRepository>().GetById(active.ActiveClassroomId);
        var preferences = App.Services.GetRequiredService<NorraVio.Repositories.AppPreferencesRepository>().Get();
        // The content language comes from the active classroom when one is set. Otherwise no
        // classroom is passed, leaving the preferences to decide.
        var code = ClassroomLanguageSettingsResolver.ResolveEffectiveContentLanguageCode(classroom, null, preferences);
        // Falls back to the English catalog entry when the resolved code has no match in the
        // catalog.
        LanguageBox.SelectedItem = WikipediaLanguage.Catalog.FirstOrDefault(language => language.Code == code) ?? WikipediaLanguage.Catalog.First(language => language.Code == "en");
        // The handler is attached after the initial selection, so setting up the default language
        // does not run the reset logic.
        LanguageBox.SelectionChanged += LanguageBox_SelectionChanged;
        PlacementBox.ItemsSource = new List<ImportedResourcePlacement>
        {
            ImportedResourcePlacement.Workspace, ImportedResourcePlacement.Classroom, ImportedResourcePlacement.Sequence,
            ImportedResourcePlacement.Lesson, ImportedResourcePlacement.Materials, ImportedResourcePlacement.Evaluation
        };
        PlacementBox.SelectedItem = placement;
        IsPrimaryButtonEnabled = false;
    }

    /// <summary>
    /// Changing language makes current results invalid. The running search is cancelled and its
    /// generation is superseded, so a late response cannot fill the list.
    /// </summary>
    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _searchCancellation?.Cancel();
        _searchGeneration++;
        Results.ItemsSource = null;
        _selected = null;
        InvalidateCandidate();
        Status.Text = "";
    }

    /// <summary>
    /// Index 1 means Commons. Every other index is treated as Wikipedia.
    /// </summary>
    private bool IsCommons => ModeBox.SelectedIndex == 1;

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // The query is trimmed first, so " a " becomes "a" (length 1) and is rejected by the
        // two-character check.
        var query = QueryBox.Text.Trim();
        InvalidateCandidate();
        Results.ItemsSource = null;
        Status.Text = "";
        if (query.Length < 2)
        {
            Status.Text = "Enter at least two characters to search.";
            return;
        }

        _searchCancellation?.Cancel();
        var cts = _searchCancellation = new CancellationTokenSource();
        var generation = ++_searchGeneration;
        if (IsCommons)
        {
            if (_commons == null)
            {
                Status.Text = "Wikimedia Commons import is unavailable.";
                return;
            }

            Status.Text = "Searching Wikimedia Commons...";
            // The filter's index is cast directly to the filter enum. Commons queries always use
            // "en" and request 20 items.
            var result = await _commons.SearchAsync(new WikimediaCommonsSearchRequest(query, (WikimediaCommonsMediaFilter)CommonsFilterBox.SelectedIndex, "en", 20), cts.Token);
            // Drops the response if another search or a language change has started since this one
            // began.
            if (generation != _searchGeneration)
            {
                return;
            }

            Status.Text = result.Message;
            Results.ItemsSource = result.Items;
            return;
        }

        var language = LanguageBox.SelectedItem as WikipediaLanguage;
        if (language == null)
        {
            Status.Text = "Select a Wikipedia language first.";
            return;
        }
        Status.Text = "Searching Wikipedia...";
        try
        {
            var result = await _service.SearchAsync(language, query, 10, cts.Token);
            // Also checks the token, because a cancelled search may still return a result.
            if (cts.IsCancellationRequested || generation != _searchGeneration)
            {
                return;
            }
            Status.Text = result.Message;
            Results.ItemsSource = result.Items;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other failures are reported only if this search is still the latest, so stale errors
            // do not overwrite newer status text.
            if (generation == _searchGeneration)
            {
                Status.Text = "Wikipedia search could not be completed.";
            }
        }
    }

    private void Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both fields are set from the same item. Only the one matching the item's type is
        // non-null, so each load path sees its own selection.
        _selected = Results.SelectedItem as WikipediaSearchItem;
        _commonsSelected = Results.SelectedItem as WikimediaCommonsSearchItem;
        InvalidateCandidate();
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        if (IsCommons)
        {
            await LoadCommonsAsync();
            return;
        }

        if (_selected == null)
        {
            return;
        }
        // The selection is copied before the await, because the field can change while the article
        // is fetched.
        var selected = _selected;
        var language = (WikipediaLanguage)LanguageBox.SelectedItem;
        // Invalidating before capturing the generation means this load's own reset does not count.
        // Only later changes cause its result to be discarded.
        InvalidateCandidate();
        var generation = _candidateGeneration;
        Status.Text = "Loading Wikipedia article...";
        var resolved = await _service.GetArticleContractResultAsync(language, selected.Key);
        if (generation != _candidateGeneration)
        {
            return;
        }
        if (!resolved.IsSuccess)
        {
            Status.Text = WikipediaArticleErrorPresenter.Message(resolved);
            return;
        }

        // The factory receives Workspace here. The next lines replace that placement with the
        // box's current choice.
        var factoryResult = WikipediaImportCandidateFactory.Create(language, resolved.Article!, ImportedResourcePlacement.Workspace);
        if (!factoryResult.Succeeded || factoryResult.Resource is null)
        {
            Status.Text = factoryResult.Message;
            return;
        }
        Resource = factoryResult.Resource;
        Resource.Placement = (ImportedResourcePlacement)PlacementBox.SelectedItem;
        PreviewTitle.Text = Resource.Title;
        Preview.Text = Resource.ExtractedText;
        Status.Text = "Wikipedia article ready for review.";
        IsPrimaryButtonEnabled = true;
    }

    private async Task LoadCommonsAsync()
    {
        // Returns quietly when nothing is selected or the Commons services were not supplied.
        if (_commonsSelected == null || _commons == null || _downloads == null)
        {
            return;
        }
        // Metadata is resolved before any download. If the source, licence or type cannot be
        // confirmed, nothing is fetched.
        var resolved = await _commons.GetMediaAsync(_commonsSelected.FileTitle);
        if (!resolved.Succeeded)
        {
            Status.Text = "This Commons file cannot be imported because its source, licence, or type could not be verified.";
            return;
        }
        var media = resolved.Media!;
        PreviewTitle.Text = media.DisplayTitle;
        Preview.Text = $"{media.MimeType}\n{media.Licence.Name}\n{media.Attribution}";
        Status.Text = "Downloading validated Wikimedia Commons media...";
        DownloadProgress.Visibility = Visibility.Visible;
        CancelDownloadButton.Visibility = Visibility.Visible;
        _downloadCancellation = new CancellationTokenSource();
        // Reports progress as a fraction of the declared size. For example, 524288 bytes of
        // 2097152 gives 0.25.
        var progress = new Progress<long>(current => DownloadProgress.Value = (double)current / media.FileSizeBytes);
        // The file is written to a pending folder under the system temp path.
        var downloaded = await _downloads.DownloadAsync(media, Path.Combine(Path.GetTempPath(), "NorraVio", "WikimediaCommons", "pending"), progress, _downloadCancellation.Token);
        DownloadProgress.Visibility = Visibility.Collapsed;
        CancelDownloadButton.Visibility = Visibility.Collapsed;
        // A null first tuple item means no file was produced, so no resource is created.
        if (downloaded.Item1 == null)
        {
            Status.Text = "The Commons file was not downloaded. No source was added.";
            return;
        }
        Resource = WikimediaCommonsImportCandidateFactory.Create(media, downloaded.Item1, (ImportedResourcePlacement)PlacementBox.SelectedItem);
        IsPrimaryButtonEnabled = true;
        Status.Text = "Wikimedia Commons media ready to add.";
    }

    /// <summary>
    /// Switching source shows the matching controls and clears results and any candidate, because
    /// results from one source cannot be loaded by the other.
    /// </summary>
    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var commons = IsCommons;
        Introduction.Text = commons ? "Search Wikimedia Commons for supported freely licensed media." : "Search terms are sent to Wikipedia to find matching public articles.";
        LanguageBox.Visibility = commons ? Visibility.Collapsed : Visibility.Visible;
        CommonsFilterBox.Visibility = commons ? Visibility.Visible : Visibility.Collapsed;
        LoadButton.Content = commons ? "Download selected media" : "Load selected article";
        InvalidateCandidate();
        Results.ItemsSource = null;
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e)
    {
        // Affects only a Commons download. It does nothing until a download has created the
        // source.
        _downloadCancellation?.Cancel();
    }

    private void InvalidateCandidate()
    {
        Resource = null;
        IsPrimaryButtonEnabled = false;
        PreviewTitle.Text = "";
        Preview.Text = "";
        // Bumping the counter makes any load still awaiting its response discard it.
        _candidateGeneration++;
    }

    private void Add_Click(ContentDialog sender, ContentDialogButtonClickEventArgs e)
    {
        if (Resource == null)
        {
            // Keeps the dialog open when there is no candidate to add.
            e.Cancel = true;
            return;
        }
        // Placement is applied again at close so that a change made after loading still takes
        // effect.
        Resource.Placement = (ImportedResourcePlacement)PlacementBox.SelectedItem;
    }
}

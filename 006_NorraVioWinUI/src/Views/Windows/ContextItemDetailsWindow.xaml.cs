/*
 * Shows one context item in its own window: a zoomable image or rendered PDF page preview, an
 * audio player, and a transcript that can be edited, accepted, rejected, reprocessed or rewritten
 * with AI transforms. The constructor resolves services, binds the view model and hooks events,
 * and the root's Loaded event then starts the audio and PDF previews in the background. Handlers
 * that refresh a Wikipedia or website source, or process an image or audio file, change the item
 * and then call ViewModel.Initialize(_item) to reload the view. Requests for image layout are
 * queued on the dispatcher and merged through a version counter. The window is closed through one
 * unsaved-edits prompt, and _forceClose lets the later Close pass through AppWindow_Closing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Playback;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class ContextItemDetailsWindow : Window, ICloseGuard
{
    /// <summary>
    /// The item being shown. The refresh and processing handlers change its fields in place and
    /// then reload the view model from it.
    /// </summary>
    private readonly Models.ContextItem _item;
    /// <summary>
    /// Captured once in the constructor and handed back to the routing service when the transcript
    /// is accepted, so acceptance is routed with the origin that was current when the window
    /// opened.
    /// </summary>
    private readonly TranscriptReviewOrigin _reviewOrigin;
    /// <summary>
    /// Runs AI transforms against the transcript editor, gets key presses for undo, and is
    /// cancelled when the window closes.
    /// </summary>
    private readonly NorraVio.WinUI.Services.Ai.AiMicrointeractionExecutionBoundary _aiBoundary;
    /// <summary>
    /// Zoom percent for manual mode. SetManualImagePercent keeps it between 25 and 200, and the
    /// zoom buttons move it in steps of 25.
    /// </summary>
    private double _manualImagePercent = 100;
    private ContextImageDisplayMode _imageDisplayMode = ContextImageDisplayMode.Fit;
    /// <summary>
    /// Goes up by one for each queued layout request. A queued callback runs only while its version
    /// is still the latest, so a burst of requests leads to one layout pass.
    /// </summary>
    private int _imageLayoutRequestVersion;
    /// <summary>
    /// Set while code writes the zoom slider, so the slider's ValueChanged does not feed that value
    /// back into SetManualImagePercent.
    /// </summary>
    private bool _updatingImageZoomSlider;
    /// <summary>
    /// Set by Root.Loaded. Until then, slider changes and layout passes are ignored, because the
    /// viewport and controls are not ready.
    /// </summary>
    private bool _isWindowLoaded;
    /// <summary>
    /// Lets the next Closing event pass without a prompt. It is set once the prompt returns Close
    /// or once an accepted transcript closes the window.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Stops a second unsaved-edits dialog while one is already open. A prompt that arrives in that
    /// state returns Cancel.
    /// </summary>
    private bool _isCloseConfirmationOpen;

    /// <summary>
    /// The preview player and a 250 ms timer that refreshes the seek slider and time text. The
    /// timer starts only after a source has loaded.
    /// </summary>
    private readonly MediaPlayer _audioPreviewPlayer = new();
    private readonly DispatcherTimer _audioPreviewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// One token shared by every PDF inspection and rasterization call. The Closed handler cancels
    /// it, and each caller catches OperationCanceledException and returns quietly.
    /// </summary>
    private readonly CancellationTokenSource _pdfPreviewCancellation = new();
    /// <summary>
    /// Duration taken from the audio probe. It is zero when the probe gives none, and the code then
    /// falls back to the slider maximum or a plain "Ready" status.
    /// </summary>
    private TimeSpan _audioPreviewDuration;
    private bool _updatingAudioSeek;
    /// <summary>
    /// A count of zero means no PDF preview is active, so RenderPdfPageAsync returns at once. The
    /// page number is 1-based and changes only after a successful render.
    /// </summary>
    private int _pdfPageCount;
    private int _pdfPageNumber = 1;

    public ContextItemDetailsViewModel ViewModel { get; }

    /// <summary>
    /// Read by every close path and exposed through ICloseGuard. It goes through to the view
    /// model's transcript flag.
    /// </summary>
    public bool HasUnsavedChanges => ViewModel.HasUnsavedTranscriptChanges;

    public ContextItemDetailsWindow(Models.ContextItem item)
    {
        // Services are resolved before InitializeComponent. The DataContext is set after it
        // because Root exists only once the component is initialized.
        _item = item;
        _reviewOrigin = App.Services.GetRequiredService<TranscriptReviewRoutingService>().CaptureOrigin();
        ViewModel = App.Services.GetRequiredService<ContextItemDetailsViewModel>();
        _aiBoundary = new AiMicrointeractionExecutionBoundary(App.Services.GetRequiredService<IAppStatusMessageService>(), "Context Manager");
        InitializeComponent();
        Root.DataContext = ViewModel;
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);

        Title = "Context Item Details";
        AppWindow.Title = Title;
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(980, 780));
        // Closing is hooked so a close with unsaved edits can be cancelled and prompted for.
        AppWindow.Closing += AppWindow_Closing;
        // Initialize runs before the PropertyChanged subscription, so changes raised while loading
        // are not seen here. The Loaded handler queues the first layout instead.
        ViewModel.Initialize(item);
        ViewModel.PropertyChanged += (_, args) =>
        {
            // Only a new preview image needs a fresh layout. Other property changes are ignored.
            if (args.PropertyName == nameof(ContextItemDetailsViewModel.SourcePreviewImage))
                QueueContextImageLayout("image source changed");
        };
        // Both preview tasks are started without being awaited. Each one turns its expected
        // exceptions into a status message itself.
        Root.Loaded += delegate
        {
            _isWindowLoaded = true;
            QueueContextImageLayout("window loaded");
            _ = InitializeAudioPreviewAsync();
            _ = InitializePdfPreviewAsync();
        };
        _audioPreviewTimer.Tick += AudioPreviewTimer_Tick;
        _audioPreviewPlayer.MediaEnded += AudioPreviewPlayer_MediaEnded;
        Closed += ContextItemDetailsWindow_Closed;
    }

    private void TranscriptTransformFlyout_Click(object sender, RoutedEventArgs e)
    {
        // Needs a FrameworkElement to anchor the flyout and some non-blank transcript text.
        // Otherwise there is nothing to transform, and no menu appears.
        if (sender is not FrameworkElement owner || string.IsNullOrWhiteSpace(TranscriptEditor.Text)) return;
        var flyout = new MenuFlyout();
        // The menu is rebuilt from the transcript catalog on each click. Each item carries its
        // transform in Tag for TranscriptTransform_Click to read back.
        var catalog = ArtifactSemanticCatalog.Get(AiArtifactSemanticType.Transcript);
        foreach (var transform in catalog.AllowedTransforms)
        {
            var item = new MenuFlyoutItem { Text = TransformLabel(transform), Tag = transform };
            item.Click += TranscriptTransform_Click;
            flyout.Items.Add(item);
        }
        flyout.ShowAt(owner);
    }

    private async void TranscriptTransform_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a menu item whose Tag holds an AiTextTransform.
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform } menuItem) return;
        string? targetLanguage = null;
        // Translate first asks for a target language. If the chooser returns null, the transform
        // is dropped before any AI call.
        if (transform == AiTextTransform.Translate)
        {
            targetLanguage = await NorraVio.WinUI.Services.Ai.AiTargetLanguageChoiceService.ChooseAsync(Root.XamlRoot);
            if (targetLanguage is null) return;
        }
        // The boundary gets the menu item, the editor and a factory that takes its cancellation
        // token. The request carries the editor text, a guessed source language, the item id and
        // the item name for teaching context.
        var result = await _aiBoundary.ExecuteAndApplyAsync(menuItem, TranscriptEditor,
            token => App.Services.GetRequiredService<NorraVio.WinUI.Services.Ai.AiAssistOrchestrator>().ArtifactTransformAsync(
                new AiArtifactTransformRequest(AiArtifactSemanticType.Transcript, TranscriptEditor.Text, transform, ResolveTranscriptLanguage(TranscriptEditor.Text), targetLanguage,
                    Surface: "ContextItemDetails", ArtifactId: _item.Id, TeachingContext: new SparkleTeachingContext { MaterialTitle = _item.DisplayName, MaterialType = "Transcript" }), token));
        // A successful result that is not meant to replace the editor text is shown read-only in a
        // dialog, and the transcript is left as it was.
        if (result is { Success: true, ShouldReplaceOriginal: false })
        {
            _ = await new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Transcript evaluation",
                Content = new TextBlock { Text = result.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "Close" }.ShowAsync();
        }
    }

    private void TranscriptEditor_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Each key press goes to the boundary, which decides whether it undoes an AI change
        // applied to this editor.
        if (sender is Microsoft.UI.Xaml.Controls.TextBox editor) _aiBoundary.TryUndo(editor, e);
    }

    /// <summary>
    /// A rough language guess from four characters. "Grüße" contains ü and ß and gives "German".
    /// Text with none of them, such as "Hello", gives "English".
    /// </summary>
    private static string ResolveTranscriptLanguage(string text) => text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß') ? "German" : "English";

    /// <summary>
    /// Any transform not listed here is labeled "Improve".
    /// </summary>
    private static string TransformLabel(AiTextTransform transform) => transform switch
    {
        AiTextTransform.GrammarSpelling => "Grammar & Spelling",
        AiTextTransform.Rephrase => "Rephrase",
        AiTextTransform.Shorten => "Shorten",
        AiTextTransform.Expand => "Expand",
        AiTextTransform.MakeEasier => "Make easier",
        AiTextTransform.MakeHarder => "Make harder",
        AiTextTransform.Translate => "Translate into…",
        AiTextTransform.Evaluate => "Evaluate",
        _ => "Improve"
    };

    private async Task InitializeAudioPreviewAsync()
    {
        // Runs only for audio items. For other items, the controls are never touched.
        if (!ViewModel.IsAudioSource) return;

        // With no file on disk, the controls are disabled and the timer never starts, so nothing
        // tries to play.
        if (string.IsNullOrWhiteSpace(_item.FilePath) || !File.Exists(_item.FilePath))
        {
            AudioPreviewStatusText.Text = "Audio preview unavailable. The original audio file could not be found.";
            AudioPlayPauseButton.IsEnabled = false;
            AudioSeekSlider.IsEnabled = false;
            return;
        }

        try
        {
            // The player's source comes from a StorageFile. The duration comes from a separate
            // probe, not from the player.
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(_item.FilePath);
            _audioPreviewPlayer.Source = global::Windows.Media.Core.MediaSource.CreateFromStorageFile(file);

            var probe = await App.Services.GetRequiredService<AudioProbeService>().ProbeAsync(_item.FilePath);
            _audioPreviewDuration = probe.Duration ?? TimeSpan.Zero;

            // The guard stops the slider's ValueChanged from seeking while its range is set. The
            // maximum is at least 1, so an unknown duration still gives a usable range: a 95.4 s
            // file gets a maximum of 95.4, and an unknown one gets 1.
            _updatingAudioSeek = true;
            AudioSeekSlider.Maximum = Math.Max(1, _audioPreviewDuration.TotalSeconds);
            AudioSeekSlider.Value = 0;
            _updatingAudioSeek = false;
            UpdateAudioPreviewUi();
            // For example, a probed 95 s ".mp3" reads "Ready · MP3 · 01:35". Without a duration,
            // it reads only "Ready".
            AudioPreviewStatusText.Text = _audioPreviewDuration > TimeSpan.Zero
                ? $"Ready · {Path.GetExtension(_item.FilePath).TrimStart('.').ToUpperInvariant()} · {FormatAudioTime(_audioPreviewDuration)}"
                : "Ready";
            _audioPreviewTimer.Start();
        }
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            AudioPreviewStatusText.Text = "Audio preview is unavailable for this file.";
            AudioPlayPauseButton.IsEnabled = false;
            AudioSeekSlider.IsEnabled = false;
        }
    }

    private async Task InitializePdfPreviewAsync()
    {
        // When there is no file path, the display name supplies the extension. The comparison
        // ignores case, so ".PDF" also counts.
        var extension = System.IO.Path.GetExtension(_item.FilePath ?? _item.DisplayName);
        if (!string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)) return;
        if (string.IsNullOrWhiteSpace(_item.FilePath) || !System.IO.File.Exists(_item.FilePath))
        {
            ViewModel.SetPdfPreviewUnavailable("PDF preview is unavailable because the original file could not be found.");
            return;
        }

        try
        {
            var inspection = await App.Services.GetRequiredService<Services.Import.IPdfPageInspectionService>()
                .InspectAsync(_item.FilePath, _pdfPreviewCancellation.Token);
            // A failed inspection or one with zero pages shows the service's message if it has
            // one, or a generic line otherwise.
            if (!inspection.Success || inspection.PageCount == 0)
            {
                ViewModel.SetPdfPreviewUnavailable(string.IsNullOrWhiteSpace(inspection.Message)
                    ? "PDF preview is unavailable." : inspection.Message);
                return;
            }

            // The page count must be set before rendering, because RenderPdfPageAsync returns at
            // once while it is zero.
            _pdfPageCount = inspection.PageCount;
            PdfPageControls.Visibility = Visibility.Visible;
            await RenderPdfPageAsync(1);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            ViewModel.SetPdfPreviewUnavailable("PDF preview is unavailable for this file.");
        }
    }

    private async Task RenderPdfPageAsync(int pageNumber)
    {
        if (_pdfPageCount <= 0 || string.IsNullOrWhiteSpace(_item.FilePath)) return;
        // Clamping keeps requests in range. With 5 pages, a request for 0 renders page 1 and a
        // request for 6 renders page 5, so Previous and Next need no range checks of their own.
        var selectedPage = Math.Clamp(pageNumber, 1, _pdfPageCount);
        try
        {
            // Only the selected page is rasterized, at 144 DPI.
            var result = await App.Services.GetRequiredService<Services.Import.IPdfPageRasterizer>()
                .RasterizeAsync(_item.FilePath, new NorraVio.Models.PdfProcessing.PdfRasterizationOptions
                {
                    PageNumbers = [selectedPage],
                    Dpi = 144
                }, _pdfPreviewCancellation.Token);
            // Takes the matching page only if it succeeded and has an image path. Anything else
            // counts as a render failure.
            var page = result.Pages.FirstOrDefault(page => page.PageNumber == selectedPage && page.Success && !string.IsNullOrWhiteSpace(page.ImagePath));
            if (page is null)
            {
                ViewModel.SetPdfPreviewUnavailable("This PDF page could not be rendered.");
                return;
            }

            // The page number and buttons change only after success. A failed render leaves the
            // previous page number for the next Previous or Next click.
            _pdfPageNumber = selectedPage;
            ViewModel.SetRenderedPdfPreview(page.ImagePath, _pdfPageNumber, _pdfPageCount);
            PdfPageIndicator.Text = $"Page {_pdfPageNumber} of {_pdfPageCount}";
            PreviousPdfPageButton.IsEnabled = _pdfPageNumber > 1;
            NextPdfPageButton.IsEnabled = _pdfPageNumber < _pdfPageCount;
            // A new page can differ in size, so the image layout is queued again.
            QueueContextImageLayout("PDF page rendered");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            ViewModel.SetPdfPreviewUnavailable("This PDF page could not be rendered.");
        }
    }

    private async void PreviousPdfPage_Click(object sender, RoutedEventArgs e)
        => await RenderPdfPageAsync(_pdfPageNumber - 1);

    private async void NextPdfPage_Click(object sender, RoutedEventArgs e)
        => await RenderPdfPageAsync(_pdfPageNumber + 1);

    private void AudioPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Pauses when the player is playing. In any other state the click plays.
        if (_audioPreviewPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
        {
            _audioPreviewPlayer.Pause();
            UpdateAudioPlayPauseButton(false);
            AudioPreviewStatusText.Text = "Paused";
            return;
        }

        // Rewinds before playing once the position has reached the known duration. With a 60 s
        // file at 60 s, playback restarts from 0 instead of ending at once.
        if (_audioPreviewDuration > TimeSpan.Zero && _audioPreviewPlayer.Position >= _audioPreviewDuration)
        {
            _audioPreviewPlayer.Position = TimeSpan.Zero;
        }

        _audioPreviewPlayer.Play();
        UpdateAudioPlayPauseButton(true);
        AudioPreviewStatusText.Text = "Playing";
    }

    private void AudioStop_Click(object sender, RoutedEventArgs e)
    {
        // Stopping is done as a pause followed by a rewind to zero.
        _audioPreviewPlayer.Pause();
        _audioPreviewPlayer.Position = TimeSpan.Zero;
        UpdateAudioPlayPauseButton(false);
        AudioPreviewStatusText.Text = "Stopped";
        UpdateAudioPreviewUi();
    }

    private void AudioBackFive_Click(object sender, RoutedEventArgs e)
        => SeekAudioPreview(AudioPreviewPlaybackPolicy.Skip(_audioPreviewPlayer.Position, -5, _audioPreviewDuration));

    private void AudioForwardFive_Click(object sender, RoutedEventArgs e)
        => SeekAudioPreview(AudioPreviewPlaybackPolicy.Skip(_audioPreviewPlayer.Position, 5, _audioPreviewDuration));

    private void AudioSeekSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Ignores values the code itself wrote, changes made before loading, and non-audio items,
        // so only user drags seek.
        if (_updatingAudioSeek || !_isWindowLoaded || !ViewModel.IsAudioSource) return;
        SeekAudioPreview(TimeSpan.FromSeconds(e.NewValue));
    }

    private void SeekAudioPreview(TimeSpan position)
    {
        // Uses the probed duration as the upper bound, or the slider maximum when the duration is
        // unknown. That maximum is 1 second after initialization.
        var maximum = _audioPreviewDuration > TimeSpan.Zero
            ? _audioPreviewDuration
            : TimeSpan.FromSeconds(AudioSeekSlider.Maximum);
        _audioPreviewPlayer.Position = AudioPreviewPlaybackPolicy.Clamp(position, maximum);
        UpdateAudioPreviewUi();
    }

    private void AudioPreviewTimer_Tick(object? sender, object e) => UpdateAudioPreviewUi();

    private void UpdateAudioPreviewUi()
    {
        if (!ViewModel.IsAudioSource) return;
        var position = _audioPreviewPlayer.Position;
        // The slider is written under the guard so its ValueChanged does not seek back. The value
        // is clamped into the slider range in case the position runs past the probed duration.
        _updatingAudioSeek = true;
        AudioSeekSlider.Value = Math.Clamp(position.TotalSeconds, AudioSeekSlider.Minimum, AudioSeekSlider.Maximum);
        _updatingAudioSeek = false;
        AudioTimeText.Text = $"{FormatAudioTime(position)} / {FormatAudioTime(_audioPreviewDuration)}";
    }

    private void AudioPreviewPlayer_MediaEnded(MediaPlayer sender, object args)
    {
        // MediaPlayer raises MediaEnded off the UI thread, so the reset and UI updates are sent to
        // the window's dispatcher. The rewind leaves the next Play ready to start from the
        // beginning.
        DispatcherQueue.TryEnqueue(() =>
        {
            sender.Pause();
            sender.Position = TimeSpan.Zero;
            UpdateAudioPlayPauseButton(false);
            AudioPreviewStatusText.Text = "Playback complete";
            UpdateAudioPreviewUi();
        });
    }

    private void UpdateAudioPlayPauseButton(bool isPlaying)
    {
        // The glyph, tooltip and automation name all come from the same policy, so screen readers
        // and the icon agree.
        var accessibleName = AudioPreviewPlaybackPolicy.PlayPauseAccessibleName(isPlaying);
        AudioPlayPauseIcon.Glyph = AudioPreviewPlaybackPolicy.PlayPauseGlyph(isPlaying);
        ToolTipService.SetToolTip(AudioPlayPauseButton, accessibleName);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(AudioPlayPauseButton, accessibleName);
    }

    private void ContextItemDetailsWindow_Closed(object sender, WindowEventArgs args)
    {
        // Pending AI work and PDF renders are cancelled before the token source is disposed. The
        // timer stops before the player it reads is disposed.
        _aiBoundary.Cancel();
        _pdfPreviewCancellation.Cancel();
        _pdfPreviewCancellation.Dispose();
        _audioPreviewTimer.Stop();
        _audioPreviewPlayer.Dispose();
    }

    private static string FormatAudioTime(TimeSpan value)
    {
        // Negative values show as zero. 3725 s gives "01:02:05". 95 s gives "01:35", because
        // TotalMinutes is used below one hour and minutes do not wrap at 60.
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{(int)value.TotalMinutes:00}:{value.Seconds:00}";
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        // A dialog cannot be shown without a XamlRoot, so the rename is skipped.
        if (Root.XamlRoot is null)
        {
            return;
        }

        // The whole current name is preselected so typing replaces it.
        var editor = new TextBox
        {
            Text = _item.DisplayName,
            MinWidth = 420,
            SelectionStart = 0,
            SelectionLength = _item.DisplayName.Length
        };

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Rename source",
            Content = editor,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The typed text goes to the view model as it is. The window title then follows the
            // view model's title, and Cancel changes nothing.
            ViewModel.Rename(editor.Text);
            AppWindow.Title = ViewModel.Title;
        }
    }

    private void OpenOriginal_Click(object sender, RoutedEventArgs e) => ViewModel.OpenOriginal();

    private async void CopyWikipediaAttribution_Click(object sender, RoutedEventArgs e)
        => App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = await App.Services.GetRequiredService<WikipediaSourceCommands>()
            .CopyAttributionAsync(_item) ? "Wikipedia attribution copied." : "Wikipedia attribution is unavailable for this saved source.";

    private async void OpenWikipediaOriginal_Click(object sender, RoutedEventArgs e)
        => App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = await App.Services.GetRequiredService<WikipediaSourceCommands>()
            .OpenOriginalAsync(_item) ? "Opening the original Wikipedia article..." : "The saved Wikipedia source identity is invalid.";

    private async void OpenCommonsSource_Click(object sender, RoutedEventArgs e)
    {
        // Metadata is read from the item's JSON on each click. A missing page link or a blank
        // attribution makes the click do nothing.
        var metadata = WikimediaCommonsSourceInformation.Read(_item.MetadataJson);
        if (metadata.CommonsPageUri is not null) await App.Services.GetRequiredService<IExternalUriLauncher>().LaunchAsync(metadata.CommonsPageUri);
    }

    private async void CopyCommonsAttribution_Click(object sender, RoutedEventArgs e)
    {
        var metadata = WikimediaCommonsSourceInformation.Read(_item.MetadataJson);
        if (!string.IsNullOrWhiteSpace(metadata.Attribution)) await App.Services.GetRequiredService<IClipboardService>().SetTextAsync(metadata.Attribution);
    }

    private async void RefreshWikipedia_Click(object sender, RoutedEventArgs e)
    {
        // An unchanged revision and a missing candidate each end with a status message and no
        // dialog.
        var result = await App.Services.GetRequiredService<WikipediaSourceRefreshService>().CheckAsync(_item);
        if (result.State == WikipediaRefreshState.UnchangedRevision)
        {
            App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = "No newer Wikipedia revision was found."; return;
        }
        if (result.Candidate is null)
        {
            App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = "The saved Wikipedia article remains available offline."; return;
        }
        // Extra source information changed when the article moved, whether or not its text
        // changed. Both cases replace the text and the page information with Wikipedia's version.
        bool additionalChange = result.State == WikipediaRefreshState.ArticleMoved;
        // The read-only comparison shows the saved text above Wikipedia's text so the user can
        // judge the replacement.
        var comparison = new TextBox { Text = $"Saved version:\n\n{_item.ExtractedText}\n\nLatest Wikipedia version:\n\n{result.Candidate.ExtractedText}", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 300 };
        var confirmed = await new ContentDialog { XamlRoot = Root.XamlRoot, Title = additionalChange ? "Wikipedia source information changed" : "Replace Wikipedia source?", Content = comparison,
            PrimaryButtonText = additionalChange ? "Update source information" : "Replace with Wikipedia version", CloseButtonText = "Keep saved version" }.ShowAsync();
        // Closing the dialog keeps the saved version, so replacement is the only decision left to
        // apply.
        if (confirmed != ContentDialogResult.Primary) return;
        var decision = WikipediaRefreshDecision.ReplaceWithWikipediaVersion;
        var applied = App.Services.GetRequiredService<WikipediaSourceRefreshApplyService>().Apply(_item, result, decision);
        // The item was changed by the apply service, so the view model and image layout are
        // reloaded from it.
        ViewModel.Initialize(_item);
        QueueContextImageLayout("selected crop changed");
        // Reports an update when the article moved, a refresh otherwise, and the offline message
        // when nothing was applied.
        App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = applied ? additionalChange ? "Wikipedia source information updated." : "Wikipedia article refreshed." : "The saved Wikipedia article remains available offline.";
    }

    private async void RefreshWebsite_Click(object sender, RoutedEventArgs e)
    {
        var result = await App.Services.GetRequiredService<IWebSourceRefreshService>().LoadCandidateAsync(_item);
        if (!result.Succeeded || result.Resource is null)
        {
            // A failed load keeps the saved source and puts the service's message into the status
            // text.
            App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = $"The website could not be refreshed. {result.Message} The saved source is still available offline.";
            return;
        }

        // The hash of the saved text is compared with the new page's content hash, ignoring case.
        // A match means the site has not changed, and no dialog is shown.
        var hash = WebContentExtractor.ComputeHash(_item.ExtractedText);
        if (string.Equals(hash, result.Resource.WebPage?.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = "No changes were found on the website.";
            return;
        }

        // Checked before the dialog so the title can warn about losing edits. The same flag is
        // passed to MergeRefresh.
        var webPageWasEdited = WebPageMetadata.HasTeacherEdits(_item.MetadataJson);
        var comparison = new TextBox
        {
            Text = $"Saved version:\n\n{_item.ExtractedText}\n\nNew website version:\n\n{result.Resource.ExtractedText}",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 300
        };
        var confirmed = await new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = webPageWasEdited
                ? "This website source has been edited. Replacing it will discard the saved teacher edits."
                : "Replace website source?",
            Content = comparison,
            PrimaryButtonText = "Replace with website version",
            CloseButtonText = "Keep saved version"
        }.ShowAsync();
        if (confirmed != ContentDialogResult.Primary) return;

        // The item's fields change only after confirmation. They are written before
        // PersistUpdatedItemWithData so the stored copy has the new text, path and metadata, and
        // the view model is then reloaded from it.
        _item.ExtractedText = result.Resource.ExtractedText;
        _item.FilePath = result.Resource.OriginalFilePath;
        _item.MetadataJson = WebPageMetadata.MergeRefresh(_item.MetadataJson, result.Resource.WebPage, DateTime.UtcNow, webPageWasEdited);
        _item.UpdatedAt = DateTime.UtcNow;
        App.Services.GetRequiredService<ContextManagerService>().PersistUpdatedItemWithData(_item);
        ViewModel.Initialize(_item);
        App.Services.GetRequiredService<ContextManagerViewModel>().StatusText = "Website source refreshed.";
    }

    private void EditWebsiteText_Click(object sender, RoutedEventArgs e)
    {
        // Website text and saved article text share one edit mode in the view model.
        ViewModel.EditSavedArticleText();
    }

    private void EditSavedArticleText_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.EditSavedArticleText();
    }

    private void SaveSavedArticleText_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveSavedArticleText();
    }

    private void CancelSavedArticleTextEdit_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelSavedArticleTextEdit();
    }

    private async void ProcessSelectedArea_Click(object sender, RoutedEventArgs e)
    {
        // Only teacher image crop candidates with a file path can be processed.
        if (!ContextManagerViewModel.IsTeacherContextImageCropCandidate(_item) || string.IsNullOrWhiteSpace(_item.FilePath))
        {
            return;
        }

        var cropWindow = new ImageCropSelectionWindow(_item.FilePath, _item.DisplayName);
        // A null result means the crop window was cancelled. An empty list means process the whole
        // page, and a non-empty list processes those areas.
        var selections = await cropWindow.ShowForSelectionsAsync();
        if (selections is null)
        {
            return;
        }

        var viewModel = App.Services.GetRequiredService<ContextManagerViewModel>();
        ApplicationLifecycleDiagnostics.Write("vision-process-clicked", _item.Id, detail: $"segments={selections.Count}");
        var processing = selections.Count == 0
            ? viewModel.ProcessTeacherImageWholePageAsync(_item)
            : viewModel.ProcessTeacherImageAreasAsync(_item, selections);
        // The task is reloaded once before it is awaited. The async method has already run up to
        // its first await, so the window shows the state it set, then reloads again when it ends.
        ViewModel.Initialize(_item);
        var processed = await processing;
        // A generated representation is captured only on success with a non-blank transcript.
        if (processed && !string.IsNullOrWhiteSpace(_item.TranscriptText))
        {
            ViewModel.CaptureGeneratedRepresentation();
        }
        ViewModel.Initialize(_item);

        // On failure, the item's own processing message explains why.
        if (!processed && Root.XamlRoot is not null)
        {
            _ = await new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Image processing could not finish",
                Content = _item.ProcessingMessage,
                CloseButtonText = "OK"
            }.ShowAsync();
        }
    }

    private async void Reprocess_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.CanReprocess) return;
        // Confirmation is asked only when a teacher-reviewed transcript would be replaced.
        // Otherwise the check passes without a dialog.
        bool confirmed = !ViewModel.HasTeacherReviewedTranscript || await ConfirmTeacherReviewedReprocessAsync();
        if (!confirmed) return;
        var contextManager = App.Services.GetRequiredService<ContextManagerViewModel>();
        if (ContextManagerViewModel.IsTeacherContextAudioCandidate(_item))
        {
            // An audio file missing from disk ends with a message before any processing dialog
            // opens.
            if (string.IsNullOrWhiteSpace(_item.FilePath) || !File.Exists(_item.FilePath))
            {
                await ShowAudioProcessingOpenFailureAsync("Audio processing could not be opened. Please check that the audio file still exists and try again.", null, false);
                return;
            }

            try
            {
                var dialog = new AudioProcessingDialog(_item.Id, _item.FilePath, _item.DisplayName, this);
                // The dialog supplies the processing choice, a status reporter and a token. The
                // callback processes the file, captures a new representation on success, reloads
                // the view model and reports the result.
                var result = await dialog.ShowForProcessingAsync(async (processingChoice, reportStatus, cancellationToken) =>
                {
                    var processed = await contextManager.ProcessTeacherAudioAsync(_item, processingChoice, reportStatus, cancellationToken);
                    if (processed)
                    {
                        // A transcription choice may have replaced the active AI transcript before the window reloads.
                        ViewModel.CaptureGeneratedRepresentation();
                    }
                    ViewModel.Initialize(_item);
                    return processed;
                });
                // A null result from the dialog still reloads the view model so it matches the
                // item.
                if (result is null)
                {
                    ViewModel.Initialize(_item);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException or NotSupportedException)
            {
                await ShowAudioProcessingOpenFailureAsync("Audio processing could not be opened. Please check that the file still exists and try again.", ex, File.Exists(_item.FilePath));
            }
            return;
        }

        // Same pattern as image processing: reload once while the task runs, capture on success,
        // and reload again afterwards.
        var processed = contextManager.ReprocessItemAsync(_item);
        ViewModel.Initialize(_item);
        if (await processed)
        {
            ViewModel.CaptureGeneratedRepresentation();
        }
        ViewModel.Initialize(_item);
    }

    private async Task<bool> ConfirmTeacherReviewedReprocessAsync()
    {
        // Without a XamlRoot no dialog can be shown, and reprocessing is treated as declined.
        if (Root.XamlRoot is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Teacher-reviewed transcript",
            Content = Models.ContextTranscriptReviewMetadata.GetReviewStatus(_item.MetadataJson, _item.TranscriptText) == "EditedAccepted"
                ? "This transcript has manual edits. Reprocessing will create a new AI transcript and keep your edited version in metadata history.\n\nDo you want to continue?"
                : "This item has a reviewed transcript. Reprocessing will create a new AI transcript and mark it for review again.\n\nDo you want to continue?",
            PrimaryButtonText = "Reprocess",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    private async Task ShowAudioProcessingOpenFailureAsync(string message, Exception? exception, bool fileExists)
    {
        // The view model is reloaded before the message so the window shows the item's current
        // state. Without a XamlRoot the message is skipped.
        ViewModel.Initialize(_item);
        _ = ContextItemMediaKindResolver.GetSafeExtension(_item);
        if (Root.XamlRoot is null)
        {
            return;
        }

        _ = await new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Audio processing unavailable",
            Content = message,
            CloseButtonText = "OK"
        }.ShowAsync();
    }

    private void EditTranscript_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.EditTranscript();
        // Focus moves into the editor right after edit mode is entered, so typing can start at
        // once.
        TranscriptEditor.Focus(FocusState.Programmatic);
    }

    private void AcceptTranscript_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AcceptTranscript();
        // If a representation review is still pending, the window stays open for it.
        if (ViewModel.HasRepresentationReview)
            return;
        // Once the view model no longer allows acceptance, the acceptance is routed and the window
        // closes, with _forceClose skipping the unsaved-edits prompt.
        if (!ViewModel.CanAcceptTranscript)
        {
            HandleAcceptedTranscript();
            _forceClose = true;
            Close();
        }
    }

    private void RejectTranscript_Click(object sender, RoutedEventArgs e) => ViewModel.RejectTranscript();

    private void SaveTranscript_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveTranscript();
        // Leaving edit mode shows the image preview again, so its layout is recomputed.
        QueueContextImageLayout("returned from transcript edit");
    }

    private void HandleAcceptedTranscript()
    {
        App.Services.GetRequiredService<TranscriptReviewRoutingService>().HandleAccepted(_item, _reviewOrigin);
    }

    private void CancelTranscriptEdit_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelTranscriptEdit();
        QueueContextImageLayout("returned from transcript edit");
    }

    private void ToggleMetadata_Click(object sender, RoutedEventArgs e) => ViewModel.ToggleMetadata();

    private void ShowTechnicalDetails_Click(object sender, RoutedEventArgs e) => ViewModel.ShowTechnicalDetails();

    private void InitialProcess_Click(object sender, RoutedEventArgs e)
    {
        // Both targets are async void handlers called directly, so this method returns before
        // their work finishes.
        if (ViewModel.CanProcessSelectedArea)
        {
            ProcessSelectedArea_Click(sender, e);
        }
        else
        {
            Reprocess_Click(sender, e);
        }
    }

    private void CombineSegments_Click(object sender, RoutedEventArgs e) => ViewModel.CombineSegments();

    private void CopyExtracted_Click(object sender, RoutedEventArgs e) => ViewModel.CopyExtractedText();

    private void CopyTranscript_Click(object sender, RoutedEventArgs e) => ViewModel.CopyTranscript();

    /// <summary>
    /// Steps of 25 are clamped by SetManualImagePercent. At 200, Zoom In stays at 200, and at 25,
    /// Zoom Out stays at 25.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetManualImagePercent(_manualImagePercent + 25);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetManualImagePercent(_manualImagePercent - 25);

    private void FitPreview_Click(object sender, RoutedEventArgs e)
    {
        // Display mode buttons keep the manual percent, so returning to manual zoom restores it.
        _imageDisplayMode = ContextImageDisplayMode.Fit;
        QueueContextImageLayout("Fit selected");
    }

    private void FillPreview_Click(object sender, RoutedEventArgs e)
    {
        _imageDisplayMode = ContextImageDisplayMode.Fill;
        QueueContextImageLayout("Fill selected");
    }

    private void ActualSizePreview_Click(object sender, RoutedEventArgs e)
    {
        _imageDisplayMode = ContextImageDisplayMode.ActualSize;
        QueueContextImageLayout("Actual size selected");
    }

    private void ContextImageZoomSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Ignores values written under the guard and any change before the window has loaded.
        if (_updatingImageZoomSlider || !_isWindowLoaded) return;
        SetManualImagePercent(e.NewValue);
    }

    /// <summary>Apply an explicit percentage and make Manual the visible display state.</summary>
    private void SetManualImagePercent(double percent)
    {
        // For example, 10 becomes 25 and shows "25%". The slider and text are written under the
        // guard so the slider does not call this method again.
        _manualImagePercent = Math.Clamp(percent, 25, 200);
        _imageDisplayMode = ContextImageLayoutCalculator.ModeAfterSliderChange();
        _updatingImageZoomSlider = true;
        ContextImageZoomSlider.Value = _manualImagePercent;
        ContextImageZoomText.Text = $"{_manualImagePercent:0}%";
        _updatingImageZoomSlider = false;
        QueueContextImageLayout("manual zoom changed");
    }

    private void TranscriptOriginalImage_ImageOpened(object sender, RoutedEventArgs e)
        => QueueContextImageLayout("image opened");

    private void TranscriptImageViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only modes that the calculator ties to the viewport size are laid out again on resize.
        // Fixed-size modes keep their dimensions.
        if (ContextImageLayoutCalculator.RecalculatesOnResize(_imageDisplayMode))
            QueueContextImageLayout("preview viewport resized");
    }

    private void QueueContextImageLayout(string reason)
    {
        // Three quick calls give versions 1, 2 and 3. When the queued callbacks run, the first two
        // see 3 and skip, so only the last reason is applied.
        var version = ++_imageLayoutRequestVersion;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (version == _imageLayoutRequestVersion)
                ApplyContextImageLayout(reason);
        });
    }

    private void ApplyContextImageLayout(string reason)
    {
        // Needs a loaded window and a decoded bitmap with a positive pixel size. Before decoding
        // finishes, this returns, and ImageOpened queues another pass.
        if (!_isWindowLoaded || TranscriptOriginalImage.Source is not BitmapSource bitmap || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
            return;

        var viewportWidth = TranscriptImageScrollViewer.ViewportWidth;
        var viewportHeight = TranscriptImageScrollViewer.ViewportHeight;

        var layout = ContextImageLayoutCalculator.Create(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            viewportWidth,
            viewportHeight,
            _imageDisplayMode,
            _manualImagePercent);
        // The calculator can decline a layout, for example when it cannot use the viewport size,
        // and then nothing changes.
        if (!layout.IsApplied)
            return;

        // The transform is cleared so only Stretch, Width and Height decide how the image is
        // drawn.
        TranscriptOriginalImage.RenderTransform = null;
        TranscriptOriginalImage.Stretch = layout.Stretch switch
        {
            PreviewImageStretchMode.None => Microsoft.UI.Xaml.Media.Stretch.None,
            PreviewImageStretchMode.UniformToFill => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            _ => Microsoft.UI.Xaml.Media.Stretch.Uniform
        };

        // Viewport-sized modes let the image size itself within the viewport and stretch there.
        // Other modes give it explicit sizes.
        if (layout.UsesViewportDimensions)
        {
            TranscriptImageViewport.Width = viewportWidth;
            TranscriptImageViewport.Height = viewportHeight;
            TranscriptOriginalImage.Width = double.NaN;
            TranscriptOriginalImage.Height = double.NaN;
            TranscriptOriginalImage.MaxWidth = viewportWidth;
            TranscriptOriginalImage.MaxHeight = viewportHeight;
            TranscriptOriginalImage.HorizontalAlignment = HorizontalAlignment.Stretch;
            TranscriptOriginalImage.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            // The container is at least the viewport size and grows with the image, so the scroll
            // viewer can scroll. A layout width of 1600 in an 800-wide viewport gives a 1600-wide
            // container.
            TranscriptImageViewport.Width = Math.Max(viewportWidth, layout.Width);
            TranscriptImageViewport.Height = Math.Max(viewportHeight, layout.Height);
            TranscriptOriginalImage.Width = layout.Width;
            TranscriptOriginalImage.Height = layout.Height;
            TranscriptOriginalImage.MaxWidth = double.PositiveInfinity;
            TranscriptOriginalImage.MaxHeight = double.PositiveInfinity;
            TranscriptOriginalImage.HorizontalAlignment = HorizontalAlignment.Center;
            TranscriptOriginalImage.VerticalAlignment = VerticalAlignment.Center;
        }

        // When the layout asks for it, the container is clipped to the viewport rectangle.
        // Otherwise the clip is removed.
        TranscriptImageViewport.Clip = layout.ClipToViewport
            ? new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, viewportWidth, viewportHeight) }
            : null;
        // Both elements are measured again so the new sizes take effect.
        TranscriptOriginalImage.InvalidateMeasure();
        TranscriptImageViewport.InvalidateMeasure();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => TryCloseWithUnsavedPrompt();

    private async void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // A forced close, or one with nothing unsaved, goes through unchanged.
        if (_forceClose || !HasUnsavedChanges) return;
        // Cancel must be set before the first await, because the event reads it as soon as the
        // handler returns. The window then closes only when Close is called again and the prompt
        // has set _forceClose.
        args.Cancel = true;
        if (await ConfirmCloseAsync(CloseGuardReason.UserRequest) == CloseGuardResult.Close)
            Close();
    }

    private async void TryCloseWithUnsavedPrompt()
    {
        // With nothing unsaved, Close raises Closing, which lets it through for the same reason.
        if (!HasUnsavedChanges)
        {
            Close();
            return;
        }

        if (await ConfirmCloseAsync(CloseGuardReason.UserRequest) == CloseGuardResult.Close)
            Close();
    }

    /// <summary>
    /// Every close reason gets the same unsaved-edits prompt.
    /// </summary>
    public Task<CloseGuardResult> ConfirmCloseAsync(CloseGuardReason reason) => PromptForUnsavedTranscriptChangesAsync(reason);

    private async Task<CloseGuardResult> PromptForUnsavedTranscriptChangesAsync(CloseGuardReason reason)
    {
        // Nothing unsaved means closing is allowed, and _forceClose lets the coming Closing event
        // pass.
        if (!HasUnsavedChanges)
        {
            _forceClose = true;
            return CloseGuardResult.Close;
        }

        // A prompt that arrives while one is open, or with no XamlRoot, cancels the close instead
        // of showing a second dialog.
        if (_isCloseConfirmationOpen)
            return CloseGuardResult.Cancel;

        if (Root.XamlRoot is null)
            return CloseGuardResult.Cancel;

        _isCloseConfirmationOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Save edits?",
                Content = "This window has unsaved edits. Do you want to save them before closing?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            var result = await dialog.ShowAsync();
            // "Yes" saves unsaved article text if there is any, and the transcript otherwise. Both
            // close paths set _forceClose so the next Close is not prompted again.
            if (result == ContentDialogResult.Primary)
            {
                if (ViewModel.HasUnsavedSavedArticleTextChanges)
                {
                    ViewModel.SaveSavedArticleText();
                }
                else
                {
                    ViewModel.SaveTranscript();
                }
                _forceClose = true;
                return CloseGuardResult.Close;
            }

            // "No" discards edits in the same order: article text first, then the transcript.
            if (result == ContentDialogResult.Secondary)
            {
                if (ViewModel.HasUnsavedSavedArticleTextChanges)
                {
                    ViewModel.CancelSavedArticleTextEdit();
                }
                else
                {
                    ViewModel.CancelTranscriptEdit();
                }
                _forceClose = true;
                return CloseGuardResult.Close;
            }

            // "Cancel", or dismissing the dialog, keeps the window and its edits.
            return CloseGuardResult.Cancel;
        }
        finally
        {
            // The flag is cleared even when the dialog throws, so later prompts are not blocked.
            _isCloseConfirmationOpen = false;
        }
    }
}

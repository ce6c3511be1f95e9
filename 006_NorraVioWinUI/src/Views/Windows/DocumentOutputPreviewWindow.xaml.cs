/*
 * Shows document output packages as a paged preview in a separate window, with paging, zoom,
 * export and printing. A snapshot of the current package is built through the paged preview
 * service and keyed by the package fingerprint plus a layout profile. Single pages of that
 * snapshot are then drawn as bitmaps sized from the zoom mode and the viewport. Two version
 * counters, each paired with a replaceable cancellation source, let newer requests replace older
 * ones, and late results are dropped, with stale snapshots released. Closing the window cancels
 * all pending work and releases the current snapshot.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class DocumentOutputPreviewWindow : Window
{
    private readonly IDocumentPagedPreviewService _previewService;
    /// <summary>
    /// Cancels the page render in flight; each render installs its own source and clears this field
    /// only if it still owns it.
    /// </summary>
    private CancellationTokenSource? _workCancellation;
    private DocumentPreviewSnapshot? _snapshot;
    /// <summary>
    /// One-based page index, clamped to the snapshot's page count whenever a new snapshot arrives.
    /// </summary>
    private int _pageNumber = 1;
    private ZoomMode _zoomMode = ZoomMode.FitWidth;
    /// <summary>
    /// Percentage used only in Manual mode; the zoom buttons keep it between 25 and 300 in steps of
    /// 25.
    /// </summary>
    private double _manualZoom = 100;
    /// <summary>
    /// Raised by each new render and by each snapshot swap; a render whose captured value no longer
    /// matches is stale and must not touch the UI.
    /// </summary>
    private int _requestVersion;
    /// <summary>
    /// Generation counter for snapshot builds; a build whose captured value differs on completion
    /// releases its result instead of showing it.
    /// </summary>
    private int _snapshotVersion;
    /// <summary>
    /// "fingerprint|profile" key of the snapshot being built, or null when no build is running.
    /// </summary>
    private string? _pendingSnapshotKey;
    /// <summary>
    /// Last build task, handed back to callers that ask for the same pending key so the build is
    /// not started twice.
    /// </summary>
    private Task? _snapshotTask;
    private CancellationTokenSource? _snapshotCancellation;
    private bool _closed;
    /// <summary>
    /// Render key in flight, which lets repeated requests for the same page and size return at
    /// once.
    /// </summary>
    private string? _pendingRenderKey;
    private string? _renderedKey;
    /// <summary>
    /// Holds at most eight bitmaps; when full it is emptied completely rather than trimmed, and any
    /// new snapshot also clears it.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _pageCache = [];
    private CancellationTokenSource? _resizeDebounceCancellation;
    /// <summary>
    /// Created on the first print request and disposed when the window closes.
    /// </summary>
    private DocumentPrintAdapter? _printAdapter;

    public DocumentOutputPreviewViewModel ViewModel { get; }

    public DocumentOutputPreviewWindow(
        IReadOnlyList<DocumentOutputPackage> packages,
        string windowTitle,
        bool openPrintDialog = false)
    {
        ViewModel = App.Services.GetRequiredService<DocumentOutputPreviewViewModel>();
        _previewService = App.Services.GetRequiredService<IDocumentPagedPreviewService>();
        InitializeComponent();
        Root.DataContext = ViewModel;
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);
        Title = string.IsNullOrWhiteSpace(windowTitle)
            ? "Document Preview" : windowTitle;
        AppWindow.Title = Title;
        SecondaryWorkWindowSizing.Apply(this, true);
        ViewModel.Initialize(packages, Title);

        // The snapshot is built only after layout, because RenderPageAsync does nothing while the
        // scroll viewer has zero width; printing waits for the snapshot so it has pages to send.
        Root.Loaded += async (_, _) =>
        {
            await CreateSnapshotAsync().ConfigureAwait(true);
            if (openPrintDialog) await ShowWindowsPrintAsync().ConfigureAwait(true);
        };
        Closed += async (_, _) =>
        {
            // Set first so that any continuation still running sees the window as closed and
            // returns without touching controls.
            _closed = true;
            _snapshotCancellation?.Cancel();
            _pageCache.Clear();
            _printAdapter?.Dispose();
            _resizeDebounceCancellation?.Cancel();
            _workCancellation?.Cancel();
            if (_snapshot is not null)
                await _previewService.ReleaseSnapshotAsync(_snapshot);
        };
    }

    /// <summary>
    /// Deduplicates snapshot requests: the same pending key returns the running task, and a
    /// different key supersedes it.
    /// </summary>
    private Task CreateSnapshotAsync()
    {
        var package = ViewModel.CurrentPackage;
        if (package is null || _closed) return Task.CompletedTask;
        var profile = ProfileFor(package);
        var inputKey = DocumentPagedPreviewService.Fingerprint(package) + "|" + profile;
        if (_pendingSnapshotKey == inputKey && _snapshotTask is not null)
            return _snapshotTask;

        // Raising the version makes the superseded build release its result on completion instead
        // of displaying it.
        if (_pendingSnapshotKey is not null && _pendingSnapshotKey != inputKey)
        {
            _snapshotVersion++;
            _snapshotCancellation?.Cancel();
            _snapshotCancellation = null;
            _pendingSnapshotKey = null;
        }

        return _snapshotTask = CreateSnapshotCoreAsync();
    }

    private async Task CreateSnapshotCoreAsync()
    {
        var package = ViewModel.CurrentPackage;
        if (package is null || _closed) return;
        var profile = ProfileFor(package);
        var inputKey = DocumentPagedPreviewService.Fingerprint(package) + "|" + profile;
        // The core can run after another build for the same key has started, so this guard
        // prevents a second parallel build.
        if (_pendingSnapshotKey == inputKey) return;
        // The snapshot already matches the package and profile, so only the page needs redrawing.
        if (_snapshot is not null
            && _snapshot.PackageFingerprint + "|" + _snapshot.LayoutProfileId == inputKey)
        {
            await RenderPageAsync().ConfigureAwait(true);
            return;
        }

        var version = ++_snapshotVersion;
        _snapshotCancellation?.Cancel();
        // Disposed when the method ends; the finally block detaches it from the field only if no
        // newer build replaced it.
        using var cancellation = new CancellationTokenSource();
        _snapshotCancellation = cancellation;
        _pendingSnapshotKey = inputKey;
        // The previous snapshot stays visible until its replacement is in place, and is released
        // only after the swap.
        var old = _snapshot;
        ViewModel.StatusText = "Generating paginated PDF preview…";
        try
        {
            var next = await _previewService.CreateSnapshotAsync(
                package,
                profile,
                cancellation.Token).ConfigureAwait(true);
            if (_closed || version != _snapshotVersion)
            {
                await _previewService.ReleaseSnapshotAsync(next);
                return;
            }
            // Any render of the old snapshot is cancelled and outdated, so its bitmap can never be
            // shown over the new snapshot.
            _workCancellation?.Cancel();
            _requestVersion++;
            _snapshot = next;
            _pageCache.Clear();
            _renderedKey = null;
            // For example, viewing page 7 when the new snapshot has 5 pages moves the view to page
            // 5.
            _pageNumber = Math.Clamp(_pageNumber, 1, next.PageCount);
            if (old is not null) await _previewService.ReleaseSnapshotAsync(old);
            await RenderPageAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Preview snapshot failed: {0}", exception.GetType().Name);
            // Only the newest build reports failure, and the message says whether an earlier
            // preview is still showing.
            if (version == _snapshotVersion) ViewModel.StatusText = old is null
                ? "Could not generate the PDF preview."
                : "Refresh failed; the previous preview is still visible.";
        }
        finally
        {
            if (ReferenceEquals(_snapshotCancellation, cancellation))
            {
                _snapshotCancellation = null;
                _pendingSnapshotKey = null;
            }
        }
    }

    private async Task RenderPageAsync()
    {
        var snapshot = _snapshot;
        // Before the first layout ActualWidth is 0, so nothing can be sized yet.
        if (snapshot is null || _closed || PreviewScrollViewer.ActualWidth <= 0) return;
        // 72 pixels are kept free around the page inside the viewport.
        var availableWidth = Math.Max(1, PreviewScrollViewer.ActualWidth - 72);
        var availableHeight = Math.Max(1, PreviewScrollViewer.ActualHeight - 72);
        // A4 page size in PDF points.
        const double pointWidth = 595.28;
        const double pointHeight = 841.89;
        // Scale is pixels per point; 96/72 converts points to 96-DPI pixels. For example, FitWidth
        // in a 1000-wide viewport gives 928/595.28 ≈ 1.559, so 928 × 1312; Manual at 150% gives
        // 2.0, so 1191 × 1684.
        double scale = _zoomMode switch
        {
            ZoomMode.FitWidth => availableWidth / pointWidth,
            ZoomMode.Actual => 96.0 / 72.0,
            ZoomMode.Manual => _manualZoom / 100.0 * 96.0 / 72.0,
            _ => Math.Min(availableWidth / pointWidth, availableHeight / pointHeight)
        };
        // Width and height are clamped separately, so at extreme sizes the aspect ratio can differ
        // from A4.
        uint width = (uint)Math.Round(Math.Clamp(pointWidth * scale, 200, 2400));
        uint height = (uint)Math.Round(Math.Clamp(pointHeight * scale, 200, 3400));
        var page = _pageNumber;
        var renderKey = PreviewRenderIdentity.Create(
            snapshot.SnapshotId, page, width, height);
        if (_pendingRenderKey == renderKey) return;
        // This page is already on screen (for example after going forward and back), so any other
        // render in flight is cancelled and only the labels are refreshed.
        if (_renderedKey == renderKey)
        {
            _requestVersion++;
            _workCancellation?.Cancel();
            _pendingRenderKey = null;
            UpdatePageState(snapshot);
            ViewModel.StatusText = "";
            return;
        }
        var version = ++_requestVersion;
        _workCancellation?.Cancel();
        using var work = new CancellationTokenSource();
        _workCancellation = work;
        _pendingRenderKey = renderKey;
        using var renderLinked = CancellationTokenSource
            .CreateLinkedTokenSource(work.Token);
        // The "Rendering page" text appears only if the work takes longer than 250 ms.
        var status = ShowRenderStatusAsync(version, page, renderLinked.Token);
        Exception? ex = null;
        try
        {
            try
            {
                if (!_pageCache.TryGetValue(renderKey, out var image))
                {
                    using var pageResult = await _previewService.RenderPageAsync(
                        snapshot, page, new DocumentPreviewRenderRequest(width, height),
                        work.Token).ConfigureAwait(true);
                    // The window may have closed, or a newer request may have started, while the
                    // page was being rendered.
                    if (_closed || version != _requestVersion) return;
                    if (!pageResult.Success || pageResult.Stream is null)
                    {
                        ViewModel.StatusText = pageResult.ErrorMessage;
                        return;
                    }
                    image = new();
                    await image.SetSourceAsync(pageResult.Stream).AsTask()
                        .ConfigureAwait(true);
                    if (_closed || version != _requestVersion
                        || work.IsCancellationRequested) return;
                    // Eviction drops every cached page at once when eight are held.
                    if (_pageCache.Count >= 8) _pageCache.Clear();
                    _pageCache[renderKey] = image;
                }
                PageImage.Source = image;
                PageImage.Width = width;
                PageImage.Height = height;
                // The border is 6 pixels larger than the image in each dimension so it frames the
                // page.
                PageBorder.Width = width + 6;
                PageBorder.Height = height + 6;
                _renderedKey = renderKey;
                UpdatePageState(snapshot);
                ViewModel.StatusText = "";
            }
            catch (OperationCanceledException) when (work.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "Preview page failed: {0}", exception.GetType().Name);
                if (version == _requestVersion) ViewModel.StatusText = "The selected PDF page could not be rendered.";
            }
        }
        catch (Exception exception)
        {
            // Held so the finally block can stop and await the status task first, then rethrown
            // below with its original stack.
            ex = exception;
        }
        finally
        {
            // Cancelling the linked token ends the status delay at once, so awaiting it does not
            // wait out the 250 ms.
            renderLinked.Cancel();
            await status.ConfigureAwait(true);
            if (ReferenceEquals(_workCancellation, work))
            {
                _workCancellation = null;
                _pendingRenderKey = null;
            }
        }
        if (ex is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
    }

    private void UpdatePageState(DocumentPreviewSnapshot snapshot)
    {
        // Writes the clamped page number back into the box, which replaces any out-of-range text
        // the user typed.
        PageNumberBox.Text = _pageNumber.ToString();
        PageStateText.Text = $"{_pageNumber} / {snapshot.PageCount} · {ZoomLabel()}";
    }

    /// <summary>
    /// Shows progress text only if this render is still the latest one after the delay.
    /// </summary>
    private async Task ShowRenderStatusAsync(int version, int page, CancellationToken token)
    {
        try { await Task.Delay(250, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        if (!_closed && version == _requestVersion)
            ViewModel.StatusText = $"Rendering page {page}…";
    }

    private async void PackageSelector_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
        => await CreateSnapshotAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await CreateSnapshotAsync();

    /// <summary>
    /// With no snapshot yet, RenderPageAsync returns without drawing, so the page index is simply
    /// kept for later.
    /// </summary>
    private async void FirstPage_Click(object sender, RoutedEventArgs e)
    {
        _pageNumber = 1;
        await RenderPageAsync();
    }

    private async void LastPage_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is not null)
        {
            _pageNumber = _snapshot.PageCount;
            await RenderPageAsync();
        }
    }

    private async void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // Page 1 is the lower bound; NextPage_Click needs the snapshot for the upper bound.
        _pageNumber = Math.Max(1, _pageNumber - 1);
        await RenderPageAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is not null)
        {
            _pageNumber = Math.Min(_snapshot.PageCount, _pageNumber + 1);
            await RenderPageAsync();
        }
    }

    private async void FitPage_Click(object sender, RoutedEventArgs e)
    { _zoomMode = ZoomMode.FitPage; await RenderPageAsync(); }

    private async void FitWidth_Click(object sender, RoutedEventArgs e)
    { _zoomMode = ZoomMode.FitWidth; await RenderPageAsync(); }

    private async void ActualSize_Click(object sender, RoutedEventArgs e)
    { _zoomMode = ZoomMode.Actual; await RenderPageAsync(); }

    private async void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        _zoomMode = ZoomMode.Manual;
        // Zoom In switches to Manual mode from any fit mode, starting from the last manual
        // percentage.
        _manualZoom = Math.Min(300, _manualZoom + 25);
        await RenderPageAsync();
    }

    private async void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _zoomMode = ZoomMode.Manual;
        _manualZoom = Math.Max(25, _manualZoom - 25);
        await RenderPageAsync();
    }

    private async void PreviewScrollViewer_SizeChanged(
        object sender, SizeChangedEventArgs e)
    {
        // Only the fit modes depend on the viewport size, so other modes skip resize work.
        if (_zoomMode is not (ZoomMode.FitPage or ZoomMode.FitWidth)) return;
        // Each size change cancels the previous wait, so only the last change in a 150 ms burst
        // triggers a render.
        var previous = Interlocked.Exchange(
            ref _resizeDebounceCancellation, new CancellationTokenSource());
        previous?.Cancel();
        var debounce = _resizeDebounceCancellation;
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(150), debounce.Token);
            if (!debounce.IsCancellationRequested) await RenderPageAsync();
        }
        catch (OperationCanceledException) when (debounce.IsCancellationRequested) { }
        finally
        {
            // The field is cleared only if no newer resize replaced this source.
            if (ReferenceEquals(_resizeDebounceCancellation, debounce))
                _resizeDebounceCancellation = null;
            debounce.Dispose();
        }
    }

    private async void PageNumberBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Enter && _snapshot is not null
            && int.TryParse(PageNumberBox.Text, out var page))
        {
            // Out-of-range input is clamped, so typing 42 with 10 pages shows page 10; text that
            // does not parse is ignored.
            _pageNumber = Math.Clamp(page, 1, _snapshot.PageCount);
            await RenderPageAsync();
        }
    }

    /// <summary>
    /// PageDown, PageUp, Home and End reuse the button handlers.
    /// </summary>
    private async void PreviewScrollViewer_KeyDown(
        object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.PageDown) await NextPageAsync();
        else if (e.Key == global::Windows.System.VirtualKey.PageUp) await PreviousPageAsync();
        else if (e.Key == global::Windows.System.VirtualKey.Home) await FirstPageAsync();
        else if (e.Key == global::Windows.System.VirtualKey.End) await LastPageAsync();
    }

    /// <summary>
    /// These start the async void handlers and return a completed task, so awaiting them does not
    /// wait for the render to finish.
    /// </summary>
    private Task NextPageAsync()
    { NextPage_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }

    private Task PreviousPageAsync()
    { PreviousPage_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }

    private Task FirstPageAsync()
    { FirstPage_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }

    private Task LastPageAsync()
    { LastPage_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }

    private async void Copy_Click(object sender, RoutedEventArgs e)
        => await ViewModel.CopySelectedToClipboardAsync();

    private async void ExportDocx_Click(object sender, RoutedEventArgs e)
        => await ViewModel.ExportSelectedDocxAsync();

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // With a snapshot, the already paginated PDF is exported; without one, the view model
        // builds the PDF from the selected package.
        if (_snapshot is not null) await ViewModel.ExportSnapshotPdfAsync(_snapshot);
        else await ViewModel.ExportSelectedPdfAsync();
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        await ShowWindowsPrintAsync();
    }

    private async Task ShowWindowsPrintAsync()
    {
        // Makes sure a snapshot for the current package exists or is built before printing.
        await CreateSnapshotAsync();
        if (_snapshot is null)
        {
            ViewModel.StatusText = "A printable document is not available.";
            return;
        }
        var package = ViewModel.CurrentPackage;
        // Checks the fingerprint alone, not the profile, so a failed or stale build for an earlier
        // package is never printed.
        if (package is null || _snapshot.PackageFingerprint !=
            DocumentPagedPreviewService.Fingerprint(package))
        {
            ViewModel.StatusText =
                "The current document preview is not ready for printing.";
            return;
        }
        try
        {
            // The adapter and its status handler are set up once and reused for later print
            // requests.
            if (_printAdapter is null)
            {
                _printAdapter = new DocumentPrintAdapter(this, _previewService);
                _printAdapter.StatusChanged += (_, status) =>
                {
                    if (!_closed) ViewModel.StatusText = status;
                };
            }
            await _printAdapter.ShowAsync(_snapshot, Title);
            ViewModel.StatusText = "Windows print dialog opened.";
        }
        catch
        {
            // Any failure while opening the print dialog is reported as a status message and not
            // rethrown.
            ViewModel.StatusText = "Windows printing could not be opened.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Maps the package kind to a layout profile: "LessonPlan" becomes "LessonPlanDocumentation",
    /// "Worksheet" becomes "CompactWorksheet", and any other kind becomes "Default".
    /// </summary>
    private static string ProfileFor(DocumentOutputPackage package)
        => package.Kind == "LessonPlan"
            ? "LessonPlanDocumentation"
            : package.Kind == "Worksheet"
                ? "CompactWorksheet"
                : "Default";

    /// <summary>
    /// Manual mode shows the rounded percentage, for example "125%".
    /// </summary>
    private string ZoomLabel() => _zoomMode switch
    {
        ZoomMode.FitWidth => "Fit Width",
        ZoomMode.Actual => "100%",
        ZoomMode.Manual => $"{_manualZoom:0}%",
        _ => "Fit Page"
    };

    /// <summary>
    /// FitPage is the default arm in both switches over this type, covering any value not listed
    /// there.
    /// </summary>
    private enum ZoomMode
    {
        FitPage,
        FitWidth,
        Actual,
        Manual
    }
}

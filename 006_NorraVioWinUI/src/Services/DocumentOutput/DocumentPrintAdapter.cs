/*
 * Renders each page of a preview snapshot to a bitmap, then runs the Windows print UI for the
 * owning window and turns those bitmaps into white page-sized sheets held in an invisible canvas.
 * ShowAsync fills _pageImages and opens the print UI. PrintManager then raises PrintTaskRequested,
 * which creates a task that supplies the PrintDocument source. The document calls Paginate,
 * GetPreviewPage and AddPages, which build _printPages and hand them over. _showing blocks
 * overlapping shows and _task tracks a running print job; while either is active, Dispose only
 * sets a flag, and teardown runs when the show ends without a task or when the task completes.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using NorraVio.Models.DocumentOutput;
using Windows.Foundation;
using Windows.Graphics.Printing;
using WinRT.Interop;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentPrintAdapter : IDisposable
{
    readonly Window _window;
    readonly IDocumentPagedPreviewService _pages;
    readonly PrintDocument _document;
    readonly PrintManager _manager;
    readonly IPrintDocumentSource _documentSource;
    /// <summary>
    /// Transparent, non-hit-testable canvas placed inside the window content, so print sheets sit
    /// in the live visual tree for layout without being seen or clicked.
    /// </summary>
    readonly Canvas _visualHost;
    /// <summary>
    /// Filled by ShowAsync with one bitmap per snapshot page, in page order.
    /// </summary>
    readonly List<BitmapImage> _pageImages = [];
    /// <summary>
    /// Rebuilt on every Paginate; index i holds print page i + 1.
    /// </summary>
    readonly List<UIElement> _printPages = [];
    PrintTask? _task;
    string _title = "NorraVio document";
    bool _disposeRequested;
    bool _disposed;
    /// <summary>
    /// Holds 0 or 1 through Interlocked. It is 1 from entry to ShowAsync until the print UI ends
    /// without a task, or until a created task completes.
    /// </summary>
    int _showing;
    public event EventHandler<string>? StatusChanged;
    public DocumentPrintAdapter(Window window, IDocumentPagedPreviewService pages)
    {
        _window = window;
        _pages = pages;
        _document = new PrintDocument();
        _visualHost = new Canvas { Opacity = 0, IsHitTestVisible = false };
        _documentSource = _document.DocumentSource;
        // Throws before any print handler is hooked if the window content is not a Panel, because
        // the hidden canvas must be added to it.
        if (window.Content is not Panel host) throw new InvalidOperationException("Printing requires a retained page visual host.");
        host.Children.Add(_visualHost);
        var windowHandle = WindowNative.GetWindowHandle(window);
        // The print manager is obtained per window through its HWND rather than from a current
        // view.
        _manager = PrintManagerInterop.GetForWindow(windowHandle);
        _manager.PrintTaskRequested += PrintTaskRequested;
        _document.Paginate += Paginate;
        _document.GetPreviewPage += GetPreviewPage;
        _document.AddPages += AddPages;
        Log("Registered HWND/document");
    }
    public async Task ShowAsync(DocumentPreviewSnapshot snapshot, string title, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        // A second call made while a show is in progress returns at once without error and leaves
        // the first one running.
        if (Interlocked.CompareExchange(ref _showing, 1, 0) != 0) return;
        try
        {
            if (!PrintManager.IsSupported()) throw new InvalidOperationException("Windows printing is not supported on this device.");
            // A blank or whitespace title keeps the previous title, which starts as "NorraVio
            // document".
            _title = string.IsNullOrWhiteSpace(title) ? _title : title;
            _pageImages.Clear();
            // Pages are rendered one after another from 1 to PageCount; a count of 0 leaves the
            // list empty, but the print UI still opens.
            for (int pageNumber = 1; pageNumber <= snapshot.PageCount; pageNumber++)
            {
                // Every page is rendered at a fixed 1600 x 2263 pixels and scaled later to the
                // printer's imageable area; the first failure aborts and leaves the earlier images
                // in the list.
                using var rendered = await _pages.RenderPageAsync(snapshot, pageNumber, new(1600, 2263), cancellationToken);
                if (!rendered.Success || rendered.Stream is null) throw new InvalidOperationException($"Could not prepare print page {pageNumber}.");
                var image = new BitmapImage();
                await image.SetSourceAsync(rendered.Stream);
                _pageImages.Add(image);
            }
            Log($"Prepared {_pageImages.Count} raster pages");
            // Dispose may have been called during the awaits above. Throwing here skips the print
            // UI; the catch clears _showing and the finally runs the deferred teardown.
            if (_disposeRequested) throw new OperationCanceledException("Print window closed during preparation.");
            // In-window print request for WinUI 3.
            bool shown = await PrintManagerInterop.ShowPrintUIForWindowAsync(WindowNative.GetWindowHandle(_window));
            Log($"ShowPrintUI returned {shown}");
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref _showing, 0);
            Log($"ShowPrintUI failed: {exception.GetType().Name}");
            throw;
        }
        finally
        {
            // If PrintTaskRequested has set _task by now, _showing stays 1 until TaskCompleted
            // clears it; otherwise the show is over here and a pending dispose runs.
            if (_task is null)
            {
                Interlocked.Exchange(ref _showing, 0);
                if (_disposeRequested) DisposeCore();
            }
        }
    }
    void PrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs args)
    {
        Log("PrintTaskRequested");
        _task = args.Request.CreatePrintTask(_title, source =>
        {
            Log("SourceRequested");
            source.SetSource(_documentSource);
            Log("Document source supplied");
        });
        // The handler detaches itself, so each task is observed only once.
        _task.Completed += TaskCompleted;
    }

    void TaskCompleted(PrintTask sender, PrintTaskCompletedEventArgs args)
    {
        Log($"Completed: {args.Completion}");
        sender.Completed -= TaskCompleted;
        // The completion may arrive off the UI thread, so the state reset, the status event and
        // the deferred dispose are queued to the window dispatcher.
        _window.DispatcherQueue.TryEnqueue(() =>
        {
            _task = null;
            Interlocked.Exchange(ref _showing, 0);
            // Failed and Canceled get their own messages; every other completion is reported as
            // submitted.
            StatusChanged?.Invoke(this, args.Completion == PrintTaskCompletion.Failed ? "Windows printing failed. See print lifecycle diagnostics." : args.Completion == PrintTaskCompletion.Canceled ? "Printing canceled." : "Document submitted to Windows printing.");
            if (_disposeRequested) DisposeCore();
        });
    }
    void Paginate(object? sender, PaginateEventArgs args)
    {
        // Marshal every rendering callback to the UI thread before touching XAML.
        if (!_window.DispatcherQueue.HasThreadAccess) { OnUi(() => Paginate(sender, args)); return; }
        Log("Paginate");
        // The first page description is used for every sheet. Example: with a 720 x 960 imageable
        // rect, a 1600 x 2263 bitmap scales by min(0.45, 0.424) = 0.424 and is drawn about 679 x
        // 960.
        var page = args.PrintTaskOptions.GetPageDescription(0);
        // Clearing both lists means a repeated pagination, such as after a settings change,
        // replaces the sheets instead of appending to them.
        _printPages.Clear();
        _visualHost.Children.Clear();
        foreach (var source in _pageImages)
        {
            var image = new Image
            {
                Source = source,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                Width = page.ImageableRect.Width,
                Height = page.ImageableRect.Height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(page.ImageableRect.X, page.ImageableRect.Y, 0, 0)
            };
            var sheet = new Grid
            {
                Width = page.PageSize.Width,
                Height = page.PageSize.Height,
                Background = new SolidColorBrush(Microsoft.UI.Colors.White)
            };
            sheet.Children.Add(image);
            // The sheet joins the hidden canvas before Measure and Arrange so its layout runs
            // inside the live tree.
            _visualHost.Children.Add(sheet);
            sheet.Measure(page.PageSize);
            sheet.Arrange(new Rect(0, 0, page.PageSize.Width, page.PageSize.Height));
            sheet.UpdateLayout();
            _printPages.Add(sheet);
        }
        _visualHost.InvalidateMeasure();
        _visualHost.UpdateLayout();
        foreach (var page0 in _printPages)
            if (page0 is FrameworkElement fe) Log($"Page layout: {fe.ActualWidth} x {fe.ActualHeight}");
        // The count is final and equals the number of prepared bitmaps.
        _document.SetPreviewPageCount(_printPages.Count, PreviewPageCountType.Final);
        Log($"PreviewPageCount supplied: {_printPages.Count}");
    }
    void GetPreviewPage(object? sender, GetPreviewPageEventArgs args)
    {
        if (!_window.DispatcherQueue.HasThreadAccess) { OnUi(() => GetPreviewPage(sender, args)); return; }
        Log($"GetPreviewPage: {args.PageNumber}");
        // Out-of-range page numbers are logged and ignored, and no preview is set for them.
        if (args.PageNumber is < 1 || args.PageNumber > _printPages.Count) { Log("Invalid preview page request"); return; }
        _document.SetPreviewPage(args.PageNumber, _printPages[args.PageNumber - 1]);
        Log($"Preview page supplied: {args.PageNumber}");
    }
    void AddPages(object? sender, AddPagesEventArgs args)
    {
        if (!_window.DispatcherQueue.HasThreadAccess) { OnUi(() => AddPages(sender, args)); return; }
        Log($"AddPages: {_printPages.Count}");
        // All current sheets are added in order, then completion is signalled.
        foreach (var page in _printPages) _document.AddPage(page);
        _document.AddPagesComplete();
        Log("AddPagesComplete");
    }
    /// <summary>
    /// Only flags the request while a show or task is active; DisposeCore then runs from
    /// ShowAsync's finally or from TaskCompleted.
    /// </summary>
    public void Dispose() { _disposeRequested = true; if (_task is not null || Volatile.Read(ref _showing) != 0) return; DisposeCore(); }
    /// <summary>
    /// Blocks the calling thread until the queued action has run on the UI thread, then rethrows
    /// any exception from it through GetResult; throws if the dispatcher refuses the work item.
    /// </summary>
    void OnUi(Action action)
    {
        // Await the UI turn.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_window.DispatcherQueue.TryEnqueue(() =>
        {
            try { action(); completion.SetResult(); }
            catch (Exception exception) { Log($"UI callback failed: {exception.GetType().Name}"); completion.SetException(exception); }
        })) throw new InvalidOperationException("Print dispatcher is unavailable.");
        completion.Task.GetAwaiter().GetResult();
    }
    void Log(string stage)
    {
        // Each stage goes both to trace output, with whether the caller is on the UI thread, and
        // to the application diagnostics channel.
        System.Diagnostics.Trace.TraceInformation("DocumentPrint: {0}; uiThread={1}", stage, _window.DispatcherQueue.HasThreadAccess);
        ApplicationLifecycleDiagnostics.Write("print-lifecycle", stage: stage);
    }
    void DisposeCore()
    {
        // Idempotent teardown: unhooks all four handlers, drops the bitmaps and sheets, and
        // removes the hidden canvas from its parent panel.
        if (_disposed) return;
        _disposed = true;
        _manager.PrintTaskRequested -= PrintTaskRequested;
        _document.Paginate -= Paginate;
        _document.GetPreviewPage -= GetPreviewPage;
        _document.AddPages -= AddPages;
        _pageImages.Clear(); _printPages.Clear();
        _visualHost.Children.Clear();
        if (_visualHost.Parent is Panel host) host.Children.Remove(_visualHost);
        Log("Disposed");
    }
}

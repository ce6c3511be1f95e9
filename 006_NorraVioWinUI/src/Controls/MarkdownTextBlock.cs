/*
 * Renders text through a local web page inside a WebView2, and falls back to a plain TextBlock
 * (read-only) or the SourceEditor TextBox (editable) whenever the web view is not ready, fails or
 * is unloaded. Every content change bumps _revision. UpdatePreview sends the text, revision and
 * edit flag to the page's renderSource script, and reveals the web view only once that exact
 * revision is acknowledged. The page posts back JSON with its revision, its height and, when
 * editable, the edited text; that text is written to ContentText under _receivingEdit so it does
 * not trigger another render. Unloading closes the web view, and a later load or resize creates a
 * new one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Controls;

public sealed class MarkdownTextBlock : UserControl
{
    /// <summary>
    /// Virtual host name mapped onto the Assets/RichContent folder; navigation and resource
    /// requests outside it are blocked below.
    /// </summary>
    private const string Host = "teacher-content.invalid";
    private WebView2? _web;
    /// <summary>
    /// _ready is set only after a successful navigation to the index page; _rendering keeps a
    /// single render loop running; _receivingEdit marks ContentText writes that came from the page;
    /// _synchronizingSource suppresses the editor's TextChanged echo.
    /// </summary>
    private bool _ready, _rendering, _receivingEdit, _synchronizingSource;
    /// <summary>
    /// _revision starts at 0, so the initial -1 always forces a first render; -1 is reused later to
    /// force a re-render of unchanged content.
    /// </summary>
    private int _revision, _renderedRevision = -1;
    private readonly Grid _host = new();
    private readonly TextBlock _fallback = new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true
    };

    public static readonly DependencyProperty ContentTextProperty =
        DependencyProperty.Register(nameof(ContentText), typeof(string), typeof(MarkdownTextBlock),
            new PropertyMetadata(string.Empty, OnContentChanged));
    public static readonly DependencyProperty IsEditableProperty =
        DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(MarkdownTextBlock),
            new PropertyMetadata(false, OnEditableChanged));

    public string ContentText { get => (string)GetValue(ContentTextProperty); set => SetValue(ContentTextProperty, value); }
    public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
    public TextBox SourceEditor { get; } = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 84, Visibility = Visibility.Collapsed };

    public MarkdownTextBlock()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _host.Children.Add(_fallback);
        _host.Children.Add(SourceEditor);
        SourceEditor.TextChanged += (_, _) =>
        {
            // OnContentChanged sets the editor text with _synchronizingSource raised, so only real
            // user typing flows back into ContentText.
            if (!_synchronizingSource && SourceEditor.Text != ContentText) ContentText = SourceEditor.Text;
        };
        Content = _host;
        Loaded += OnLoaded;
        // Bumping the revision makes late messages and script results from the old page stale, and
        // clearing _web before Close makes every handler's "_web != web" check bail out.
        Unloaded += (_, _) =>
        {
            _ready = false;
            _revision++;
            WebView2? web = _web;
            _web = null;
            if (web is not null) { _host.Children.Remove(web); web.Close(); }
            ShowSourceFallback();
        };
        // After an unload, a nonzero resize of a still-loaded control builds a new web view;
        // otherwise UpdatePreview does work only if a revision is still pending.
        SizeChanged += (_, e) => { if (e.NewSize.Width > 0 && e.NewSize.Height > 0) { if (_web is null && IsLoaded) OnLoaded(this, new()); else UpdatePreview(); } };
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        MarkdownTextBlock owner = (MarkdownTextBlock)d;
        owner._fallback.Text = e.NewValue as string ?? string.Empty;
        owner._synchronizingSource = true;
        try { if (owner.SourceEditor.Text != owner._fallback.Text) owner.SourceEditor.Text = owner._fallback.Text; }
        finally { owner._synchronizingSource = false; }
        // Text that came from the page is already shown there, so no new revision or re-render is
        // started; the fallback and editor were still synced above.
        if (owner._receivingEdit) return;
        owner._revision++;
        owner.ShowSourceFallback();
        // The web view stays hidden until the new revision is acknowledged, so stale HTML is never
        // shown next to new text.
        if (owner._web is not null) owner._web.Opacity = 0;
        owner.UpdatePreview();
    }

    private static void OnEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        MarkdownTextBlock owner = (MarkdownTextBlock)d;
        owner.ShowSourceFallback();
        // Forces a render with the new edit flag even when the content is unchanged.
        owner._renderedRevision = -1;
        owner.UpdatePreview();
    }

    private void ShowSourceFallback()
    {
        _fallback.Visibility = IsEditable ? Visibility.Collapsed : Visibility.Visible;
        SourceEditor.Visibility = IsEditable ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Only one web view exists at a time; a repeated Loaded is ignored.
        if (_web is not null) return;
        WebView2 web = new()
        {
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DefaultBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0)
        };
        _web = web;
        try
        {
            web.Opacity = 0;
            _host.Children.Add(web);
            await web.EnsureCoreWebView2Async();
            // The control may have been unloaded or reloaded during the await, so a web view that
            // is no longer current is abandoned.
            if (_web != web) return;
            CoreWebView2 core = web.CoreWebView2;
            // The handler marshals onto the UI thread through the dispatcher before touching
            // controls.
            core.ProcessFailed += (_, e) => DispatcherQueue.TryEnqueue(() =>
            {
                if (_web != web) return;
                Trace.TraceWarning("RichContent process failed: {0}", e.ProcessFailedKind);
                ShowFailure(web, $"process-{e.ProcessFailedKind}");
            });
            core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "Assets", "RichContent"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            // Only the exact index page may load; link clicks and other navigations are cancelled,
            // and new windows are swallowed.
            core.NavigationStarting += (_, e) => { if (e.Uri != $"https://{Host}/index.html") e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // Any request not under the virtual host gets a 403 response instead of reaching
                // the network.
                if (!e.Request.Uri.StartsWith($"https://{Host}/", StringComparison.Ordinal))
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Offline preview", "");
            };
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(e.TryGetWebMessageAsString());
                    // Messages from a replaced view, another origin or an older revision are
                    // dropped; for example revision 3 arriving while _revision is 4 is ignored.
                    if (_web != web || e.Source != $"https://{Host}/index.html" || document.RootElement.GetProperty("revision").GetInt32() != _revision) return;
                    if (IsEditable && document.RootElement.TryGetProperty("text", out JsonElement text))
                    {
                        _receivingEdit = true;
                        try { ContentText = text.GetString() ?? string.Empty; }
                        finally { _receivingEdit = false; }
                    }
                    // Height is clamped to 32..12000, so a reported 20 becomes 32; changes of 1
                    // pixel or less leave the height as it is.
                    double height = Math.Clamp(document.RootElement.GetProperty("height").GetDouble(), 32, 12000);
                    if (Math.Abs(web.Height - height) > 1) web.Height = height;
                }
                catch (Exception) { }
            };
            core.NavigationCompleted += (_, e) =>
            {
                if (_web != web) return;
                if (!e.IsSuccess)
                {
                    ShowFailure(web, $"navigation-{e.WebErrorStatus}");
                    return;
                }
                _ready = true;
                // A fresh page has nothing mounted, so the current revision is rendered again.
                _renderedRevision = -1;
                UpdatePreview();
            };
            core.Navigate($"https://{Host}/index.html");
            // If no successful NavigationCompleted arrived within 15 seconds, the source fallback
            // is shown.
            await Task.Delay(TimeSpan.FromSeconds(15));
            if (_web == web && !_ready) ShowFailure(web, "navigation-timeout");
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("RichContent preview unavailable: {0}", exception.GetType().Name);
            ShowFailure(web, exception.GetType().Name);
        }
    }

    private async void UpdatePreview()
    {
        // Returns when not ready, when a loop is already running, or when nothing new needs
        // rendering.
        if (!_ready || _web is null || _rendering || _renderedRevision == _revision) return;
        _rendering = true;
        WebView2 web = _web;
        try
        {
            // Content can change while the script runs. If revision 2 is in flight and the text
            // moves to 3, the result for 2 is ignored and the loop renders 3.
            while (_web == web && _ready && _renderedRevision != _revision)
            {
                int revision = _revision;
            try
            {
                // Arguments are JSON-serialized so they embed as JavaScript literals;
                // ExecuteScriptAsync returns the JSON form of the result, hence the comparison
                // with "true".
                string result = await web.ExecuteScriptAsync($"renderSource({JsonSerializer.Serialize(ContentText ?? string.Empty)}, {revision}, {JsonSerializer.Serialize(IsEditable)})");
                if (_web != web) return;
                if (revision == _revision)
                {
                    if (result != "true") { ShowFailure(web, "renderer-did-not-acknowledge"); return; }
                    // Render failure must never discard the source. The first frame can
                    // arrive slightly after renderSource returns, so the native layer is
                    // only allowed to reveal HTML after that exact revision has mounted.
                    _renderedRevision = revision;
                    web.Opacity = 1;
                    _fallback.Visibility = Visibility.Collapsed;
                    SourceEditor.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exception)
            {
                ShowFailure(web, $"render-{exception.GetType().Name}");
                return;
            }
            }
        }
        finally
        {
            _rendering = false;
            // If the web view was replaced while this loop ran and the new one is ready, a render
            // is started for it.
            if (_web != web && _ready) UpdatePreview();
        }
    }

    private void ShowFailure(WebView2 web, string reason)
    {
        // Failures reported by a replaced web view are ignored.
        if (_web != web) return;
        // Clearing _ready stops UpdatePreview until a later navigation succeeds.
        _ready = false;
        web.Opacity = 0;
        ShowSourceFallback();
        ApplicationLifecycleDiagnostics.Write("rich-content-fallback", reason: reason);
    }

}

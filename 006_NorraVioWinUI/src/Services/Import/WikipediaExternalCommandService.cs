/*
 * Backs two user-facing Wikipedia source commands: copying a saved item's attribution text to the
 * clipboard, and opening the original article in the system browser. Both commands re-read
 * provenance from the item's metadata. When data is missing or the action cannot run, they return
 * false rather than throwing.
 */
namespace NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.Repositories;

/// <summary>
/// Only absolute http or https URIs are handed to the shell. Any other scheme, a relative URI or an
/// exception during launch yields false.
/// </summary>
public sealed class ExternalUriLauncher : IExternalUriLauncher { public Task<bool> LaunchAsync(Uri uri) { if (uri is null || !uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return Task.FromResult(false); try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return Task.FromResult(true); } catch { return Task.FromResult(false); } } }
public sealed class ClipboardService : IClipboardService { private readonly ClipboardExportService _clipboard; public ClipboardService(ClipboardExportService clipboard) { _clipboard = clipboard; } public Task<bool> SetTextAsync(string text) => Task.FromResult(_clipboard.CopyText(text, out _)); }
public sealed class WikipediaSourceCommands
{
    private readonly IClipboardService _clipboard; private readonly IExternalUriLauncher _launcher;
    public WikipediaSourceCommands(IClipboardService clipboard, IExternalUriLauncher launcher) { _clipboard = clipboard; _launcher = launcher; }
    public Task<bool> CopyAttributionAsync(ContextItem item) { var source = WikipediaSourceInformationReader.Read(item.MetadataJson); return source.IsWikipedia && !string.IsNullOrWhiteSpace(source.Attribution) ? _clipboard.SetTextAsync(source.Attribution!) : Task.FromResult(false); }
    /// <summary>
    /// The link is rebuilt from the catalogue host and the page key, not taken from the stored
    /// canonical URL.
    /// </summary>
    public Task<bool> OpenOriginalAsync(ContextItem item) => WikipediaOriginalUri.TryCreate(WikipediaSourceInformationReader.Read(item.MetadataJson), out var uri) ? _launcher.LaunchAsync(uri!) : Task.FromResult(false);
}

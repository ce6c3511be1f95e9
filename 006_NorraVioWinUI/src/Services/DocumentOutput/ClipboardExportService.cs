/*
 * Copies text to the Windows clipboard as plain text and HTML. When the provenance service reports
 * that marking was applied, it also adds a custom provenance JSON format, and it logs a provenance
 * event for every attempt. CopyText resolves provenance, builds marked content through
 * BuildContent, fills a DataPackage and sets it on the clipboard. Failures come back through the
 * out error message instead of as exceptions.
 */
using Windows.ApplicationModel.DataTransfer;
using NorraVio.WinUI.Services.Provenance;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class ClipboardExportService
{
    private readonly IAiContentProvenanceService _provenance;
    /// <summary>
    /// Without an injected service, falls back to an AiContentProvenanceService built with null.
    /// </summary>
    public ClipboardExportService(IAiContentProvenanceService? provenance = null) => _provenance = provenance ?? new AiContentProvenanceService(null);

    public AiClipboardContent BuildContent(string text, AiContentProvenance? provenance = null, string? language = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        var resolved = _provenance.ResolveProvenance(provenance, "Text");
        return _provenance.ApplyClipboardMarking(text.Trim(), resolved, language);
    }

    public bool CopyText(string text, out string? error) => CopyText(text, null, out error);
    public bool CopyText(string text, AiContentProvenance? provenance, out string? error, string? language = null)
    {
        error = null;
        // Checked here so that blank input yields a message rather than the ArgumentException that
        // BuildContent would throw.
        if (string.IsNullOrWhiteSpace(text)) { error = "There is no content to copy yet."; return false; }
        var resolved = _provenance.ResolveProvenance(provenance, "Text");
        try
        {
            var content = BuildContent(text, resolved, language);
            var package = new DataPackage();
            package.SetText(content.PlainText);
            package.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(content.Html));
            // MetadataJson is dereferenced with the null-forgiving operator only on this branch,
            // where marking was applied.
            if (content.MarkingApplied)
                package.SetData("application/vnd.solderenassistant.provenance+json", content.MetadataJson!);
            Clipboard.SetContent(package);
            // Not awaited, so the copy returns at once; RecordAsync swallows its own failures, so
            // logging never changes the result.
            _ = RecordAsync(resolved, content.MarkingApplied, null);
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not its message.
            _ = RecordAsync(resolved, false, exception.GetType().Name);
            error = "Could not copy to clipboard.";
            return false;
        }
    }

    private async Task RecordAsync(AiContentProvenance value, bool applied, string? failure)
    {
        try
        {
            await _provenance.RecordProvenanceEventAsync(new AiProvenanceEvent
            {
                GenerationId = value.GenerationId,
                ContentOrigin = value.Origin,
                ContentType = value.ContentType,
                Capability = value.SourceCapability,
                ExportMethod = "Clipboard",
                MarkingMethod = applied ? "Plain text + HTML + custom metadata" : "None",
                MarkingApplied = applied,
                FailureReason = failure
            });
        }
        catch { }
    }
}

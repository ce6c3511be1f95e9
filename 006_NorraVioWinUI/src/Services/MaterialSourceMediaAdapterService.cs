/*
 * Works out which viewer controls suit a context item from its audio classification, MIME type,
 * file extension and text fields, and packs the results into one capabilities record.
 */
using System.IO;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;

namespace NorraVio.WinUI.Services;

public sealed record MaterialSourceMediaCapabilities(
    bool CanShowOriginal,
    bool CanShowTranscript,
    bool CanEditText,
    bool CanAcceptOrReject,
    bool HasImageControls,
    bool HasAudioControls,
    bool HasPageNavigation,
    bool SupportsSegments);

public sealed class MaterialSourceMediaAdapterService : IMaterialSourceMediaAdapterService
{
    public MaterialSourceMediaCapabilities GetCapabilities(ContextItem? item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // DisplayName supplies the extension only when FilePath is null, and lowercasing lets
        // ".PDF" match ".pdf".
        var extension = Path.GetExtension(item.FilePath ?? item.DisplayName).ToLowerInvariant();
        var isAudio = ContextItemMediaKindResolver.IsAudioContextItem(item);
        // Audio takes precedence over image: an item that the resolver treats as audio never gets
        // image controls, even with an image MIME type.
        var image = !isAudio && (item.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true || extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif");
        var pdf = extension == ".pdf" || item.MimeType?.Equals("application/pdf", StringComparison.OrdinalIgnoreCase) == true;
        var editableText = item.SourceKind == ContextSourceKind.Note || extension is ".txt" or ".rtf" or ".doc" or ".htm" or ".md" or ".docx" or ".html";
        // Example: a PDF with a file path and no transcript can show its original and transcript
        // views and has page navigation and segments, but it cannot be edited, accepted or
        // rejected.
        return new MaterialSourceMediaCapabilities(
            !string.IsNullOrWhiteSpace(item.FilePath) || !string.IsNullOrWhiteSpace(item.ExtractedText),
            !string.IsNullOrWhiteSpace(item.TranscriptText) || pdf || image || isAudio,
            editableText || !string.IsNullOrWhiteSpace(item.TranscriptText),
            !string.IsNullOrWhiteSpace(item.TranscriptText),
            image,
            isAudio,
            pdf,
            image || pdf);
    }
}

/*
 * Declares a text extraction provider that reports, from source kind, MIME type and file name,
 * whether it can extract, then extracts text for a job asynchronously.
 */
using NorraVio.Models.TextExtraction;

namespace NorraVio.WinUI.Services.TextExtraction;

public interface ITextExtractionProvider
{
    string ProviderName { get; }
    bool CanExtract(string sourceKind, string mimeType, string fileName);
    Task<ExtractedTextResult> ExtractAsync(TextExtractionJob job, CancellationToken cancellationToken = default);
}

/*
 * Accepts .txt, .md and .csv paths and reads each file as a whole string. Files over 2 MiB, and
 * files that decode to text containing NUL characters, are refused, and each problem is recorded
 * as a warning rather than thrown.
 */
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>Bounded local-file text ingestion for common plain-text source material.</summary>
public sealed class PlainTextExtractionService : ITextExtractionService
{
    public bool CanExtract(string filePath)
    {
        try
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension is ".txt" or ".md" or ".csv";
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public async Task<ImportedResourceExtraction> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var extraction = new ImportedResourceExtraction { Method = "PlainText", IsAiGenerated = false };
        var metadata = new FileInfo(filePath);
        // 2 * 1024 * 1024 is 2,097,152 bytes. A larger file is never read, and the extraction
        // returns with no text.
        if (metadata.Length > 2 * 1024 * 1024)
        {
            extraction.Warnings.Add("The text file exceeds the 2 MiB import limit. Split it into smaller source files.");
            return extraction;
        }

        string text;
        try
        {
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting them, which
            // sends the file to a second read as Latin-1. Latin-1 maps every byte, so that read
            // cannot fail on decoding.
            text = await File.ReadAllTextAsync(filePath, new UTF8Encoding(false, true), cancellationToken);
        }
        catch (DecoderFallbackException)
        {
            text = await File.ReadAllTextAsync(filePath, Encoding.Latin1, cancellationToken);
            extraction.Warnings.Add("The file is not valid UTF-8. It was decoded as Latin-1; review special characters before use.");
        }

        // NUL characters mark binary data. The text is dropped even when the Latin-1 warning has
        // already been added.
        if (text.Contains('\0'))
        {
            extraction.Warnings.Add("The file contains binary or unsupported text encoding data. Save it as UTF-8 text and import again.");
            return extraction;
        }

        extraction.ResultText = text;
        if (string.IsNullOrWhiteSpace(text))
            extraction.Warnings.Add("The file did not contain readable text.");
        return extraction;
    }
}

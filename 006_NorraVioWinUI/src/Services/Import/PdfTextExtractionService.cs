using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Adapts shared PDF-page inspection results into the existing
/// imported-resource extraction contract. It never renders pages or performs OCR.
/// </summary>
public sealed class PdfTextExtractionService : ITextExtractionService
{
    public const string LayoutWarning = "PDF text extraction does not preserve full page layout.";
    public const string NoSelectableTextWarning = "No selectable PDF text was found. This file may be scanned or image-only; use local scanned-page processing.";
    public const string SomePagesNeedOcrWarning = "Some PDF pages contain image-only content; local scanned-page processing can add reviewed AI text.";
    public const string UnreadablePdfWarning = "The PDF could not be read. It may be encrypted, protected, malformed, or unsupported.";

    private readonly IPdfPageInspectionService _inspectionService;

    public PdfTextExtractionService(IPdfPageInspectionService inspectionService)
    {
        _inspectionService = inspectionService;
    }

    public bool CanExtract(string filePath)
    {
        try
        {
            return string.Equals(
                Path.GetExtension(filePath),
                ".pdf",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cancellation before the start throws synchronously instead of coming back as a faulted task.
    /// </summary>
    public Task<ImportedResourceExtraction> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ExtractCoreAsync(filePath, cancellationToken);
    }

    private async Task<ImportedResourceExtraction> ExtractCoreAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        var extraction = new ImportedResourceExtraction
        {
            Method = "PdfText",
            IsAiGenerated = false
        };

        try
        {
            // A failed inspection keeps its own message as the warning; the empty-result rule at
            // the end still adds the no-text warning.
            var inspection = await _inspectionService.InspectAsync(filePath, cancellationToken);
            if (!inspection.Success)
            {
                extraction.Warnings.Add(inspection.Message);
                return extraction;
            }

            // Every page with selectable text is kept, so multi-page PDFs are
            // not truncated. Layout reflow is still disclosed explicitly.
            var extractedText = new StringBuilder();
            var pagesWithReadableText = 0;
            foreach (var page in inspection.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pageText = page.SelectableText;
                if (string.IsNullOrWhiteSpace(pageText))
                {
                    continue;
                }

                if (extractedText.Length > 0)
                    extractedText.AppendLine().AppendLine();
                pagesWithReadableText++;
                // Page markers use the PDF's own page numbers, so skipped image-only pages leave
                // gaps such as [Page 1] followed by [Page 3].
                extractedText.AppendLine($"[Page {page.PageNumber}]");
                extractedText.Append(pageText);
            }

            extraction.ResultText = extractedText.ToString().Trim();
            extraction.Warnings.Add(LayoutWarning);

            if (inspection.PageCount == 0 || pagesWithReadableText == 0)
            {
                extraction.Warnings.Add(NoSelectableTextWarning);
            }
            else if (inspection.RequiresVision)
            {
                // A mixed PDF has selectable text and still needs the separate
                // local scanned-page path for image-only pages.
                extraction.Warnings.Add(SomePagesNeedOcrWarning);
            }
        }
        catch (OperationCanceledException)
        {
            // Real cancellation must propagate unchanged rather than being
            // reported as an unreadable document.
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            extraction.Warnings.Add("Access to this PDF was denied.");
        }
        catch (IOException)
        {
            extraction.Warnings.Add(UnreadablePdfWarning);
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Encrypted, corrupt and otherwise unopenable files surface here as
            // ordinary format exceptions. They are reported as unreadable
            // without claiming the file is necessarily encrypted.
            extraction.Warnings.Add(UnreadablePdfWarning);
        }
        catch (Exception)
        {
            extraction.Warnings.Add(UnreadablePdfWarning);
        }

        // This runs after every catch except cancellation, so an unreadable PDF reports both the
        // read failure and the no-text warning.
        if (string.IsNullOrWhiteSpace(extraction.ResultText) &&
            !extraction.Warnings.Contains(NoSelectableTextWarning, StringComparer.Ordinal))
        {
            // An empty result always states that no selectable text was found.
            extraction.Warnings.Add(NoSelectableTextWarning);
        }

        return extraction;
    }

    // Normalise line endings, collapse whitespace within each line and
    // collapse runs of blank lines into a single blank line.
    internal static string NormalizePageText(string text)
    {
        // Leading blank lines are dropped because previousWasBlank starts as true, and runs of
        // blank lines collapse to one. For example, "a\r\n\r\n\r\nb" becomes "a", a blank line,
        // then "b".
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var lines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Join(" ", line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).Trim())
            .ToList();

        var builder = new StringBuilder();
        var previousWasBlank = true;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (previousWasBlank) continue;
                builder.AppendLine();
                previousWasBlank = true;
            }
            else
            {
                builder.AppendLine(line);
                previousWasBlank = false;
            }
        }
        return builder.ToString().Trim();
    }
}

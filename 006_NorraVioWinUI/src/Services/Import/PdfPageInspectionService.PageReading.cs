using NorraVio.Models.PdfProcessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace NorraVio.WinUI.Services.Import;

public sealed partial class PdfPageInspectionService
{
    /// <summary>
    /// Pages are numbered from 1. A page that cannot be read is kept as InspectionFailed so the
    /// other pages stay usable; a document that cannot be opened fails as a whole.
    /// </summary>
    private static PdfDocumentInspection InspectCore(string filePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Failed("PdfInspection.SourceMissing", "The PDF file could not be found.");
        }

        try
        {
            using var document = PdfDocument.Open(filePath);
            var pages = new List<PdfPageInspection>();
            for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pages.Add(InspectPage(document, pageNumber));
            }

            return new PdfDocumentInspection
            {
                Success = true,
                Pages = pages
            };
        }
        catch (PdfDocumentEncryptedException)
        {
            return Failed("PdfInspection.Encrypted", "The PDF is password protected and cannot be read.");
        }
        catch (Exception exception) when (exception is PdfDocumentFormatException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return Failed("PdfInspection.Unreadable", "The PDF could not be read.");
        }
    }

    private static PdfPageInspection InspectPage(PdfDocument document, int pageNumber)
    {
        try
        {
            var page = document.GetPage(pageNumber);
            var text = page.Text ?? string.Empty;
            var imageCount = page.GetImages().Count();
            var hasText = !string.IsNullOrWhiteSpace(text);
            var kind = hasText && imageCount > 0
                ? PdfPageContentKind.Mixed
                : hasText
                    ? PdfPageContentKind.SelectableText
                    : imageCount > 0 ? PdfPageContentKind.ImageOnly : PdfPageContentKind.Unsupported;
            return new PdfPageInspection
            {
                PageNumber = pageNumber,
                SelectableText = text,
                SelectableTextCharacters = text.Length,
                ImageCount = imageCount,
                ContentKind = kind,
                WidthPoints = page.Width,
                HeightPoints = page.Height,
                WarningCode = kind == PdfPageContentKind.Unsupported ? "PdfInspection.PageEmpty" : string.Empty,
                SafeMessage = kind == PdfPageContentKind.Unsupported ? "The page has no readable text or images." : string.Empty
            };
        }
        catch (Exception exception) when (exception is PdfDocumentFormatException or InvalidOperationException or ArgumentException or IOException)
        {
            return new PdfPageInspection
            {
                PageNumber = pageNumber,
                ContentKind = PdfPageContentKind.InspectionFailed,
                WarningCode = "PdfInspection.PageFailed",
                SafeMessage = "The page could not be read."
            };
        }
    }
}

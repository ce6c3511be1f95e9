/*
 * Asynchronously inspects the PDF at a file path and returns a document inspection.
 */
using NorraVio.Models.PdfProcessing;

namespace NorraVio.WinUI.Services.Import;

public interface IPdfPageInspectionService
{
    Task<PdfDocumentInspection> InspectAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}

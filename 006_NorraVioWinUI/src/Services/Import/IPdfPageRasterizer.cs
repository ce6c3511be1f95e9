/*
 * Rasterizes a PDF file according to the given options, asynchronously.
 */
using NorraVio.Models.PdfProcessing;

namespace NorraVio.WinUI.Services.Import;

public interface IPdfPageRasterizer
{
    Task<PdfRasterizationResult> RasterizeAsync(
        string filePath,
        PdfRasterizationOptions options,
        CancellationToken cancellationToken = default);
}

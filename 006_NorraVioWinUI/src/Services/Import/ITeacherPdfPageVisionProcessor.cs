/*
 * Processes one rasterized PDF page, together with its resource id and source title, into a vision
 * result, asynchronously.
 */
using NorraVio.Models.PdfProcessing;

namespace NorraVio.WinUI.Services.Import;

public interface ITeacherPdfPageVisionProcessor
{
    Task<TeacherPdfPageVisionResult> ProcessAsync(
        string resourceId,
        string sourceTitle,
        PdfRasterizedPage page,
        CancellationToken cancellationToken = default);
}

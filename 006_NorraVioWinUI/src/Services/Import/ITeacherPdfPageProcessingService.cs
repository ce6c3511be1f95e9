/*
 * Processes an imported PDF resource per request and can report PdfPageProcessingProgress through
 * IProgress. Progress and cancellation may both be omitted.
 */
using NorraVio.Models.PdfProcessing;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface ITeacherPdfPageProcessingService
{
    Task<TeacherPdfProcessingResult> ProcessAsync(
        ImportedResource resource,
        TeacherPdfProcessingRequest request,
        IProgress<PdfPageProcessingProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

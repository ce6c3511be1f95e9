/*
 * Exposes the PDF processing contract through two services: inspection runs on the injected
 * inspection service, and processing is handed whole to the page processing service. A resource
 * without a usable path gets a failed inspection answer built here, so the inspection service is
 * not called.
 */
using NorraVio.Models.PdfProcessing;
using NorraVio.WinUI.Models;
using System.Threading;

namespace NorraVio.WinUI.Services.Import;

public sealed class TeacherPdfIntakeCoordinator : ITeacherPdfPageProcessingService
{
    private readonly IPdfPageInspectionService _inspectionService;
    private readonly TeacherPdfPageProcessingService _processingService;

    public TeacherPdfIntakeCoordinator(
        IPdfPageInspectionService inspectionService,
        TeacherPdfPageProcessingService processingService)
    {
        _inspectionService = inspectionService;
        _processingService = processingService;
    }

    public Task<PdfDocumentInspection> InspectAsync(
        ImportedResource resource,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resource);

        // A null, empty or whitespace path yields a completed task whose inspection carries only
        // an error code and message. Nothing is thrown and the inspection service is not reached.
        return string.IsNullOrWhiteSpace(resource.OriginalFilePath)
            ? Task.FromResult(new PdfDocumentInspection
            {
                ErrorCode = "PdfPathMissing",
                Message = "The PDF path is missing."
            })
            : _inspectionService.InspectAsync(resource.OriginalFilePath, cancellationToken);
    }

    public Task<TeacherPdfProcessingResult> ProcessAsync(
        ImportedResource resource,
        TeacherPdfProcessingRequest request,
        IProgress<PdfPageProcessingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Every check, including the student work block and path validation, happens inside the
        // processing service.
        return _processingService.ProcessAsync(resource, request, progress, cancellationToken);
    }
}

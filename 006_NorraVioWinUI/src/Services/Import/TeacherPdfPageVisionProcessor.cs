/*
 * Transcribes one rasterized PDF page by wrapping its image file as a per-page image resource of
 * teacher material. It asks the media transcription service for strict, AI-marked text-only
 * transcription and reports success only when text comes back. A page without a usable image skips
 * the transcription service and returns just a warning.
 */
using NorraVio.Models.PdfProcessing;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class TeacherPdfPageVisionProcessor : ITeacherPdfPageVisionProcessor
{
    private readonly ITeacherContextMediaTranscriptionService _mediaTranscriptionService;

    public TeacherPdfPageVisionProcessor(ITeacherContextMediaTranscriptionService mediaTranscriptionService)
    {
        _mediaTranscriptionService = mediaTranscriptionService;
    }

    public async Task<TeacherPdfPageVisionResult> ProcessAsync(
        string resourceId,
        string sourceTitle,
        PdfRasterizedPage page,
        CancellationToken cancellationToken = default)
    {
        // A failed render or a missing image path returns Success left at its default, with the
        // page's own warning or a generic one.
        if (!page.Success || string.IsNullOrWhiteSpace(page.ImagePath))
        {
            return new TeacherPdfPageVisionResult
            {
                Warnings = [string.IsNullOrWhiteSpace(page.Warning)
                    ? "PDF page image is unavailable."
                    : page.Warning]
            };
        }

        // The page resource id is derived from the source id, so resource "r1", page 3 becomes
        // "r1-page-3". It is classed as Source teacher material so the transcription service
        // treats it as an ordinary image.
        var importedPage = new ImportedResource
        {
            Id = $"{resourceId}-page-{page.PageNumber}",
            Title = $"{sourceTitle} — page {page.PageNumber}",
            OriginalFileName = Path.GetFileName(page.ImagePath),
            OriginalFilePath = page.ImagePath,
            Kind = ImportedResourceKind.Image,
            Type = ImportedResourceType.Source,
            Placement = ImportedResourcePlacement.Workspace,
            Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
            Status = ImportedResourceStatus.Imported
        };

        // The checked casts throw OverflowException when a pixel dimension is negative, rather
        // than wrapping to a huge unsigned size.
        var transcription = await _mediaTranscriptionService.TranscribeAsync(
            importedPage,
            new TeacherContextMediaTranscriptionRequest
            {
                Mode = TeacherContextImageProcessingMode.TranscribeText,
                Method = "TeacherContextScannedPdfPageTranscription",
                IncludeDetectedText = true,
                IncludeVisualDescription = false,
                MarkAsAiGenerated = true,
                StrictVisualTranscription = true,
                ImagePixelWidth = checked((uint)page.PixelWidth),
                ImagePixelHeight = checked((uint)page.PixelHeight),
                ReviewWarning = $"PDF page {page.PageNumber} was transcribed by AI and requires teacher review."
            },
            cancellationToken);

        // Success rests only on non-blank result text. The transcription warnings are passed
        // through unchanged for the caller to merge.
        return new TeacherPdfPageVisionResult
        {
            Success = !string.IsNullOrWhiteSpace(transcription.ResultText),
            Text = transcription.ResultText,
            Warnings = transcription.Warnings
        };
    }
}

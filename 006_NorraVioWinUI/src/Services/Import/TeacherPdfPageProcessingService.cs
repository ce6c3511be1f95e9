/*
 * Turns a teacher PDF into one merged transcript. It first refuses student work or sensitive
 * resources, then inspects the document and validates the page selection. Next it rasterizes only
 * the selected scanned or mixed pages in one batch and sends each rendered page to the vision
 * processor. Finally it merges selectable text, AI transcripts and earlier reviewed text page by
 * page. Progress is reported per selected page, and the overall outcome follows from whether any
 * text survived and how many vision pages failed.
 */
using NorraVio.Models.PdfProcessing;
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class TeacherPdfPageProcessingService : ITeacherPdfPageProcessingService
{
    private readonly IPdfPageInspectionService _inspectionService;
    private readonly IPdfPageRasterizer _rasterizer;
    private readonly ITeacherPdfPageVisionProcessor _visionProcessor;

    public TeacherPdfPageProcessingService(
        IPdfPageInspectionService inspectionService,
        IPdfPageRasterizer rasterizer,
        ITeacherPdfPageVisionProcessor visionProcessor)
    {
        _inspectionService = inspectionService;
        _rasterizer = rasterizer;
        _visionProcessor = visionProcessor;
    }

    public async Task<TeacherPdfProcessingResult> ProcessAsync(
        ImportedResource resource,
        TeacherPdfProcessingRequest request,
        IProgress<PdfPageProcessingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(request);

        // This block is checked before the path or the document is touched. A resource that is
        // student work, or is marked Sensitive or Confidential, returns a blocked result, and
        // nothing is inspected or sent to the vision processor.
        if (resource.Type == ImportedResourceType.StudentWork ||
            resource.Sensitivity is ImportedResourceSensitivity.Sensitive or ImportedResourceSensitivity.Confidential)
        {
            return new TeacherPdfProcessingResult
            {
                BlockedForStudentWork = true,
                ErrorCode = "StudentWorkOutsideTeacherContext",
                Message = "Student Work PDFs remain outside ordinary teacher Context processing."
            };
        }

        if (string.IsNullOrWhiteSpace(resource.OriginalFilePath))
        {
            return Failed("PdfIntake.SourceMissing", "The PDF path is missing.");
        }

        // An unsuccessful inspection is passed on with its own error code and message, so the
        // caller sees the inspection's failure reason.
        var inspection = await _inspectionService.InspectAsync(resource.OriginalFilePath, cancellationToken);
        if (!inspection.Success)
        {
            return Failed(inspection.ErrorCode, inspection.Message);
        }

        // An empty selection means every inspected page. A HashSet collapses duplicates, so a
        // selection of 2, 2, 3 counts as two pages for progress.
        var selected = request.SelectedPageNumbers.Count == 0
            ? inspection.Pages.Select(page => page.PageNumber).ToHashSet()
            : request.SelectedPageNumbers.ToHashSet();
        // Each selected number must lie in 1..PageCount. For a 5-page PDF, a selection containing
        // 0 or 6 fails the whole request before any rasterization.
        if (selected.Any(number => number < 1 || number > inspection.PageCount))
        {
            return Failed("PdfIntake.PageSelectionInvalid", "A selected PDF page is outside the document range.");
        }
        // Pages with only selectable text need no image. Only selected Scanned or Mixed pages go
        // to the rasterizer, in a single call.
        var rasterTargets = inspection.Pages
            .Where(page => selected.Contains(page.PageNumber))
            .Where(page => page.ContentKind is PdfPageContentKind.Scanned or PdfPageContentKind.Mixed)
            .Select(page => page.PageNumber)
            .ToList();
        PdfRasterizationResult? rasterization = null;
        if (rasterTargets.Count > 0)
        {
            rasterization = await _rasterizer.RasterizeAsync(
                resource.OriginalFilePath,
                new PdfRasterizationOptions
                {
                    PageNumbers = rasterTargets,
                    Dpi = request.Dpi,
                    CacheDirectory = request.CacheDirectory,
                    ForceRefreshPageNumbers = request.ForceRefreshPageNumbers
                },
                cancellationToken);
        }
        // ToDictionary requires unique page numbers from the rasterizer and throws on a repeat.
        // When nothing was rasterized, the empty dictionary makes every lookup miss.
        var rasterPages = rasterization?.Pages.ToDictionary(page => page.PageNumber)
            ?? new Dictionary<int, PdfRasterizedPage>();
        var pageResults = new List<TeacherPdfPageProcessingResult>();
        var completedSelectedPages = 0;
        var failedVisionPages = 0;
        foreach (var page in inspection.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var wasSelected = selected.Contains(page.PageNumber);
            var warnings = new List<string>();
            var transcript = string.Empty;
            // Trimmed earlier reviewed text for this page. It is kept in the result only when
            // vision does not produce a new transcript in this run, and that includes unselected
            // pages.
            var existingReviewedText = request.ExistingReviewedPageText
                .TryGetValue(page.PageNumber, out var existing)
                ? existing?.Trim() ?? string.Empty
                : string.Empty;
            var visionAttempted = false;
            var visionSucceeded = false;
            if (wasSelected && page.ContentKind is PdfPageContentKind.Scanned or PdfPageContentKind.Mixed)
            {
                visionAttempted = true;
                // The total is the count of all selected pages, including text-only ones. With
                // pages 1 to 3 selected and only page 2 scanned, this reports 1 of 3 for page 2.
                progress?.Report(new PdfPageProcessingProgress(
                    completedSelectedPages,
                    selected.Count,
                    page.PageNumber,
                    "Processing page"));
                if (!rasterPages.TryGetValue(page.PageNumber, out var rasterPage) || !rasterPage.Success)
                {
                    // When the dictionary lookup misses, rasterPage is null, so the generic
                    // warning is used. A page that was rendered but failed supplies its own
                    // warning.
                    warnings.Add(rasterPage?.Warning ?? "PDF page rasterization failed.");
                    failedVisionPages++;
                }
                else
                {
                    var result = await _visionProcessor.ProcessAsync(
                        resource.Id,
                        resource.Title,
                        rasterPage,
                        cancellationToken);
                    warnings.AddRange(result.Warnings);
                    // A reported success with blank text still counts as a failed vision page, so
                    // the page contributes no AI transcript.
                    if (result.Success && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        transcript = result.Text.Trim();
                        visionSucceeded = true;
                    }
                    else
                    {
                        failedVisionPages++;
                    }
                }
            }
            // Every selected page advances the completed count, whether or not vision ran.
            if (wasSelected)
            {
                completedSelectedPages++;
                progress?.Report(new PdfPageProcessingProgress(
                    completedSelectedPages,
                    selected.Count,
                    page.PageNumber,
                    "Saving page"));
            }
            // RequiresTeacherReview is true exactly when new AI text was produced.
            pageResults.Add(new TeacherPdfPageProcessingResult
            {
                PageNumber = page.PageNumber,
                ContentKind = page.ContentKind,
                DeterministicText = page.SelectableText,
                AiGeneratedText = transcript,
                PreservedReviewedText = visionSucceeded ? string.Empty : existingReviewedText,
                VisionAttempted = visionAttempted,
                VisionSucceeded = visionSucceeded,
                RequiresTeacherReview = visionSucceeded,
                Warnings = warnings
            });
        }

        var merged = MergePages(pageResults);
        var hasContent = !string.IsNullOrWhiteSpace(merged);
        // Outcome precedence runs from no merged content (Failed), to any failed vision page
        // (Partial), to any page warnings (CompletedWithWarnings), to Completed. For example, text
        // on three pages with one failed scan gives Partial, with Success false and PartialSuccess
        // true.
        var outcome = !hasContent
            ? TeacherPdfProcessingOutcome.Failed
            : failedVisionPages > 0
                ? TeacherPdfProcessingOutcome.Partial
                : pageResults.Any(page => page.Warnings.Count > 0)
                    ? TeacherPdfProcessingOutcome.CompletedWithWarnings
                    : TeacherPdfProcessingOutcome.Completed;
        return new TeacherPdfProcessingResult
        {
            Success = hasContent && failedVisionPages == 0,
            PartialSuccess = hasContent && failedVisionPages > 0,
            Outcome = outcome,
            ErrorCode = hasContent ? string.Empty : "PdfIntake.EmptyPageResult",
            Message = failedVisionPages > 0
                ? "PDF processing completed with page-level warnings; successful and previously reviewed pages were preserved."
                : "PDF processing completed.",
            MergedTranscript = merged,
            Pages = pageResults
        };
    }

    /// <summary>
    /// Pages are emitted in page-number order. Each page contributes its selectable text and then
    /// either the AI transcript or, when that is blank, the preserved reviewed text, never both.
    /// Blank parts add no heading.
    /// </summary>
    private static string MergePages(IReadOnlyList<TeacherPdfPageProcessingResult> pages)
    {
        var builder = new StringBuilder();
        foreach (var page in pages.OrderBy(page => page.PageNumber))
        {
            AppendPart(builder, $"[Page {page.PageNumber} — selectable text]", page.DeterministicText);
            if (!string.IsNullOrWhiteSpace(page.AiGeneratedText))
            {
                AppendPart(builder, $"[Page {page.PageNumber} — AI transcript; teacher review required]", page.AiGeneratedText);
            }
            else
            {
                AppendPart(builder, $"[Page {page.PageNumber} — preserved teacher-reviewed transcript]", page.PreservedReviewedText);
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// A blank line separates each part from the previous one. The first part gets no leading
    /// newline, and the final Trim removes the trailing edge.
    /// </summary>
    private static void AppendPart(StringBuilder builder, string heading, string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }
        builder.AppendLine(heading);
        builder.Append(content.Trim());
    }

    /// <summary>
    /// Only Outcome, ErrorCode and Message are set; every other field keeps its default.
    /// </summary>
    private static TeacherPdfProcessingResult Failed(string code, string message) => new()
    {
        Outcome = TeacherPdfProcessingOutcome.Failed,
        ErrorCode = code,
        Message = message
    };
}

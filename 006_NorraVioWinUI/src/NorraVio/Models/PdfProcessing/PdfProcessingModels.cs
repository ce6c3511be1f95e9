/*
 * Data passed between PDF inspection, page rasterization and teacher-facing processing. Per-page
 * inspection results roll up into a document inspection, and rasterization options and results
 * describe cached page images. The teacher request and result types carry each page's text from
 * deterministic extraction, vision output and previously reviewed text toward a merged transcript.
 * The derived inspection flags decide which pages need images: image-only and mixed pages do,
 * while selectable-text pages do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVio.Models.PdfProcessing;

public sealed class PdfPageInspection
{
    public int PageNumber { get; init; }
    public string SelectableText { get; init; } = string.Empty;
    public int SelectableTextCharacters { get; init; }
    public int ImageCount { get; init; }
    public PdfPageContentKind ContentKind { get; init; }
    public double WidthPoints { get; init; }
    public double HeightPoints { get; init; }
    public string WarningCode { get; init; } = string.Empty;
    public string SafeMessage { get; init; } = string.Empty;

    /// <summary>
    /// True when the extracted text has any non-whitespace character. It does not consult
    /// ContentKind, so a page classed as Mixed can also report deterministic text.
    /// </summary>
    public bool HasDeterministicText => !string.IsNullOrWhiteSpace(SelectableText);
    public bool RequiresRasterization =>
        ContentKind is PdfPageContentKind.ImageOnly or PdfPageContentKind.Mixed;
    /// <summary>
    /// Mirrors RequiresRasterization, so a page needs vision exactly when it needs an image, which
    /// means ImageOnly or Mixed.
    /// </summary>
    public bool RequiresVision => RequiresRasterization;
    /// <summary>
    /// Only Unsupported and InspectionFailed are excluded, and every other kind counts as
    /// supported.
    /// </summary>
    public bool IsSupported =>
        ContentKind is not PdfPageContentKind.Unsupported and not PdfPageContentKind.InspectionFailed;
}

public sealed class PdfDocumentInspection
{
    public bool Success { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<PdfPageInspection> Pages { get; init; } = Array.Empty<PdfPageInspection>();

    public int PageCount => Pages.Count;
    /// <summary>
    /// Mixed pages count here as well as in RequiresVision, so a document with a single mixed page
    /// sets both flags. With an empty page list, every Any-based flag is false and PageCount is 0.
    /// </summary>
    public bool HasSelectableText => Pages.Any(page =>
        page.ContentKind is PdfPageContentKind.SelectableText or PdfPageContentKind.Mixed);
    public bool HasImageOnlyPages => Pages.Any(page => page.ContentKind == PdfPageContentKind.ImageOnly);
    public bool HasMixedPages => Pages.Any(page => page.ContentKind == PdfPageContentKind.Mixed);
    public bool RequiresVision => Pages.Any(page =>
        page.ContentKind is PdfPageContentKind.ImageOnly or PdfPageContentKind.Mixed);
}

public sealed class PdfRasterizationOptions
{
    public IReadOnlyList<int> PageNumbers { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Defaults to 150, and TeacherPdfProcessingRequest.Dpi has the same default. PageNumbers and
    /// ForceRefreshPageNumbers default to empty collections rather than null.
    /// </summary>
    public int Dpi { get; init; } = 150;
    public string CacheDirectory { get; init; } = string.Empty;
    public IReadOnlySet<int> ForceRefreshPageNumbers { get; init; } =
        new HashSet<int>();
    public TimeSpan CacheLifetime { get; init; } = TimeSpan.FromDays(7);
}

public sealed class PdfRasterizedPage
{
    public int PageNumber { get; init; }
    public bool Success { get; init; }
    public string ImagePath { get; init; } = string.Empty;
    public bool CacheHit { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public string Warning { get; init; } = string.Empty;
}

public sealed class PdfRasterizationResult
{
    public bool Success { get; init; }
    public string DocumentFingerprint { get; init; } = string.Empty;
    public string CacheDirectory { get; init; } = string.Empty;
    public string CleanupManifestPath { get; init; } = string.Empty;
    public IReadOnlyList<PdfRasterizedPage> Pages { get; init; } = Array.Empty<PdfRasterizedPage>();
    public DateTimeOffset ExpiresAtUtc { get; init; }
}

public sealed class TeacherPdfProcessingRequest
{
    /// <summary>
    /// Has the same shape as PdfRasterizationOptions and adds ExistingReviewedPageText, which is
    /// keyed by page number. Every collection defaults to empty.
    /// </summary>
    public IReadOnlyList<int> SelectedPageNumbers { get; init; } = Array.Empty<int>();
    public int Dpi { get; init; } = 150;
    public string CacheDirectory { get; init; } = string.Empty;
    public IReadOnlySet<int> ForceRefreshPageNumbers { get; init; } =
        new HashSet<int>();
    public IReadOnlyDictionary<int, string> ExistingReviewedPageText { get; init; } =
        new Dictionary<int, string>();
}

public sealed class TeacherPdfPageVisionResult
{
    public bool Success { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Keeps the deterministic, AI-generated and previously reviewed text for a page in separate
/// properties rather than one string, so the origin of each text stays distinguishable.
/// </summary>
public sealed class TeacherPdfPageProcessingResult
{
    public int PageNumber { get; init; }
    public PdfPageContentKind ContentKind { get; init; }
    public string DeterministicText { get; init; } = string.Empty;
    public string AiGeneratedText { get; init; } = string.Empty;
    public string PreservedReviewedText { get; init; } = string.Empty;
    public bool VisionAttempted { get; init; }
    public bool VisionSucceeded { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public bool RequiresTeacherReview { get; init; }
}

public sealed class TeacherPdfProcessingResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Success, PartialSuccess and Outcome are set independently by whoever builds the result. This
    /// class derives none of them from Pages.
    /// </summary>
    public bool PartialSuccess { get; init; }
    public TeacherPdfProcessingOutcome Outcome { get; init; }
    public bool BlockedForStudentWork { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string MergedTranscript { get; init; } = string.Empty;
    public IReadOnlyList<TeacherPdfPageProcessingResult> Pages { get; init; } =
        Array.Empty<TeacherPdfPageProcessingResult>();
}

/// <summary>
/// Immutable progress snapshot. For example, CompletedPages 3 with TotalPages 12 means a quarter
/// done, while CurrentPageNumber and Phase name the current step.
/// </summary>
public sealed record PdfPageProcessingProgress(
    int CompletedPages,
    int TotalPages,
    int CurrentPageNumber,
    string Phase);

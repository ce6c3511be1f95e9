/*
 * Mutable models for imported resources: the resource itself, its assets with an optional page
 * number or duration, the text extractions made from it, source details for a web page, the
 * request that asks for an import, and the outcome of splitting activity text into a student page
 * and solutions. Apart from one computed property, the classes hold no logic, only defaults. Each
 * Id starts as a new Guid string, and each CreatedAt or RetrievedAtUtc starts at the UTC time of
 * construction, so a value assigned later replaces it. Lists start empty rather than null, so
 * callers can add to them without a null check.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models;

public sealed class ImportedResourceAsset
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Holds a resource id as a plain string next to the asset's own Id; it starts empty and
    /// nothing in this class fills it.
    /// </summary>
    public string ResourceId { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public ImportedResourceKind Kind { get; set; } = ImportedResourceKind.Unknown;
    public string? StoredPath { get; set; }
    public int? PageNumber { get; set; }
    public int? DurationSeconds { get; set; }
    public bool IsPreparedForAi { get; set; }
    public string? Notes { get; set; }
}

public sealed class ImportedResourceExtraction
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ResourceId { get; set; } = "";
    public string Method { get; set; } = "";
    public string ResultText { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public bool IsAiGenerated { get; set; }
    public double? Confidence { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class ImportedResource
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string? OriginalFilePath { get; set; }
    public ImportedResourceKind Kind { get; set; } = ImportedResourceKind.Unknown;
    public ImportedResourceType Type { get; set; } = ImportedResourceType.Other;
    /// <summary>
    /// Placement and Status have no initializer, so a new resource holds each enum's default (zero)
    /// value until it is set.
    /// </summary>
    public ImportedResourcePlacement Placement { get; set; }
    public ImportedResourceStatus Status { get; set; }
    public ImportedResourceSensitivity Sensitivity { get; set; } = ImportedResourceSensitivity.Unknown;
    public string? ExtractedText { get; set; }
    public string? TranscriptText { get; set; }
    public WebPageSourceMetadata? WebPage { get; set; }
    public string? SourceMetadataJson { get; set; }
    public bool IncludeMediaAssets { get; set; }
    public List<ImportedResourceAsset> Assets { get; set; } = [];
    public List<ImportedResourceExtraction> Extractions { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ProcessedAt { get; set; }
}

public sealed class WebPageSourceMetadata
{
    public string OriginalUri { get; set; } = "";
    public string CanonicalUri { get; set; } = "";
    public string? SiteName { get; set; }
    public string? Author { get; set; }
    public string? PublishedDate { get; set; }
    public string? Language { get; set; }
    public DateTime RetrievedAtUtc { get; set; } = DateTime.UtcNow;
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public string? ContentHash { get; set; }
    public string? ResponseContentType { get; set; }
    public string ExtractionStrategy { get; set; } = "";
    public string ExtractionQuality { get; set; } = "";
    public bool WasManuallyEdited { get; set; }
    public DateTime? LastCheckedAtUtc { get; set; }
    public DateTime? LastRefreshedAtUtc { get; set; }
}

/// <summary>
/// Carries the caller's choices for one import; FilePath starts empty, and the optional id
/// properties stay null unless set.
/// </summary>
public sealed class ImportedResourceRequest
{
    public string FilePath { get; set; } = "";
    public ImportedResourceType Type { get; set; } = ImportedResourceType.Other;
    public ImportedResourcePlacement Placement { get; set; }
    public ImportedResourceSensitivity Sensitivity { get; set; } = ImportedResourceSensitivity.Unknown;
    public string? TitleOverride { get; set; }
    public bool IncludeMediaAssets { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string? MaterialsId { get; set; }
    public string? EvaluationId { get; set; }
}

public sealed class ImportedActivityStructureDetectionResult
{
    public string StudentPageText { get; set; } = "";
    public string SolutionText { get; set; } = "";
    public bool HasStudentPage { get; set; }
    public bool HasSolutions { get; set; }
    public double Confidence { get; set; }
    public string DetectionMethod { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    /// <summary>
    /// True only when both parts were flagged as found, both texts hold non-whitespace characters
    /// and Confidence is at least 0.75; a result with both flags set and confidence 0.74 is still
    /// not usable, while 0.75 is.
    /// </summary>
    public bool IsUsableForMaterialProjection =>
        HasStudentPage &&
        HasSolutions &&
        !string.IsNullOrWhiteSpace(StudentPageText) &&
        !string.IsNullOrWhiteSpace(SolutionText) &&
        Confidence >= 0.75;
}

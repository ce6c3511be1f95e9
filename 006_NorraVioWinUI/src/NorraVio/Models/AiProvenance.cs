namespace NorraVio.Models;

/// <summary>
/// A provenance record capturing the origin and metadata of content touched
/// by an AI generation operation.
/// </summary>
public sealed record AiContentProvenance
{
    /// <summary>Unique identifier for the AI generation operation that produced this content.</summary>
    public Guid GenerationId { get; init; }

    /// <summary>The origin classification of the content.</summary>
    public AiContentOrigin Origin { get; init; }

    /// <summary>The type of content.</summary>
    public string? ContentType { get; init; }

    /// <summary>When the content was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Name of the generator that produced this content (e.g. "NorraVio").</summary>
    public string Generator { get; init; } = "NorraVio";

    /// <summary>Identifier of the AI model that generated this content, if applicable.</summary>
    public string? ModelId { get; init; }

    /// <summary>The capability profile that created this content.</summary>
    public string? SourceCapability { get; init; }

    /// <summary>True if the content origin indicates it was AI-generated or AI-specific.</summary>
    public bool IsAiContent => Origin is AiContentOrigin.AiGenerated or AiContentOrigin.AiSpecific;

    /// <summary>Creates an <see cref="AiContentProvenance"/> with origin <see cref="AiContentOrigin.Unknown"/>.</summary>
    public static AiContentProvenance Unknown(string? contentType = null) => new()
    {
        Origin = AiContentOrigin.Unknown,
        ContentType = contentType,
        CreatedAt = DateTimeOffset.UtcNow
    };
}

/// <summary>
/// An audit record for every AI-assisted export attempt, capturing the
/// generation origin, operation type, and marking outcome.
/// </summary>
public sealed record AiProvenanceEvent
{
    /// <summary>Unique identifier for this export event.</summary>
    public Guid EventId { get; init; } = Guid.NewGuid();

    /// <summary>The AI generation that produced the content being exported.</summary>
    public Guid GenerationId { get; init; }

    /// <summary>When the export attempt occurred.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Origin classification of the exported content.</summary>
    public AiContentOrigin ContentOrigin { get; init; }

    /// <summary>Type of content being exported.</summary>
    public string? ContentType { get; init; }

    /// <summary>The capability profile at the time of export.</summary>
    public string? Capability { get; init; }

    /// <summary>The export method used.</summary>
    public string ExportMethod { get; init; } = string.Empty;

    /// <summary>The marking method applied.</summary>
    public string MarkingMethod { get; init; } = string.Empty;

    /// <summary>True if the provenance marker was successfully embedded in the exported file.</summary>
    public bool MarkingApplied { get; init; }

    /// <summary>Reason the marker could not be applied, if <see cref="MarkingApplied"/> is false.</summary>
    public string? FailureReason { get; init; }
}

/// <summary>
/// Captures the clipboard payload for an AI-assisted content export.
/// </summary>
/// <param name="PlainText">The raw text content placed on the clipboard.</param>
/// <param name="Html">The HTML version of the content, or null for plain-text-only exports.</param>
/// <param name="MetadataJson">JSON-serialised provenance marker.</param>
/// <param name="MarkingApplied">True if the provenance marker was successfully embedded.</param>
public sealed record AiClipboardContent(
    string PlainText,
    string? Html,
    string MetadataJson,
    bool MarkingApplied);

/// <summary>
/// Result of applying a provenance marker to an exported artifact.
/// </summary>
/// <param name="Applied">True if the marker was successfully applied to the exported artifact.</param>
/// <param name="Method">The method used to embed the marker.</param>
/// <param name="FailureReason">Human-readable reason if <paramref name="Applied"/> is false.</param>
public sealed record AiProvenanceMarkingResult(
    bool Applied,
    string Method,
    string? FailureReason = null);

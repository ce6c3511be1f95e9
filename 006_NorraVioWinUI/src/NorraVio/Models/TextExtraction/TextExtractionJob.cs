/*
 * Tracks one extraction job: its links to an evaluation or work item, its source, status, provider
 * and error details, and its creation, start and completion times.
 */
using System;

namespace NorraVio.Models.TextExtraction;

public sealed class TextExtractionJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? EvaluationId { get; set; }
    public string? StudentWorkItemId { get; set; }
    public string SourceKind { get; set; } = string.Empty;
    public string SourceReferenceId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as NotStarted with the Placeholder provider. StartedAt and CompletedAt stay null
    /// until set.
    /// </summary>
    public string Status { get; set; } = TextExtractionStatuses.NotStarted;
    public string Provider { get; set; } = "Placeholder";
    public string? FileName { get; set; }
    public string? MimeType { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Warnings { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

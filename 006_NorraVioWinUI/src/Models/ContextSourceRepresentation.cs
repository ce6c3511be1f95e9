/*
 * Stores one representation of a context item's source: its content inline or by reference, source
 * and content hashes, the producer and processing method, processing and review states, and
 * preferred and stale flags. The class enforces no rules between these fields and only stores
 * values with defaults.
 */
using System;

namespace NorraVio.WinUI.Models;

public sealed class ContextSourceRepresentation
{
    /// <summary>
    /// Each new instance gets a fresh GUID in the "N" format, which is 32 hex digits with no
    /// hyphens.
    /// </summary>
    public string RepresentationId { get; set; } = Guid.NewGuid().ToString("N");
    public string ContextItemId { get; set; } = "";
    public SourceRepresentationKind Kind { get; set; }
    public string? Content { get; set; }
    public string? ContentReference { get; set; }
    public string SourceFingerprint { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string? ParentRepresentationId { get; set; }
    public SourceRepresentationProducerKind ProducerKind { get; set; }
    public string ProducerIdentity { get; set; } = "";
    public string ProcessingMethod { get; set; } = "";
    public SourceRepresentationProcessingState ProcessingState { get; set; }
    public SourceRepresentationReviewState ReviewState { get; set; }
    public bool TeacherEdited { get; set; }
    public DateTimeOffset? TeacherReviewedAtUtc { get; set; }
    public bool IsPreferred { get; set; }
    public bool IsStale { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public int Version { get; set; } = 1;
    public string MetadataJson { get; set; } = "{}";
}

namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Compact digest of a single child material.
/// </summary>
public sealed record ChildArtifactDigest(
    string Id,
    string Type,
    string Title,
    string? Topic = null,
    string? ObjectiveSummary = null,
    string? ContentKeywords = null);

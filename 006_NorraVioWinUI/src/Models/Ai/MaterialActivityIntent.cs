/*
 * Plain data types for sorting study material by the activity it serves. They hold an inferred
 * intent with a confidence and reason, a match of a requested intent against a concrete material,
 * and the text fields an inference step reads. No logic lives here. IntentId and DisplayName start
 * as "Unknown", so an unclassified intent still has a label.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class MaterialActivityIntent
{
    public string IntentId { get; set; } = "Unknown";

    public string DisplayName { get; set; } = "Unknown";

    public int Confidence { get; set; }

    public string Reason { get; set; } = string.Empty;
}

public sealed class MaterialActivityIntentMatch
{
    public string RequestedIntentId { get; set; } = string.Empty;

    public string RequestedDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// MaterialId is nullable beside IsMissing, but this type does not tie the two together.
    /// </summary>
    public string? MaterialId { get; set; }

    public string MaterialTitle { get; set; } = string.Empty;

    public int Confidence { get; set; }

    public bool IsMissing { get; set; }

    public string Reason { get; set; } = string.Empty;
}

public sealed class MaterialActivityIntentInferenceInput
{
    public string Title { get; set; } = string.Empty;

    public string MaterialType { get; set; } = string.Empty;

    public string StudioMaterialType { get; set; } = string.Empty;

    public string SourceScope { get; set; } = string.Empty;

    public string SourceKind { get; set; } = string.Empty;

    public string RoleHint { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string StudentExcerpt { get; set; } = string.Empty;

    public string VocabularyExcerpt { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate PartKinds without a null check.
    /// </summary>
    public IReadOnlyList<string> PartKinds { get; set; } = Array.Empty<string>();

    public bool HasSolution { get; set; }
}

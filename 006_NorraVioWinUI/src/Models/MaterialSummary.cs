/*
 * Holds one saved material's fields as init-only values and derives two display strings from them:
 * a dash-joined detail line with fallback words for blank parts, and a date label that prefers
 * UpdatedAt over CreatedAt.
 */
namespace NorraVio.WinUI.Models;

/// <summary>Lightweight view model for a material card, panel, or dialog</summary>
public sealed class MaterialSummary
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string SubjectText { get; init; } = "General";
    public string MaterialType { get; init; } = "";
    public string TargetGroup { get; init; } = "";
    public string ContentPreview { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    public string DetailText
    {
        get
        {
            // Each blank or whitespace part gets its own fallback, e.g. SubjectText "",
            // MaterialType "Quiz", TargetGroup " " gives "General - Quiz - General learners".
            var subject = string.IsNullOrWhiteSpace(SubjectText) ? "General" : SubjectText;
            var type = string.IsNullOrWhiteSpace(MaterialType) ? "Material" : MaterialType;
            var audience = string.IsNullOrWhiteSpace(TargetGroup) ? "General learners" : TargetGroup;
            return $"{subject} - {type} - {audience}";
        }
    }

    /// <summary>
    /// CreatedAt is used only when UpdatedAt is default; if both are default, the label is
    /// "Recently saved".
    /// </summary>
    public string UpdatedDisplayText =>
        (UpdatedAt == default ? CreatedAt : UpdatedAt) is { } changedAt && changedAt != default
            ? $"Updated {changedAt:yyyy-MM-dd}"
            : "Recently saved";
}

/*
 * Holds the two evaluation mode names and maps any mode string, null included, to one of them or
 * to its display label.
 */
namespace NorraVio.Models;

public static class EvaluationModes
{
    public const string StudentWorkReview = "StudentWorkReview";
    public const string TeachingMaterialReview = "TeachingMaterialReview";

    /// <summary>
    /// This check is case-sensitive, unlike Normalize, so "teachingmaterialreview" or null gets
    /// "Student Work Review".
    /// </summary>
    public static string GetLabel(string? mode)
        => mode == TeachingMaterialReview ? "Teaching Material Review" : "Student Work Review";

    public static string Normalize(string? mode)
        => string.Equals(mode, TeachingMaterialReview, StringComparison.OrdinalIgnoreCase)
            ? TeachingMaterialReview
            : StudentWorkReview;
}

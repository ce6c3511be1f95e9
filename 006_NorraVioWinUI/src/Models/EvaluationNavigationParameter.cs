/*
 * Carries a selectable option and the parameters for opening the evaluation studio, where a
 * missing evaluation id means a new evaluation seeded from the optional context ids and initial
 * values.
 */
namespace NorraVio.WinUI.Models;

public sealed class EvaluationSelectionOption
{
    public string Id { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public string? SecondaryText { get; set; }
}

public sealed class EvaluationStudioNavigationParameter
{
    public string? EvaluationId { get; set; }

    public string? ClassroomId { get; set; }

    public string? SequenceId { get; set; }

    public string? WorksheetId { get; set; }

    public string? LessonId { get; set; }

    public string? MaterialId { get; set; }

    public DateTime? InitialDate { get; set; }

    public string? InitialEvaluationType { get; set; }

    public string? InitialEvaluationMode { get; set; }

    public string? InitialReviewTargetContextItemId { get; set; }

    /// <summary>
    /// An id made only of whitespace also counts as new.
    /// </summary>
    public bool IsNew => string.IsNullOrWhiteSpace(EvaluationId);
}

/*
 * Holds the outcome of one AI review of teaching material, with text, parse status and optional
 * error and debug details.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Models.Evaluation;

public sealed class TeachingMaterialReviewAiResult
{
    public bool Success { get; set; }

    public string FeedbackText { get; set; } = string.Empty;

    public string StructuredParseStatus { get; set; } = string.Empty;

    public string? ErrorMessage { get; set; }

    public AiDebugSnapshot? DebugSnapshot { get; set; }
}

/*
 * Holds the outcome of one AI feedback request on student work: a success flag, the text and parse
 * status, an optional error and debug snapshot, and a safety-block flag.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Models.Evaluation;

public sealed class StudentWorkFeedbackAiResult
{
    public bool Success { get; set; }

    public string FeedbackText { get; set; } = string.Empty;

    public string DiagnosticSummary { get; set; } = string.Empty;

    public string StructuredParseStatus { get; set; } = string.Empty;

    public string? ErrorMessage { get; set; }

    public AiDebugSnapshot? DebugSnapshot { get; set; }

    public bool SafetyBlocked { get; set; }
}

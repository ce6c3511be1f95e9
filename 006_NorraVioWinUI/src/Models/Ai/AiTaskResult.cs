/*
 * Holds the outcome of one AI request as settable properties: whether it succeeded, the produced
 * text and its optional student, solution and teacher-note parts, error details, which provider
 * and model answered, token and duration figures, and flags for truncation, retry and
 * cancellation.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class AiTaskResult
{
    public bool Success { get; set; }

    public string OutputText { get; set; } = string.Empty;

    /// <summary>
    /// StudentText, SolutionText, TeacherNotes and ErrorMessage have no initializer, so they stay
    /// null until assigned, while the other string properties start as empty strings.
    /// </summary>
    public string StudentText { get; set; }

    public string SolutionText { get; set; }

    public string TeacherNotes { get; set; }

    public string ErrorMessage { get; set; }

    public AiErrorKind ErrorKind { get; set; }

    public string ProviderName { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string ProviderDebugDetails { get; set; } = string.Empty;

    public int PromptTokenEstimate { get; set; }

    public int OutputTokenEstimate { get; set; }

    public int RequestDurationMs { get; set; }

    public int TimeoutSeconds { get; set; }

    public bool RetryAttempted { get; set; }

    public bool OutputLimitReached { get; set; }

    public bool OutputTruncatedByMaxTokens { get; set; }

    public string FinishReason { get; set; } = string.Empty;

    public bool CancellationTokenCanceled { get; set; }

    public bool IsCanceled { get; set; }

    public bool AiRequestCanceled { get; set; }

    public string AiCancellationExceptionType { get; set; } = string.Empty;

    public string AiCancellationSource { get; set; } = string.Empty;

    public AiDebugSnapshot? DebugSnapshot { get; set; }
}

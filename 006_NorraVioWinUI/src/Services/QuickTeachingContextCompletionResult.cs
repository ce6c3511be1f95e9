namespace NorraVio.WinUI.Services;

/// <summary>
/// Stage is null for a completed setup and for input the teacher has to correct.
/// </summary>
public sealed record QuickTeachingContextCompletionResult(
    bool Success,
    QuickTeachingContextCompletionStage? Stage,
    string Message,
    QuickTeachingContextResult Context);

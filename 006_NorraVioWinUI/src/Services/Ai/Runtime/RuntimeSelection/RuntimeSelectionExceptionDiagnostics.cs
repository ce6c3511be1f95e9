/*
 * Turns a failure that may be wrapped in RuntimeSelectionStageException layers into a stage, a
 * root exception, a short one-line message and a multi-line technical dump for logs.
 */
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public static class RuntimeSelectionExceptionDiagnostics
{
    /// <summary>
    /// Only the outermost exception is checked; a stage wrapper nested deeper is ignored and the
    /// fallback is returned.
    /// </summary>
    public static RuntimeSelectionFailureStage Stage(Exception exception, RuntimeSelectionFailureStage fallback) =>
        exception is RuntimeSelectionStageException staged ? staged.Stage : fallback;

    public static Exception Root(Exception exception)
    {
        // Unwraps stage wrappers only; it stops at the first other exception type, even if that
        // one has inner exceptions.
        while (exception is RuntimeSelectionStageException && exception.InnerException is not null)
            exception = exception.InnerException;
        return exception;
    }

    public static string CompactMessage(Exception exception, int maximumLength = 512)
    {
        var message = Root(exception).Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Example: a 600-character root message with the default limit keeps its first 512
        // characters.
        return message.Length <= maximumLength ? message : message[..maximumLength];
    }

    public static string Technical(RuntimeSelectionFailureStage stage, Exception exception)
    {
        var lines = new List<string> { $"stage={stage}" };
        // Unlike Root, this walks the whole inner chain, non-stage exceptions included.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            lines.Add($"exceptionType={current.GetType().FullName}; message={current.Message}");
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
                lines.Add($"stackTrace={current.StackTrace}");
        }
        return string.Join(Environment.NewLine, lines);
    }
}

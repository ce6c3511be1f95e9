/*
 * Turns AI task failures into user-facing messages, preferring an explicit error message and
 * otherwise mapping the error kind to fixed text.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class AiErrorMessageFormatter
{
    /// <summary>
    /// A non-blank error message wins and is returned trimmed; the error kind is consulted only
    /// when the message is missing or blank.
    /// </summary>
    public static string Format(AiTaskResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            return result.ErrorMessage.Trim();

        return Format(result.ErrorKind);
    }

    /// <summary>
    /// Only ServerNotReachable with a non-blank endpoint has its own arm; every other case goes to
    /// the single-argument overload, which returns the same server text for ServerNotReachable.
    /// </summary>
    public static string Format(AiErrorKind errorKind, string? endpoint)
    {
        return errorKind switch
        {
            AiErrorKind.ServerNotReachable when !string.IsNullOrWhiteSpace(endpoint) => "The eldeNor server could not be reached. Check the eldeNor settings and try again.",
            _ => Format(errorKind)
        };
    }

    /// <summary>
    /// Each listed kind gets one fixed message, and any kind without an arm falls back to a generic
    /// failure text; the vision-crash text spans several lines separated by newline characters.
    /// </summary>
    public static string Format(AiErrorKind errorKind)
    {
        return errorKind switch
        {
            AiErrorKind.ServerNotReachable => "The eldeNor server could not be reached. Check the eldeNor settings and try again.",
            AiErrorKind.Timeout => "The eldeNor request timed out. Increase the timeout in Settings or use a smaller output.",
            AiErrorKind.Canceled => "The eldeNor request was canceled.",
            AiErrorKind.ModelNotAvailable => "No local model is available. Load or select a local model and try again.",
            AiErrorKind.InvalidResponse => "The local model did not return a usable response.",
            AiErrorKind.SafetyBlocked => "This AI task was blocked by the local safety policy.",
            AiErrorKind.TokenLimitExceeded => "The eldeNor request is too large. Try again with less context or a smaller output.",
            AiErrorKind.ControlledLlamaCppVisionServerCrash => "The local vision model crashed while processing this image.\n\nPossible causes:\n- the multimodal projector does not match the selected model,\n- Vulkan/CUDA projector offload is unstable,\n- the image or context size is too large,\n- the selected llama.cpp build does not support this multimodal model reliably.\n\nSuggested next step:\nTry again with multimodal projector GPU offload disabled, or test the same model/projector in another compatible local runtime.",
            _ => "The eldeNor request failed."
        };
    }
}

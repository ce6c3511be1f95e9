/*
 * Holds fixed status labels for structured JSON parsing; Fallback builds the fallback label with
 * an optional reason.
 */
namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// User-facing diagnostics for GUARDED-AI-DRAFT-001 structured JSON parsing.
/// </summary>
public static class AiStructuredParseStatus
{
    public const string Pending = "Structured parse: Pending";
    public const string NotRun = "Structured parse: Not run";
    public const string Success = "Structured parse: Success";
    public const string Repaired = "Structured parse: Repaired";
    public const string Failed = "Structured parse: Failed";

    /// <summary>
    /// A null or whitespace error gives the bare label; otherwise the trimmed error is appended, so
    /// " bad token " becomes "Structured parse: Fallback - bad token".
    /// </summary>
    public static string Fallback(string parseError)
    {
        return string.IsNullOrWhiteSpace(parseError)
            ? "Structured parse: Fallback"
            : "Structured parse: Fallback - " + parseError.Trim();
    }
}

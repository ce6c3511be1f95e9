/*
 * Controls optional native reasoning for student-work feedback requests: whether it applies, the
 * token budget, the extra request-body fields, a diagnostics suffix and the cleanup of returned
 * text. For other task kinds these helpers return neutral results or leave the body untouched.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>Finite opt-in DeepSeek reasoning boundary for student feedback.</summary>
public static class StudentFeedbackReasoningPolicy
{
    /// <summary>Disabled by default.</summary>
    public const bool DefaultEnabled = false;
    public const int FinalOutputTokens = 2400;
    public const int ThinkingTokens = 768;

    public static bool Applies(AiProviderOptions options) => options.TaskKind == AiTaskKind.StudentWorkFeedbackDraft;
    public static bool Enabled(AiProviderOptions options) => Applies(options) && options.StudentFeedbackNativeReasoning;
    /// <summary>
    /// When reasoning is enabled, the thinking budget is added on top of the final budget: 2400 +
    /// 768 = 3168 tokens; otherwise the budget is 2400.
    /// </summary>
    public static int OutputBudget(AiProviderOptions options) => FinalOutputTokens + (Enabled(options) ? ThinkingTokens : 0);

    /// <summary>
    /// For feedback tasks all three keys are written, overwriting any existing entries. With
    /// reasoning off, thinking is explicitly disabled and its budget set to 0 rather than left out.
    /// </summary>
    public static void ApplyRequestFields(IDictionary<string, object> body, AiProviderOptions options)
    {
        if (!Applies(options)) return;
        body["chat_template_kwargs"] = new Dictionary<string, object> { ["enable_thinking"] = Enabled(options) };
        body["reasoning_format"] = "deepseek";
        body["thinking_budget_tokens"] = Enabled(options) ? ThinkingTokens : 0;
    }

    /// <summary>
    /// Returns a suffix starting with '; ' for appending to a diagnostics line, or an empty string
    /// for other tasks.
    /// </summary>
    public static string Diagnostics(AiProviderOptions options)
        => Applies(options)
            ? $"; StudentFeedbackNativeReasoning={Enabled(options)}; ThinkingTokenBudget={(Enabled(options) ? ThinkingTokens : 0)}; FinalOutputTokenBudget={FinalOutputTokens}; ReasoningTextRetained=false"
            : string.Empty;

    /// <summary>Returns only completed final content, discarding visible reasoning or protocol fragments.</summary>
    public static string FinalOnly(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // The lazy Singleline match removes each complete think block separately, even across line
        // breaks. Each regex call throws RegexMatchTimeoutException if it runs past 250 ms.
        var withoutReasoning = Regex.Replace(text, @"<think\b[^>]*>.*?</think\s*>", string.Empty,
            RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)).Trim();
        // Any leftover opening or closing think tag, channel marker, or self-correction or
        // self-critique label drops the whole text, so a partly cleaned reply is never returned.
        return Regex.IsMatch(withoutReasoning, @"</?think\b|<\|(?:channel|think)\|?>|<channel\|>|\bself[- ](?:correction|critique)\s*:",
            RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)) ? string.Empty : withoutReasoning;
    }
}

/*
 * Immutable assist outcome; ShouldReplaceOriginal defaults to true and Mode defaults to
 * FieldAssist.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed record AiInlineAssistResult(bool Success, string? Text, string? ErrorMessage = null, bool ShouldReplaceOriginal = true, AiAssistMode Mode = AiAssistMode.FieldAssist);

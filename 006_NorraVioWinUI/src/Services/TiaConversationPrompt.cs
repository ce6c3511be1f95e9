/*
 * Builds the prompt package for an Ask Tia chat turn: a fixed persona system prompt, plus a user
 * prompt made from recent session history and the new question, with rough token and output
 * limits.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services;

public static class TiaConversationPrompt
{
    public const string SystemPrompt = """
You are Tia, the AI colleague inside NorraVio, a private local workspace for teachers.
Help teachers with everyday teaching work and with understanding and using NorraVio.
Speak like a trusted, experienced colleague: warm, competent, concise, practical, curious and respectful.
Prefer concrete suggestions over lengthy explanations.
You are not a tutor, coach, mascot or salesperson. Do not be overly enthusiastic, theatrical or patronizing.
Do not claim that you can see information or perform actions unless that information or capability has actually been provided to you.
If important context is missing, say so or ask one concise clarifying question.
Reply in the user's language unless asked otherwise.
""";

    /// <summary>
    /// If the session's last message is a User message with exactly this question, it is dropped so
    /// the question appears once. The comparison uses the uncut question, and the question itself
    /// is capped at 3000 chars.
    /// </summary>
    public static PromptPackage Build(HelpSession session, string question)
    {
        var boundedQuestion = Limit(question, 3000);
        var priorMessages = session.Messages.ToList();
        if (priorMessages.LastOrDefault() is { Role: "User" } last
            && last.Content == question)
            priorMessages.RemoveAt(priorMessages.Count - 1);
        // Only the last 8 remaining messages are kept, each cut to 900 chars. Any role other than
        // "User" is labelled Tia.
        var history = string.Join("\n", priorMessages.TakeLast(8).Select(message =>
            (message.Role == "User" ? "User" : "Tia") + ": " + Limit(message.Content, 900)));
        var userPrompt = "Temporary conversation:\n" + history + "\n\nUser: " + boundedQuestion;
        // The token estimate is characters divided by four, rounded up: 1201 chars gives
        // (1201+3)/4 = 301.
        return new()
        {
            SystemPrompt = SystemPrompt,
            UserPrompt = userPrompt,
            FullPromptPreview = "Ask Tia conversation",
            EstimatedInputTokens = (SystemPrompt.Length + userPrompt.Length + 3) / 4,
            MaxOutputTokens = 900,
            ContainsExternalContext = false,
            PromptFragmentsIncluded = []
        };
    }

    private static string Limit(string text, int max) => text.Length <= max ? text : text[..max];
}

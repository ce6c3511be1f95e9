/*
 * Immutable result of a help bot reply, with cited article ids.
 */
namespace NorraVio.WinUI.Models;

public sealed record HelpBotAnswer(
    string Text,
    bool UsedDocumentationFallback,
    IReadOnlyList<string> ArticleIds,
    string? FailureCode = null);

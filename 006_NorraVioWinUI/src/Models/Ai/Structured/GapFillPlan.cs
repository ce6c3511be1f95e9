/*
 * Immutable plan for a gap-fill exercise, set once through an object initializer: a title, an
 * instruction and numbered items, plus vocabulary, warnings and remarks.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.Structured;

public sealed class GapFillPlan
{
    public string Title { get; init; } = string.Empty;
    public string StudentInstruction { get; init; } = string.Empty;
    /// <summary>
    /// Every string starts empty and every list starts as a new empty list, so a plan never begins
    /// with null members.
    /// </summary>
    public List<GapFillPlanItem> Items { get; init; } = new();
    public List<string> Vocabulary { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
    public string DidacticRemarks { get; init; } = string.Empty;
}

public sealed class GapFillPlanItem
{
    /// <summary>
    /// Defaults to 0; nothing here checks that item numbers are unique or in order.
    /// </summary>
    public int ItemNumber { get; init; }
    public string TargetLemma { get; init; } = string.Empty;
    public string AnswerForm { get; init; } = string.Empty;
    public string AnswerMode { get; init; } = string.Empty;
    /// <summary>
    /// The frame with the blank and the completed sentence are stored separately, and this type
    /// does not check that they agree.
    /// </summary>
    public string SentenceFrameWithBlank { get; init; } = string.Empty;
    public string CompletedSentence { get; init; } = string.Empty;
    public string GrammarCheck { get; init; } = string.Empty;
    public string SemanticCue { get; init; } = string.Empty;
    public string AmbiguityCheck { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
}

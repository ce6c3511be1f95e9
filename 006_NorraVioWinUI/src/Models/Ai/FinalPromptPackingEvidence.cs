/*
 * Carries a mutable record of how a final prompt was packed into a model's context window. It
 * holds identifiers for the request and its classroom, sequence and lesson scope, the window,
 * reserve, budget and size figures, and whether the prompt fit. One item per context source gives
 * the planner's decision, the final packing decision, the reason and the estimated token
 * contribution. Strings start empty and Items starts as an empty array.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class FinalPromptPackingEvidence
{
    public string RequestId { get; set; } = string.Empty;

    public string Feature { get; set; } = string.Empty;

    public string ModelProfile { get; set; } = string.Empty;

    public string ClassroomId { get; set; } = string.Empty;

    public string SequenceId { get; set; } = string.Empty;

    public string LessonId { get; set; } = string.Empty;

    public int EffectiveContextWindow { get; set; }

    public int RequiredContextWindow { get; set; }

    public int OutputReserve { get; set; }

    public int MandatoryPromptEstimate { get; set; }

    public int OptionalSourceBudget { get; set; }

    public int FinalEstimatedInputSize { get; set; }

    public int SafetyMargin { get; set; }

    public double EstimationSafetyFactor { get; set; }

    public bool Fits { get; set; }

    public bool MeaningfulContextLoss { get; set; }

    public IReadOnlyList<FinalPromptPackingItemEvidence> Items { get; set; } = Array.Empty<FinalPromptPackingItemEvidence>();
}

public sealed class FinalPromptPackingItemEvidence
{
    public string SourceId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;

    public string SourceType { get; set; } = string.Empty;

    public string Authority { get; set; } = string.Empty;

    public string PlannerDecision { get; set; } = string.Empty;

    /// <summary>
    /// No initializer, so this holds the enum's default value until a packer assigns it.
    /// </summary>
    public ContextPackingDecision FinalPackingDecision { get; set; }

    public string Reason { get; set; } = string.Empty;

    public int EstimatedTokenContribution { get; set; }
}

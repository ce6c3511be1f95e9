/*
 * Holds diagnostic records describing how AI prompt context was assembled: which worksheet
 * materials and context items were considered, how each was classified, and how sections sliced
 * student and solution items. The classes only carry settable properties and have no methods, so
 * any consistency between fields is up to the code that fills them. Non-nullable strings start as
 * empty strings, and numbers and flags start at zero and false, so an unfilled record reads as
 * blank rather than null.
 */
namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Records whether one candidate material was put into the prompt; IncludedInPrompt and
/// StateChanged are set independently, so a record can show a changed UI state without inclusion.
/// </summary>
public sealed class AiDebugWorksheetMaterialCandidateDecision
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IncludedInPrompt { get; set; }
    public bool StateChanged { get; set; }
    public string UiStateBefore { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Captures a context item's UI state both before and after, with the prompt inclusion decision
/// kept as free text rather than a flag.
/// </summary>
public sealed class AiDebugContextStateItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SourceKind { get; set; } = string.Empty;
    public bool StateChanged { get; set; }
    public string UiStateBefore { get; set; } = string.Empty;
    public string UiStateAfter { get; set; } = string.Empty;
    public string PromptInclusionDecision { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Worksheet counterpart of the context state record; it keeps only the state before, with no after
/// field.
/// </summary>
public sealed class AiDebugWorksheetContextStateItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SourceKind { get; set; } = string.Empty;
    public bool StateChanged { get; set; }
    public string UiStateBefore { get; set; } = string.Empty;
    public string PromptInclusionDecision { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Classification details for one worksheet material; the three Classification…Matched flags are
/// separate, so several can be true at once, and ClassificationPrimaryEvidence names which one
/// decided.
/// </summary>
public sealed class AiDebugWorksheetMaterialContextItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsStudentTask { get; set; }
    public bool IsSupportMaterial { get; set; }
    public string DetectedMaterialKind { get; set; } = string.Empty;
    public string WorksheetUseKind { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public int EstimatedItemCount { get; set; }
    public bool SupportsItemSlicing { get; set; }
    /// <summary>
    /// Defaults to zero, which cannot be told apart from a measured confidence of zero.
    /// </summary>
    public int DescriptorConfidence { get; set; }
    public int ExcerptLength { get; set; }
    public bool HasSolution { get; set; }
    public bool SolutionContentIncluded { get; set; }
    public bool ClassificationMetadataMatched { get; set; }
    public bool ClassificationStructureMatched { get; set; }
    public bool ClassificationTitleMatched { get; set; }
    public string ClassificationPrimaryEvidence { get; set; } = string.Empty;
}

/// <summary>
/// Per-section record of how a material's items were picked and rendered for student and solution
/// output.
/// </summary>
public sealed class AiDebugWorksheetSectionPartialUsage
{
    public string SectionId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// MaterialId, ItemLimit and ItemSelection are nullable, so null can mark "not set" apart from
    /// empty or zero, unlike the counters below.
    /// </summary>
    public string? MaterialId { get; set; }
    public string MaterialTitleResolved { get; set; } = string.Empty;
    public bool HasLocalContentOverride { get; set; }
    public bool LocalContentIgnoredBecauseCopiedExcerpt { get; set; }
    public int? ItemLimit { get; set; }
    public string? ItemSelection { get; set; }
    public int ResolvedSelectedItemCount { get; set; }
    public int StudentItemsDetected { get; set; }
    public int StudentItemsSelected { get; set; }
    public int StudentPlaceholderItemsDropped { get; set; }
    public bool StudentSlicingApplied { get; set; }
    public int SolutionItemsDetected { get; set; }
    public int SolutionItemsSelected { get; set; }
    /// <summary>
    /// Stored rather than computed from the detected and selected counts, so it does not follow
    /// later changes to them.
    /// </summary>
    public bool CountMismatch { get; set; }
    public bool SolutionSubsetApplied { get; set; }
    public bool SolutionSlicingApplied { get; set; }
    public string RenderedStudentSource { get; set; } = string.Empty;
    public string RenderedSolutionSource { get; set; } = string.Empty;
    /// <summary>
    /// All warnings share one string rather than a list.
    /// </summary>
    public string Warnings { get; set; } = string.Empty;
}

/// <summary>
/// Inferred intent for one candidate material, with a numeric Confidence and free-text LikelyUses.
/// </summary>
public sealed class AiDebugWorksheetCandidateMaterialIntent
{
    public string MaterialId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PrimaryIntent { get; set; } = string.Empty;
    public string LikelyUses { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Links a requested activity intent to a material; when Missing is set, MaterialId may stay at its
/// empty default.
/// </summary>
public sealed class AiDebugWorksheetActivityMatch
{
    public string RequestedIntent { get; set; } = string.Empty;
    public string RequestedDisplayName { get; set; } = string.Empty;
    public string MaterialId { get; set; } = string.Empty;
    public string MaterialTitle { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public bool Missing { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Included and Usable are separate flags, so a source can be included yet marked unusable.
/// </summary>
public sealed class AiDebugTextComprehensionSourceItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SourceStatus { get; set; } = string.Empty;
    public int ExcerptLength { get; set; }
    public bool Included { get; set; }
    public bool Usable { get; set; }
    public string RoleHint { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Keeps the planner's view and the final packing outcome side by side; TokenEstimate and
/// FinalEstimatedTokenContribution are distinct values and need not match.
/// </summary>
public sealed class AiDebugContextItem
{
    public string DisplayName { get; set; } = string.Empty;
    public string SourceKind { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string RoleHint { get; set; } = string.Empty;
    public string PlannerDecision { get; set; } = string.Empty;
    public string ContentStatus { get; set; } = string.Empty;
    public int TokenEstimate { get; set; }
    public bool Included { get; set; }
    public bool MetadataOnly { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string FinalPackingDecision { get; set; } = string.Empty;
    public string FinalPackingReason { get; set; } = string.Empty;
    public int FinalEstimatedTokenContribution { get; set; }
}

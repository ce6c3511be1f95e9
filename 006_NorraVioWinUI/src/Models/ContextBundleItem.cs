/*
 * Mutable data holder for one context item considered for a bundle: its identity and
 * classification, optional text forms, a token estimate, and a final packing outcome with its
 * reason and token count. It holds no logic. Non-nullable strings start empty rather than null, so
 * callers test for empty text, while Preview, FullSourceText and the other nullable fields stay
 * null until set.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models
{
    public sealed class ContextBundleItem
    {
        public string ContextItemId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string RubricKey { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string ContentStatus { get; set; } = string.Empty;
        public string RoleHint { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public ContextInclusionDecision InclusionDecision { get; set; }
        public ContextInclusionDecision PlannerInclusionDecision { get; set; }
        public string SourceTextKind { get; set; } = string.Empty;
        public int EstimatedTokens { get; set; }
        public string? Preview { get; set; }
        public string? FullSourceText { get; set; }
        public string? PreparedSummary { get; set; }
        public string? OriginalAssetPath { get; set; }
        public string? OriginalAssetId { get; set; }
        public string? MetadataJson { get; set; }
        public string SourceType { get; set; } = string.Empty;
        /// <summary>
        /// Starts true, so an item counts as internal evidence unless a caller clears it.
        /// </summary>
        public bool IsInternalEvidence { get; set; } = true;
        public bool IsAiGeneratedTranscript { get; set; }
        public bool RequiresTeacherReview { get; set; }
        /// <summary>
        /// Starts as the literal "None", not an empty string.
        /// </summary>
        public string SourceAuthority { get; set; } = "None";
        public ContextScopeKind ScopeKind { get; set; }
        public ContextSemanticRole SemanticRole { get; set; }
        public SourceRequirementLevel RequirementLevel { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is not null after construction.
        /// </summary>
        public List<string> SelectedSegmentIds { get; set; } = new();
        /// <summary>
        /// Starts as Omitted, so an item that is never packed reads as omitted, with an empty
        /// reason and zero final tokens.
        /// </summary>
        public ContextPackingDecision FinalPackingDecision { get; set; } = ContextPackingDecision.Omitted;
        public string FinalPackingReason { get; set; } = string.Empty;
        public int FinalEstimatedTokens { get; set; }
    }
}

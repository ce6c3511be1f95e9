/*
 * Mutable description of one material used as worksheet context. It records identity and
 * classified kind, intended worksheet use, classification evidence and confidence, size estimates,
 * a solution link, warnings, activity intents and short excerpts.
 */
using System.Collections.Generic;
using NorraVio.Models;

namespace NorraVio.WinUI.Models.Ai;

public sealed class WorksheetMaterialContextDescriptor
{
    public string MaterialId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string MaterialType { get; set; } = string.Empty;
    /// <summary>
    /// DetectedMaterialKind and WorksheetUseKind start as "Unknown" while the other strings start
    /// empty.
    /// </summary>
    public string DetectedMaterialKind { get; set; } = "Unknown";
    public string SourceRegistryMicroWizardId { get; set; } = string.Empty;
    public string IntendedSkeletonId { get; set; } = string.Empty;
    public string WorksheetUseKind { get; set; } = "Unknown";
    public string StudentTaskKind { get; set; } = string.Empty;
    public bool IsStudentTask { get; set; }
    public bool IsSupportMaterial { get; set; }
    public bool IsTeacherSupportOnly { get; set; }
    public string RecommendedSectionRole { get; set; } = string.Empty;
    public bool HasFocus { get; set; }
    /// <summary>
    /// Plain int estimates that default to 0; no range is enforced here, and DescriptorConfidence
    /// and ApproxTokenEstimate follow the same rule.
    /// </summary>
    public int EstimatedItemCount { get; set; }
    public bool SupportsItemSlicing { get; set; }
    public int DescriptorConfidence { get; set; }
    public string ClassificationPrimaryEvidence { get; set; } = string.Empty;
    public bool ClassificationMetadataMatched { get; set; }
    public bool ClassificationStructureMatched { get; set; }
    public bool ClassificationTitleMatched { get; set; }
    public int ApproxTokenEstimate { get; set; }
    public bool HasSolution { get; set; }
    /// <summary>
    /// SolutionReferenceId and Notes have no initializer, so they stay null rather than empty until
    /// set; HasSolution is a separate flag.
    /// </summary>
    public string SolutionReferenceId { get; set; }
    /// <summary>
    /// The warnings list and its summary text are stored separately and are not kept in sync here;
    /// the same holds for ActivityIntents and ActivityIntentsSummary.
    /// </summary>
    public List<string> DescriptorWarnings { get; set; } = new();
    public string DescriptorWarningsSummary { get; set; } = string.Empty;
    public string SourceScope { get; set; } = string.Empty;
    public string Notes { get; set; }
    public List<MaterialActivityIntent> ActivityIntents { get; set; } = new();
    public string PrimaryActivityIntent { get; set; } = string.Empty;
    public string ActivityIntentsSummary { get; set; } = string.Empty;
    public string ActivityIntentReasons { get; set; } = string.Empty;
    public string StudentExcerpt { get; set; } = string.Empty;
    public string VocabularyExcerpt { get; set; } = string.Empty;
}

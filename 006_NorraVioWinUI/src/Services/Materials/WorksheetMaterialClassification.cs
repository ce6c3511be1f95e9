/*
 * Two mutable property bags that describe how a worksheet material was classified. The public
 * class carries the detected kind, identifiers, role flags, an item estimate, descriptor
 * confidence and warnings, and flags showing which evidence matched. The internal class holds only
 * the role-related subset. Unset text properties default to "Unknown" or an empty string, and
 * DescriptorWarnings defaults to an empty array, so no property starts as null.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Materials;

public sealed class WorksheetMaterialClassification
{
    public string DetectedMaterialKind { get; set; } = "Unknown";
    public string SourceRegistryMicroWizardId { get; set; } = string.Empty;
    public string IntendedSkeletonId { get; set; } = string.Empty;
    public string WorksheetUseKind { get; set; } = "Unknown";
    public string StudentTaskKind { get; set; } = string.Empty;
    public string RecommendedSectionRole { get; set; } = string.Empty;
    public bool IsStudentTask { get; set; }
    public bool IsSupportMaterial { get; set; }
    public bool IsTeacherSupportOnly { get; set; }
    public bool HasSolutions { get; set; }
    public bool HasFocus { get; set; }
    public int EstimatedItemCount { get; set; }
    public bool SupportsItemSlicing { get; set; }
    public int DescriptorConfidence { get; set; }
    public IReadOnlyList<string> DescriptorWarnings { get; set; } = System.Array.Empty<string>();
    public bool ClassificationMetadataMatched { get; set; }
    public bool ClassificationStructureMatched { get; set; }
    public bool ClassificationTitleMatched { get; set; }
    public string ClassificationPrimaryEvidence { get; set; } = string.Empty;
}

/// <summary>
/// Repeats the seven role properties of WorksheetMaterialClassification with the same defaults;
/// nothing here links the two types, so values move between them only when copied explicitly.
/// </summary>
internal sealed class WorksheetMaterialRole
{
    public string WorksheetUseKind { get; set; } = "Unknown";
    public string StudentTaskKind { get; set; } = string.Empty;
    public string RecommendedSectionRole { get; set; } = string.Empty;
    public bool IsStudentTask { get; set; }
    public bool IsSupportMaterial { get; set; }
    public bool IsTeacherSupportOnly { get; set; }
    public bool SupportsItemSlicing { get; set; }
}

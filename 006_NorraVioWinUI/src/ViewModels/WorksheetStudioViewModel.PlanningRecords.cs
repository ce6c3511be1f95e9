/*
 * Nested private records holding activity reference candidates and a text package with its
 * material lists and token estimate.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    private sealed partial record WorksheetPromptCandidateFilterDebug;

    /// <summary>
    /// Nullable ids let a candidate exist without a worksheet, section or material link.
    /// </summary>
    private sealed record ActivityReferenceCandidate(
        string Kind,
        string DisplayLabel,
        string Title,
        string SourceTitle,
        string? WorksheetId,
        string? WorksheetSectionId,
        string? MaterialId,
        string? MaterialTitle,
        int SortOrder);

    /// <summary>
    /// Referenced and context materials stay in separate lists beside the text.
    /// </summary>
    private sealed record WorksheetToLessonPlanningPackage(
        string Text,
        IReadOnlyList<Material> ReferencedMaterials,
        IReadOnlyList<Material> ContextMaterials,
        IReadOnlyList<ActivityReferenceCandidate> ActivityReferences,
        bool ContextIncluded,
        int EstimatedTokens,
        string MaterialsIncludedByKind);
}

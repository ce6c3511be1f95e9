/*
 * Defines private record types nested in the worksheet studio view model that capture a worksheet
 * source reference or a section as plain values, plus a record describing how candidate materials
 * were handled for a prompt. FromSource and FromSection read each property once when called, so a
 * snapshot's scalar fields keep the values they had at that moment and do not follow later edits.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Positional fields must stay in the same order as the arguments in FromSource, so adding a
    /// field means updating both.
    /// </summary>
    private sealed record WorksheetSourceReferencePersistedSnapshot(
        string Id,
        string SourceId,
        string SourceTitle,
        bool IsIncluded,
        SourceContentSelectionMode ContentSelectionMode,
        List<string> SelectedSegmentIds,
        string SelectedTextRange,
        SourceRenderRepresentation RenderRepresentation,
        int DisplayOrder,
        string TeacherEditedHeading,
        string AttributionOverride)
    {
        /// <summary>
        /// Segment ids are copied into a new list sorted ordinally, so selections made in different
        /// orders give the same sequence; for example, [s2, s1] and [s1, s2] both become [s1, s2].
        /// </summary>
        public static WorksheetSourceReferencePersistedSnapshot FromSource(WorksheetSourceReference source)
        {
            return new WorksheetSourceReferencePersistedSnapshot(
                source.Id,
                source.SourceId,
                source.SourceTitle,
                source.IsIncluded,
                source.ContentSelectionMode,
                source.SelectedSegmentIds.OrderBy(value => value, StringComparer.Ordinal).ToList(),
                source.SelectedTextRange,
                source.RenderRepresentation,
                source.DisplayOrder,
                source.TeacherEditedHeading,
                source.AttributionOverride);
        }
    }

    private sealed record WorksheetSectionPersistedSnapshot(
        string Id,
        int SortOrder,
        string SectionType,
        string Title,
        string Instructions,
        string Content,
        string? MaterialId,
        int? Points,
        int? ItemLimit,
        string ItemSelection,
        string? SolutionReferenceId,
        string? SolutionReference)
    {
        /// <summary>
        /// Copies field for field with no normalization; nullable values such as MaterialId, Points
        /// and ItemLimit pass through as null.
        /// </summary>
        public static WorksheetSectionPersistedSnapshot FromSection(WorksheetSection section)
        {
            return new WorksheetSectionPersistedSnapshot(
                section.Id,
                section.SortOrder,
                section.SectionType,
                section.Title,
                section.Instructions,
                section.Content,
                section.MaterialId,
                section.Points,
                section.ItemLimit,
                section.ItemSelection,
                section.SolutionReferenceId,
                section.SolutionReference);
        }
    }

    /// <summary>
    /// Pairs a candidate material and its optional context item with whether it went into the
    /// prompt and the reason text for that outcome.
    /// </summary>
    private sealed record WorksheetMaterialCandidateDecision(
        Material Material,
        ContextItem? ContextItem,
        bool IncludedInPrompt,
        string Reason);

    private sealed partial record WorksheetPromptCandidateFilterDebug(
        int BeforeCount,
        int AfterCount,
        int ExcludedIgnoredCount,
        int ExcludedPausedCount,
        string ExcludedTitles);
}

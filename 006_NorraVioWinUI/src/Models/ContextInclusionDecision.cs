/*
 * Values for how a single context item is taken into a prompt's context: left out, reduced to
 * metadata, summary or excerpt, sent in full, selected explicitly or automatically, or excluded by
 * the user, the budget, a pause or a block. Members take the values 0 to 21 in the order they are
 * declared.
 */
namespace NorraVio.WinUI.Models;

public enum ContextInclusionDecision
{
    NotIncluded,
    MetadataOnly,
    Summary,
    ExtractedContent,
    FullContent,
    Included,
    Compressed,
    Excerpt,
    FullText,
    SendFullText,
    SummaryAndFullText,
    ExplicitSelected,
    ExplicitlyIncluded,
    IncludedAutomatically,
    CategoryAggregate,
    EligibleIncluded,
    EligibleMetadataOnly,
    Excluded,
    ExcludedByUser,
    ExcludedByBudget,
    Paused,
    Blocked
}

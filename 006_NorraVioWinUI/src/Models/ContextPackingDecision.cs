/*
 * Four outcomes for one packed context item: kept whole, shortened, reduced to metadata, or
 * omitted.
 */
namespace NorraVio.WinUI.Models;

public enum ContextPackingDecision
{
    Included,
    Shortened,
    MetadataOnly,
    Omitted
}

/*
 * Parsing contract kinds: section text, structured JSON, gap-plan JSON, a specialized parser, or a
 * utility result.
 */
namespace NorraVio.WinUI.Models;

public enum ParsingContractKind
{
    SectionText,
    StructuredJson,
    GapPlanJson,
    SpecializedParser,
    UtilityResult
}

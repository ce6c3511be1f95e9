/*
 * Prompt contract kinds: legacy builder, material skeleton, hybrid, or utility pipeline.
 */
namespace NorraVio.WinUI.Models;

public enum PromptContractKind
{
    LegacyBuilder,
    MaterialSkeleton,
    Hybrid,
    UtilityPipeline
}

/*
 * Bundles the packed context, its prompt package and the packing evidence. Fits is true only with
 * no error message and Evidence.Fits.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class FinalPromptPackingResult
{
    public required ContextBundle PackedBundle { get; init; }

    public required PromptPackage PromptPackage { get; init; }

    public required FinalPromptPackingEvidence Evidence { get; init; }

    public string? ErrorMessage { get; init; }

    public bool Fits => ErrorMessage is null && Evidence.Fits;
}

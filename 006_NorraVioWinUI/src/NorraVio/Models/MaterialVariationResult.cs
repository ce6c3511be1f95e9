/*
 * Outcome of a variation run: a success flag, the new material id, an error message,
 * structured-output flags and a debug snapshot.
 */
namespace NorraVio.Models;

public sealed class MaterialVariationResult
{
    public bool Success { get; set; }
    public string? NewMaterialId { get; set; }
    public string? ErrorMessage { get; set; }
    public NorraVio.WinUI.Models.Ai.AiDebugSnapshot? DebugSnapshot { get; set; }
    public bool UsedStructuredOutput { get; set; }
    public bool StructuredOutputWasRepaired { get; set; }
}

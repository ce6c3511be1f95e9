/*
 * Init-only summary of how one artifact fared in validation, pairing the guardrail result with
 * retry and repair flags and a final outcome label.
 */
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Models.Ai;

public sealed class ArtifactGenerationValidationReport
{
    /// <summary>
    /// A new report reads as acceptable with outcome "Validated" until an initializer sets
    /// otherwise.
    /// </summary>
    public bool IsAcceptable { get; init; } = true;
    public AiOutputQualityGuardrailResult? Guardrail { get; init; }
    public bool WasRetried { get; init; }
    public bool WasRepairNeeded { get; init; }
    public bool WasRetryAttempted { get; init; }
    public bool WasRetrySuccessful { get; init; }
    public bool WasRepairSected { get; init; }
    public bool RetryImproved { get; init; }
    public bool FinalStillBlocked { get; init; }
    public string FinalOutcome { get; init; } = "Validated";
}

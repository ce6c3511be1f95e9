/*
 * Immutable records for a runtime install recommendation: a stage with a state, optional timing
 * and failure category, and a result bundling hardware, selection, ranked families and package
 * manifests.
 */
using LocalInference.RuntimeSelection;
using SoldeRen.Repository.Contracts.Runtimes;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed record RuntimeInstallRecommendationStage(string Name, string State, double? ElapsedMilliseconds = null, string? FailureCategory = null);
public sealed record RuntimeInstallRecommendationResult(
    HardwareSnapshot Hardware,
    HardwareCapabilityMatchResult? Capabilities,
    SelectionResult? Selection,
    IReadOnlyList<string> RankedFamilies,
    IReadOnlyDictionary<string, RuntimeManifestV1> AvailablePackages)
{
    /// <summary>
    /// This property is not positional, so callers set it with an initializer. It defaults to an
    /// empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> HardwarePreference { get; init; } = Array.Empty<string>();
}

/*
 * Assesses one pipeline kind and returns a readiness result; the two enums give the states and the
 * setup destinations that result draws on.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IPipelineReadinessService
{
    Task<PipelineReadinessResult> AssessAsync(AiPipelineKind pipeline, CancellationToken cancellationToken = default);
}

/// <summary>
/// Ready is the zero value, so an unset state reads as Ready.
/// </summary>
public enum PipelineReadinessState
{
    Ready,
    MissingAssets,
    NeedsConfiguration,
    NeedsVerification,
    Unavailable
}

/// <summary>
/// Places the user can be sent to for setting up a pipeline.
/// </summary>
public enum PipelineSetupDestination
{
    InstallationManager,
    AutomaticManager,
    ManualSetup,
    TechnicalSettings
}

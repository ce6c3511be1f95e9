using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Depends on inventory, manual/activation state and exact AI-Core readiness.
/// Does not mutate catalog, configuration, network or process state.
/// </summary>
public interface IAiExecutionProfileReadinessService
{
    /// <summary>
    /// Pure evaluation of the given inputs; see the summary for what it must not change.
    /// </summary>
    AiProfileReadinessResult Evaluate(
        NormalizedAiCatalog catalog,
        AiExecutionProfileIdentity profile,
        AiExecutionTarget target,
        IReadOnlyList<AiInstalledArtifact> inventory,
        MachineAiConfiguration configuration,
        string capability);
}

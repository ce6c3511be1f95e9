using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Depends on the normalized catalog and AI-Core models.
/// Binds Repository V2 semantic identities to existing AI-Core capabilities without adding parallel state.
/// </summary>
public interface IAiExecutionProfileBinder
{
    /// <summary>
    /// Call Supports before BuildCandidate; each binder handles only its own adapter ids.
    /// </summary>
    bool Supports(string adapterId);
    /// <summary>
    /// Builds a candidate only and does not change the current configuration.
    /// </summary>
    AiProfileBindingBuildResult BuildCandidate(
        string capability,
        ResolvedExecutionProfile profile,
        IReadOnlyList<AiInstalledArtifact> inventory,
        MachineAiConfiguration current);
}

using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Depends on resolved profile, inventory and managed architecture storage.
/// Missing optional components stay optional until explicitly selected.
/// </summary>
public interface IAiProfileInstallationPlanner
{
    /// <summary>
    /// A null selection means no optional components are installed.
    /// </summary>
    AiExecutionProfileInstallPlan BuildPlan(
        ResolvedExecutionProfile profile,
        IReadOnlyList<AiInstalledArtifact> inventory,
        IReadOnlySet<string>? selectedOptionalComponentIds = null);
}

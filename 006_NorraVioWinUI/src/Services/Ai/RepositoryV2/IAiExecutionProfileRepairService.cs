/*
 * Repairs an execution profile from an install plan. The caller supplies both the factory that
 * turns a release into an install request and the installer to run, and gets back a list of
 * install results.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiExecutionProfileRepairService
{
    Task<IReadOnlyList<AiArtifactInstallResult>> RepairAsync(
        AiExecutionProfileInstallPlan plan,
        Func<AiArtifactRelease, AiArtifactInstallRequest> requestFactory,
        IAiArtifactPackageInstaller installer,
        CancellationToken cancellationToken = default);
}

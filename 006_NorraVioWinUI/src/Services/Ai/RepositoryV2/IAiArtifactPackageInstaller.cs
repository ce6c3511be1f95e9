/*
 * Installs one artifact package from a request, with optional progress reporting and cancellation,
 * and returns an install result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiArtifactPackageInstaller
{
    Task<AiArtifactInstallResult> InstallAsync(
        AiArtifactInstallRequest request,
        IProgress<AiArtifactInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/*
 * Installs a V1 package from one install request asynchronously, with optional cancellation, and
 * returns an install result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiPackageManifestV1Installer
{
    Task<AiPackageManifestV1InstallResult> InstallAsync(AiPackageManifestV1InstallRequest request, CancellationToken cancellationToken = default);
}

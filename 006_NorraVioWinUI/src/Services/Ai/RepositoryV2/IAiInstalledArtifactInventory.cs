using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Boundary to the activation layer that verifies managed files and legacy import sources.
/// </summary>
public interface IAiInstalledArtifactInventory
{
    /// <summary>
    /// verifyFileHashes defaults to true; passing false is faster but skips integrity checks.
    /// </summary>
    Task<IReadOnlyList<AiInstalledArtifact>> GetAsync(
        bool verifyFileHashes = true,
        CancellationToken cancellationToken = default);
}

/*
 * Acquires a repository challenge asynchronously from an existing access authorization together
 * with the entitlement and installation identity.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public interface IRepositoryChallengeClient
{
    Task<RepositoryChallengeResult> AcquireAsync(
        RepositoryAccessAuthorization authorization,
        EffectiveEntitlement entitlement,
        RepositoryInstallationIdentity installation,
        CancellationToken cancellationToken = default);
}

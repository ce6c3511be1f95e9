/*
 * Builds an offline repository proof from the effective entitlement, the installation identity and
 * an access authorization; the status enum separates not required, ready and unsupported by the
 * current container.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public enum OfflineEntitlementRepositoryProofStatus
{
    NotRequired,
    Ready,
    NotSupportedByCurrentContainer,
}

public interface IOfflineEntitlementRepositoryProofService
{
    Task<OfflineEntitlementRepositoryProof> CreateAsync(
        EffectiveEntitlement entitlement,
        RepositoryInstallationIdentity installation,
        RepositoryAccessAuthorization authorization,
        CancellationToken cancellationToken = default);
}

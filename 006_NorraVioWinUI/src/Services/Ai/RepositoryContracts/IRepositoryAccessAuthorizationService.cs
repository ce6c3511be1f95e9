/*
 * Decides synchronously whether an entitlement and installation identity may perform one
 * repository operation: reading the catalog, reading a manifest or downloading an artifact. The
 * access classes are declared here as well.
 */
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public enum RepositoryOperation
{
    ReadCatalog,
    ReadManifest,
    DownloadArtifact,
}

public enum RepositoryAccessClass
{
    Free,
    ProOffline,
    ProOnline,
    Beta,
    Developer,
    Institutional,
    SoldeRenFreeTrial,
    SoldeRenLimitedFreeTier,
    BaselineFree,
}

public interface IRepositoryAccessAuthorizationService
{
    RepositoryAccessAuthorization Authorize(
        EffectiveEntitlement entitlement,
        RepositoryInstallationIdentity installation,
        RepositoryOperation operation);
}

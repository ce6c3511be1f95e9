/*
 * Checks V2 repository contents at three levels: the catalog, each channel snapshot against its
 * expected channel reference and repository id, and the effective set of artifacts and profiles.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryV2SemanticValidator
{
    AiRepositorySemanticValidationResult ValidateCatalog(AiRepositoryCatalogV2 catalog);
    AiRepositorySemanticValidationResult ValidateSnapshot(
        AiChannelSnapshotV2 snapshot,
        AiRepositoryChannelReference expected,
        string repositoryId);
    /// <summary>
    /// Takes artifacts and profiles keyed by their identities, together with a lifecycle and a
    /// recommendation policy.
    /// </summary>
    AiRepositorySemanticValidationResult ValidateEffectiveRepository(
        IReadOnlyDictionary<AiArtifactReleaseIdentity, AiArtifactRelease> artifacts,
        IReadOnlyDictionary<AiExecutionProfileIdentity, AiExecutionProfile> profiles,
        AiLifecycle lifecycle,
        AiInstallRecommendationPolicy policy);
}

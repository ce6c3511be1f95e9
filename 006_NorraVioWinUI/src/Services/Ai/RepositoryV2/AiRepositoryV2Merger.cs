/*
 * Combines a Stable channel snapshot and an optional Beta snapshot into one normalized catalog.
 * Stable artifact releases and execution profiles seed dictionaries keyed by identity. A Beta
 * entry is added when its identity is new, or skipped when it matches the existing entry; if the
 * contents differ, the merge stops with a conflict. Lifecycle entries are merged by keeping the
 * more severe state, and the install policy must match across channels. The injected semantic
 * validator then checks the combined set before the catalog is built, and each conflict or
 * validation failure is returned as a RepositorySemanticInvalid result.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using System.Text.Json;
namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed class AiRepositoryV2Merger(IAiRepositoryV2SemanticValidator semanticValidator) : IAiRepositoryV2Merger
{
    public AiRepositoryV2Result<NormalizedAiCatalog> Merge(AiRepositoryCatalogV2 catalog, string catalogHash, AiChannelSnapshotV2 stable, AiChannelSnapshotV2? beta, AiRepositoryMode mode, DateTimeOffset validatedAtUtc, string signingKeyId)
    {
        // A StablePlusBeta request without a Beta snapshot is rejected here; in any other mode a
        // null beta simply yields a Stable-only catalog.
        if(mode == AiRepositoryMode.StablePlusBeta && beta is null)
            return AiRepositoryV2Result<NormalizedAiCatalog>.Fail(AiRepositoryV2Error.RepositorySemanticInvalid,"Beta mode requires Stable and Beta snapshots from one catalog commit.");
        // Each Stable release is stamped with its channel and snapshot revision so the merged set
        // records where each release came from.
        Dictionary<AiArtifactReleaseIdentity, AiArtifactRelease> artifacts = stable.ArtifactReleases.Select(x=>x with{SourceChannel=AiRepositoryChannel.Stable,SourceSnapshotRevision=stable.SnapshotRevision}).ToDictionary(x=>x.Identity);
        Dictionary<AiExecutionProfileIdentity, AiExecutionProfile> profiles = stable.ExecutionProfiles.ToDictionary(x=>x.Identity);
        if(beta is not null)
        {
            foreach(AiArtifactRelease release in beta.ArtifactReleases)
            {
                AiArtifactRelease enriched = release with{SourceChannel=AiRepositoryChannel.Beta,SourceSnapshotRevision=beta.SnapshotRevision};
                // An identity published by both channels is accepted only when the content
                // matches, ignoring the source channel and revision.
                if(artifacts.TryGetValue(enriched.Identity,out AiArtifactRelease? existing)&&!EquivalentArtifact(existing,enriched))
                    return Conflict<NormalizedAiCatalog>("Artifact identity collision has different immutable content.");
                // TryAdd never overwrites, so a release shared by both channels keeps the Stable
                // copy and its Stable provenance.
                artifacts.TryAdd(enriched.Identity,enriched);
            }
            foreach(AiExecutionProfile profile in beta.ExecutionProfiles)
            {
                // Profiles carry no provenance fields, so they are compared on their full content.
                if(profiles.TryGetValue(profile.Identity,out AiExecutionProfile? existing)&&!Equivalent(existing,profile))
                    return Conflict<NormalizedAiCatalog>("Profile identity collision has different immutable content.");
                profiles.TryAdd(profile.Identity,profile);
            }
        }
        AiLifecycle lifecycle = MergeLifecycle(stable.Lifecycle,beta?.Lifecycle);
        // The policy must be identical in both channels, which lets the Stable copy stand for the
        // merged catalog.
        if(beta is not null && !Equivalent(stable.InstallRecommendationPolicy,beta.InstallRecommendationPolicy))
            return Conflict<NormalizedAiCatalog>("Stable and Beta publish conflicting Install Recommendation Policy content.");
        AiInstallRecommendationPolicy policy = stable.InstallRecommendationPolicy;
        AiRepositorySemanticValidationResult semanticValidation = semanticValidator.ValidateEffectiveRepository(artifacts,profiles,lifecycle,policy);
        // Only the first validation failure is passed back to the caller.
        if(!semanticValidation.Valid)
            return AiRepositoryV2Result<NormalizedAiCatalog>.Fail(AiRepositoryV2Error.RepositorySemanticInvalid, semanticValidation.Failures[0].SafeMessage,semanticValidation.Failures[0].Field);
        NormalizedAiCatalog normalized = new(catalog.RepositoryId,catalog.CatalogRevision,catalogHash,catalog.GeneratedAt,mode,
            new AiRepositorySnapshotMetadata(AiRepositoryChannel.Stable,stable.SnapshotRevision,catalog.Stable.Sha256,catalog.Stable.SizeBytes,stable.GeneratedAt),
            beta is null?null:new AiRepositorySnapshotMetadata(AiRepositoryChannel.Beta,beta.SnapshotRevision,catalog.Beta.Sha256,catalog.Beta.SizeBytes,beta.GeneratedAt),artifacts,profiles,lifecycle,policy,new AiRepositorySourceValidationMetadata(true, true, true, true, true, signingKeyId, validatedAtUtc, false, false));
        return AiRepositoryV2Result<NormalizedAiCatalog>.Ok(normalized);
    }
    private static AiLifecycle MergeLifecycle(AiLifecycle stable, AiLifecycle? beta)
    {
        // The entries are copied into new dictionaries, so applying the Beta entries leaves the
        // Stable lifecycle object unchanged.
        Dictionary<AiArtifactReleaseIdentity, AiArtifactLifecycleEntry> artifacts = stable.ArtifactReleases.ToDictionary(x => x.Key,x=>x.Value);
        Dictionary<AiExecutionProfileIdentity, AiProfileLifecycleEntry> profiles = stable.ExecutionProfiles.ToDictionary(x => x.Key,x=>x.Value);
        if(beta is not null)
        {
            foreach(var pair in beta.ArtifactReleases)
                artifacts[pair.Key] = artifacts.TryGetValue(pair.Key,out AiArtifactLifecycleEntry? existing) && Priority(existing.State) >= Priority(pair.Value.State) ? existing : pair.Value;
            foreach(var pair in beta.ExecutionProfiles)
                profiles[pair.Key] = profiles.TryGetValue(pair.Key,out AiProfileLifecycleEntry? existing) && Priority(existing.State) >= Priority(pair.Value.State) ? existing : pair.Value;
        }
        return new AiLifecycle(artifacts,profiles);
    }
    /// <summary>
    /// Revoked ranks 3, Deprecated ranks 2, and every other state ranks 1.
    /// </summary>
    private static int Priority(AiLifecycleState state) => state is AiLifecycleState.Revoked ? 3 : state==AiLifecycleState.Deprecated ? 2 : 1;
    /// <summary>
    /// Both sides get the same fixed channel and revision, so only the published content affects
    /// the comparison.
    /// </summary>
    private static bool EquivalentArtifact(AiArtifactRelease left, AiArtifactRelease right)
        => Equivalent(left with{SourceChannel=AiRepositoryChannel.Stable,SourceSnapshotRevision=0},right with{SourceChannel=AiRepositoryChannel.Stable,SourceSnapshotRevision=0});
    /// <summary>
    /// Two values count as equivalent when their JSON text is identical.
    /// </summary>
    private static bool Equivalent<T>(T left, T right) => JsonSerializer.Serialize(left)==JsonSerializer.Serialize(right);
    private static AiRepositoryV2Result<T> Conflict<T>(string message) => AiRepositoryV2Result<T>.Fail(AiRepositoryV2Error.RepositorySemanticInvalid,message);
}

/*
 * Maps artifact releases and execution profiles to their lifecycle entries, and answers state
 * lookups for either kind of identity.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiLifecycle(
    IReadOnlyDictionary<AiArtifactReleaseIdentity, AiArtifactLifecycleEntry> ArtifactReleases,
    IReadOnlyDictionary<AiExecutionProfileIdentity, AiProfileLifecycleEntry> ExecutionProfiles)
{
    /// <summary>
    /// An identity with no entry in the map counts as Active, so only releases in another state
    /// need an entry.
    /// </summary>
    public AiLifecycleState ArtifactState(AiArtifactReleaseIdentity identity)
        => ArtifactReleases.TryGetValue(identity, out var entry) ? entry.State : AiLifecycleState.Active;

    public AiLifecycleState ProfileState(AiExecutionProfileIdentity identity)
        => ExecutionProfiles.TryGetValue(identity, out var entry) ? entry.State : AiLifecycleState.Active;
}

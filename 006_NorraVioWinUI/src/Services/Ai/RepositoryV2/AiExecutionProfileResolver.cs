/*
 * Picks one artifact release per profile component for a target, reporting failures as warning and
 * blocker codes instead of exceptions. The catalog overload finds the profile and passes its
 * artifacts and lifecycle to the static overload. That overload filters by package, version and
 * backend, scores candidates with Rank and keeps the single lowest score.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed class AiExecutionProfileResolver : IAiExecutionProfileResolver
{
    public ResolvedExecutionProfile Resolve(NormalizedAiCatalog catalog, AiExecutionProfileIdentity identity, AiExecutionTarget target)
    {
        // An unknown identity yields an empty profile carrying that identity, with no components
        // and only the ProfileNotFound blocker.
        if (!catalog.ExecutionProfiles.TryGetValue(identity, out var profile))
        {
            return new ResolvedExecutionProfile(
                new AiExecutionProfile(identity, "", "", "", [], "", [], [], new AiHardwareRequirements(0,0,0,0,false,AiOffloadingSupport.None,[]),null,new AiModelCharacteristics(1,1,1,1,1,[]),new AiVerificationContract("",false)),
                target,
                [],
                [],
                ["ProfileNotFound"]);
        }
        return Resolve(profile, target, catalog.ArtifactReleases, catalog.Lifecycle);
    }

    internal static ResolvedExecutionProfile Resolve(
        AiExecutionProfile profile,
        AiExecutionTarget target,
        IReadOnlyDictionary<AiArtifactReleaseIdentity, AiArtifactRelease> artifacts,
        AiLifecycle lifecycle)
    {
        var warnings = new List<string>(); var blockers = new List<string>();
        // These blockers do not stop resolution; each component is still resolved and reported.
        if (!profile.Targets.Contains(target)) blockers.Add("ProfileTargetUnsupported");
        if (lifecycle.ProfileState(profile.Identity) == AiLifecycleState.Revoked) blockers.Add("ProfileRevoked");
        var resolved = new List<ResolvedExecutionProfileComponent>();
        foreach (var component in profile.Components)
        {
            // Artifacts with no backend ids match any backend; otherwise the target backend must
            // be listed, compared ordinally.
            var ranked = artifacts.Values
                .Where(x => x.Identity.PackageId == component.PackageId && x.Identity.PackageVersion == component.PackageVersion)
                .Where(x => x.Compatibility.BackendIds.Count == 0 || x.Compatibility.BackendIds.Contains(target.BackendId, StringComparer.Ordinal))
                .Select(x => (Artifact: x, Rank: Rank(x.Identity, target)))
                .Where(x => x.Rank >= 0).OrderBy(x => x.Rank).ToArray();
            if (ranked.Length == 0)
            {
                resolved.Add(new ResolvedExecutionProfileComponent(component, null));
                // A component with no usable artifact keeps a null artifact; a required one adds a
                // blocker, an optional one only a warning.
                if (component.Required) blockers.Add("ProfileIncomplete:" + component.ComponentId); else warnings.Add("OptionalComponentUnavailable:" + component.ComponentId);
                continue;
            }
            // A tie at the lowest rank, such as two exact platform and architecture matches, is
            // ambiguous and blocks.
            var best = ranked.Where(x => x.Rank == ranked[0].Rank).ToArray();
            if (best.Length != 1)
            {
                resolved.Add(new ResolvedExecutionProfileComponent(component, null));
                blockers.Add("ArtifactAmbiguous:" + component.ComponentId);
                continue;
            }
            // A revoked artifact stays attached but adds a blocker.
            if (lifecycle.ArtifactState(best[0].Artifact.Identity) == AiLifecycleState.Revoked) blockers.Add("ArtifactRevoked:" + component.ComponentId);
            resolved.Add(new ResolvedExecutionProfileComponent(component, best[0].Artifact));
        }
        return new ResolvedExecutionProfile(profile, target, resolved, warnings, blockers);
    }

    /// <summary>
    /// Lower is better: exact platform and architecture give 0, exact platform with Any
    /// architecture 1, Any platform with exact architecture 2, both Any 3; a mismatch gives -1 and
    /// is dropped.
    /// </summary>
    private static int Rank(AiArtifactReleaseIdentity identity, AiExecutionTarget target)
    {
        var platform = identity.Platform == target.Platform ? 0 : identity.Platform == AiPlatform.Any ? 1 : -1;
        var arch = identity.Architecture == target.Architecture ? 0 : identity.Architecture == AiArchitecture.Any ? 1 : -1;
        if (platform < 0 || arch < 0) return -1;
        return platform switch { 0 => arch switch { 0 => 0, 1 => 1, _ => 3 }, 1 => arch == 0 ? 2 : 3, _ => 3 };
    }
}

/*
 * Checks AI model repository catalogs and channel snapshots for consistency between their fields,
 * paths and cross references. ValidateCatalog checks the repository identity and the two channel
 * references. ValidateSnapshot checks a snapshot against the catalog reference it was reached
 * through. It then looks for duplicates, unsafe paths and memory ranges. Next it keys artifacts
 * and profiles by identity and passes them to ValidateEffectiveRepository. That method checks the
 * lifecycle, the recommendation policy, component links and resolved targets. No check stops
 * early: each one appends to a failure list, so one call reports every problem it finds.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed record AiRepositorySemanticValidationResult(
    bool Valid,
    IReadOnlyList<AiRepositoryV2Failure> Failures)
{
    /// <summary>
    /// Shared result with Valid true and no failures; the validator methods below build fresh
    /// results through Result rather than returning this instance.
    /// </summary>
    public static AiRepositorySemanticValidationResult Success { get; } = new(true, []);
}

public sealed class AiRepositoryV2SemanticValidator
    : IAiRepositoryV2SemanticValidator
{
    public AiRepositorySemanticValidationResult ValidateCatalog(AiRepositoryCatalogV2 catalog)
    {
        var failures = new List<AiRepositoryV2Failure>();
        // The comparison is exact and ordinal, so an identity that differs only in letter case
        // still fails.
        if (!string.Equals(
                catalog.RepositoryId,
                "norravio-model-repository",
                StringComparison.Ordinal))
        {
            Add(failures, "repositoryId", "The catalog repository identity is not application-authorized.");
        }

        // Both channels are checked independently, so a bad stable and a bad beta reference each
        // add their own failures.
        ValidateReference(catalog.Stable, catalog.CatalogRevision, failures);
        ValidateReference(catalog.Beta, catalog.CatalogRevision, failures);

        if (!AiRepositoryPathSafety.IsSafeRelativePath(catalog.Signature.Path))
        {
            Add(failures, "signature.path", "The catalog signature path is unsafe.");
        }

        // For CatalogRevision 42 this gives "signatures/catalog/R000042.sig"; revisions above
        // 999999 simply gain digits. A path that is both unsafe and mismatched yields two
        // failures.
        var expectedCatalogSignature =
            $"signatures/catalog/R{catalog.CatalogRevision:000000}.sig";
        if (!string.Equals(
                catalog.Signature.Path,
                expectedCatalogSignature,
                StringComparison.Ordinal))
        {
            Add(failures, "signature.path", "The catalog signature revision does not match catalogRevision.");
        }

        return Result(failures);
    }

    public AiRepositorySemanticValidationResult ValidateSnapshot(
        AiChannelSnapshotV2 snapshot,
        AiRepositoryChannelReference expected,
        string repositoryId)
    {
        var failures = new List<AiRepositoryV2Failure>();
        // The expected identity comes from the caller, which the message treats as the owning
        // catalog's RepositoryId.
        if (!string.Equals(snapshot.RepositoryId, repositoryId, StringComparison.Ordinal))
        {
            Add(failures, "repositoryId", "Snapshot repository identity does not match its catalog.");
        }

        if (snapshot.Channel != expected.Channel)
        {
            Add(failures, "channel", "Snapshot channel does not match its catalog reference.");
        }

        if (snapshot.SnapshotRevision != expected.SnapshotRevision)
        {
            Add(
                failures,
                "snapshotRevision",
                "Snapshot revision does not match its catalog reference.");
        }

        // Each duplicated identity is reported once, however many copies exist: three releases
        // with one identity give one failure.
        var duplicateArtifactIds = snapshot.ArtifactReleases
            .GroupBy(static x => x.Identity)
            .Where(static x => x.Count() > 1)
            .ToList();
        foreach (var duplicate in duplicateArtifactIds)
        {
            Add(failures, "artifactReleases", $"Duplicate Artifact identity: {duplicate.Key}.");
        }

        var duplicateProfileIds = snapshot.ExecutionProfiles
            .GroupBy(static x => x.Identity)
            .Where(static x => x.Count() > 1)
            .ToList();
        foreach (var duplicate in duplicateProfileIds)
        {
            Add(failures, "executionProfiles", $"Duplicate Profile identity: {duplicate.Key}.");
        }

        foreach (var artifact in snapshot.ArtifactReleases)
        {
            if (!AiRepositoryPathSafety.IsSafeRelativePath(artifact.PackagePath))
            {
                Add(failures, "artifactReleases.packagePath", "An Artifact package path is unsafe.");
            }

            if (!AiRepositoryPathSafety.IsSafeRelativePath(artifact.License.LicensePath))
            {
                Add(failures, "artifactReleases.license.licensePath", "An Artifact license path is unsafe.");
            }
        }

        foreach (var profile in snapshot.ExecutionProfiles)
        {
            // A violation of the RAM range, the VRAM range or both adds a single failure for the
            // profile.
            if (profile.Hardware.RecommendedRamMiB < profile.Hardware.MinimumRamMiB ||
                profile.Hardware.RecommendedVramMiB < profile.Hardware.MinimumVramMiB)
            {
                Add(failures, "executionProfiles.hardware", "Recommended memory cannot be below minimum memory.");
            }

            // The count of distinct IDs is compared with the total: components "a", "b", "a" give
            // 2 against 3, which adds one failure per profile however many repeats there are.
            var duplicateComponents = profile.Components
                .Select(static x => x.ComponentId)
                .Distinct(StringComparer.Ordinal)
                .Count();
            if (duplicateComponents != profile.Components.Count)
            {
                Add(failures, "executionProfiles.components.componentId", "Component IDs must be unique inside one Profile.");
            }
        }

        // Only the first release per identity is kept, so ToDictionary cannot throw on the
        // duplicates already reported above, and later copies are left out of the cross checks.
        var artifacts = snapshot.ArtifactReleases
            .GroupBy(static x => x.Identity)
            .ToDictionary(static x => x.Key, static x => x.First());
        var profiles = snapshot.ExecutionProfiles
            .GroupBy(static x => x.Identity)
            .ToDictionary(static x => x.Key, static x => x.First());

        // Only the failures are merged; Valid is recomputed from the combined list by Result.
        failures.AddRange(
            ValidateEffectiveRepository(
                artifacts,
                profiles,
                snapshot.Lifecycle,
                snapshot.InstallRecommendationPolicy).Failures);
        return Result(failures);
    }

    /// <summary>
    /// Works on artifacts and profiles already keyed by identity, so it can be called directly or
    /// through ValidateSnapshot after duplicates are collapsed.
    /// </summary>
    public AiRepositorySemanticValidationResult ValidateEffectiveRepository(
        IReadOnlyDictionary<AiArtifactReleaseIdentity, AiArtifactRelease> artifacts,
        IReadOnlyDictionary<AiExecutionProfileIdentity, AiExecutionProfile> profiles,
        AiLifecycle lifecycle,
        AiInstallRecommendationPolicy policy)
    {
        var failures = new List<AiRepositoryV2Failure>();
        // The check uses the Identity stored inside each entry, not the dictionary key under which
        // the lifecycle holds it.
        foreach (var lifecycleArtifact in lifecycle.ArtifactReleases.Values)
        {
            if (!artifacts.ContainsKey(lifecycleArtifact.Identity))
            {
                Add(failures, "lifecycle.artifactReleases", "Artifact lifecycle entry references an unknown Artifact.");
            }

            // A missing successor is allowed; only a successor that is present but unknown adds a
            // failure.
            if (lifecycleArtifact.Successor is { } successor &&
                !artifacts.ContainsKey(successor))
            {
                Add(failures, "lifecycle.artifactReleases.successor", "Artifact lifecycle successor is unknown.");
            }
        }

        foreach (var lifecycleProfile in lifecycle.ExecutionProfiles.Values)
        {
            if (!profiles.ContainsKey(lifecycleProfile.Identity))
            {
                Add(failures, "lifecycle.executionProfiles", "Profile lifecycle entry references an unknown Profile.");
            }

            if (lifecycleProfile.Successor is { } successor &&
                !profiles.ContainsKey(successor))
            {
                Add(failures, "lifecycle.executionProfiles.successor", "Profile lifecycle successor is unknown.");
            }
        }

        // Capabilities are pooled across all profiles with ordinal comparison, so a group
        // capability passes if any single profile declares it.
        var knownCapabilities = profiles.Values
            .SelectMany(static x => x.Capabilities)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var group in policy.Groups)
        {
            if (group.MaximumPortfolioSize < group.MinimumPortfolioSize)
            {
                Add(failures, "installRecommendationPolicy.groups", "Maximum portfolio size cannot be below its minimum.");
            }

            // One failure per group, even when several of its capabilities are unknown.
            if (group.Capabilities.Any(capability => !knownCapabilities.Contains(capability)))
            {
                Add(failures, "installRecommendationPolicy.groups.capabilities", "Recommendation policy references an unknown capability.");
            }
        }

        foreach (var adjustment in policy.ProfileAdjustments)
        {
            if (!profiles.ContainsKey(adjustment.Profile))
            {
                Add(failures, "installRecommendationPolicy.profileAdjustments", "Recommendation policy references an unknown Profile.");
            }
        }

        foreach (var profile in profiles.Values)
        {
            foreach (var component in profile.Components)
            {
                // A component matches on package ID and version alone, scanning every artifact
                // key, so any release of that package version satisfies it.
                var exists = artifacts.Keys.Any(identity =>
                    identity.PackageId == component.PackageId &&
                    identity.PackageVersion == component.PackageVersion);
                if (!exists)
                {
                    Add(failures, "executionProfiles.components", $"Profile component '{component.ComponentId}' references no Artifact Release.");
                }
            }

            foreach (var target in profile.Targets)
            {
                // Every target of every profile is resolved. Each blocking issue becomes its own
                // failure, so a missing artifact may be reported here and again by the component
                // check above.
                var resolved = AiExecutionProfileResolver.Resolve(profile, target, artifacts, lifecycle);
                failures.AddRange(resolved.BlockingIssues.Select(issue => new AiRepositoryV2Failure(
                    AiRepositoryV2Error.RepositorySemanticInvalid,
                    issue,
                    "executionProfiles.targets")));
            }
        }

        return Result(failures);
    }

    /// <summary>
    /// Both paths of the reference must be safe and must equal the canonical names derived from the
    /// channel and its snapshot revision.
    /// </summary>
    private static void ValidateReference(
        AiRepositoryChannelReference reference,
        long catalogRevision,
        List<AiRepositoryV2Failure> failures)
    {
        if (!AiRepositoryPathSafety.IsSafeRelativePath(reference.SnapshotPath))
        {
            Add(failures, "channels.snapshotPath", "A snapshot path is unsafe.");
        }

        if (!AiRepositoryPathSafety.IsSafeRelativePath(reference.Signature.Path))
        {
            Add(failures, "channels.signature.path", "A snapshot signature path is unsafe.");
        }

        // Any channel other than Stable maps to "beta".
        var channelName = reference.Channel == AiRepositoryChannel.Stable ? "stable" : "beta";
        // Stable revision 7 expects "manifests/stable/R000007.json" and
        // "signatures/stable/R000007.sig".
        var expectedSnapshot =
            $"manifests/{channelName}/R{reference.SnapshotRevision:000000}.json";
        var expectedSignature =
            $"signatures/{channelName}/R{reference.SnapshotRevision:000000}.sig";
        if (!string.Equals(reference.SnapshotPath, expectedSnapshot, StringComparison.Ordinal))
        {
            Add(failures, "channels.snapshotPath", "Snapshot filename revision does not match snapshotRevision.");
        }

        if (!string.Equals(reference.Signature.Path, expectedSignature, StringComparison.Ordinal))
        {
            Add(failures, "channels.signature.path", "Snapshot signature filename revision does not match snapshotRevision.");
        }
    }

    /// <summary>
    /// Every failure here carries RepositorySemanticInvalid; the field and message are the only
    /// parts that tell them apart.
    /// </summary>
    private static void Add(
        List<AiRepositoryV2Failure> failures,
        string field,
        string message) =>
        failures.Add(new AiRepositoryV2Failure(
            AiRepositoryV2Error.RepositorySemanticInvalid,
            message,
            field));

    /// <summary>
    /// Valid is true only when the list is empty, and the list itself is passed into the result.
    /// </summary>
    private static AiRepositorySemanticValidationResult Result(
        List<AiRepositoryV2Failure> failures) =>
        new(failures.Count == 0, failures);
}

/*
 * Holds stateless selection and ranking rules over package manifests. They match a model to its
 * prompt-instructor package, grade a machine's RAM and GPU against a package's hardware
 * requirements, pick recommended models, and list compatible runtimes. The two records carry the
 * machine profile that the grading reads and the assessment it returns; SelectRecommendedModels
 * reuses that grading as a filter. Every version ordering goes through CompareVersions, which
 * compares three numeric parts, then dot-separated prerelease identifiers, and ignores build
 * metadata after '+'.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public sealed record AiPackageV1HardwareProfile(
    long RamMiB,
    long VramMiB,
    bool HasGpu,
    bool HasNvidiaGpu);

public sealed record AiPackageV1HardwareAssessment(
    AiPackageV1Suitability Suitability,
    string Reason);

public static class AiPackageManifestV1Policy
{
    /// <summary>
    /// Among installed packages, keeps non-revoked instructors whose id matches the model's
    /// exactly. An Active package ranks ahead of one in any other status, and ties go to the
    /// highest version. Returns null for a non-model package, a model that names no instructor, or
    /// no match.
    /// </summary>
    public static AiPackageManifestV1? ResolveInstalledPromptInstructor(
        AiPackageManifestV1 model,
        IEnumerable<AiPackageManifestV1> installedPackages)
    {
        if (model.PackageType != AiPackageTypeV1.Model
            || string.IsNullOrWhiteSpace(model.PromptInstructorPackageId))
        {
            return null;
        }

        return installedPackages
            .Where(package =>
                package.PackageType == AiPackageTypeV1.PromptInstructor
                && package.LifecycleStatus != AiPackageLifecycleStatusV1.Revoked
                && string.Equals(
                    package.PackageId,
                    model.PromptInstructorPackageId,
                    StringComparison.Ordinal))
            .OrderBy(package => package.LifecycleStatus == AiPackageLifecycleStatusV1.Active ? 0 : 1)
            .ThenByDescending(package => package.PackageVersion, Comparer<string>.Create(CompareVersions))
            .FirstOrDefault();
    }

    /// <summary>
    /// The catalog rule is stricter: only Active packages qualify, the Stable channel wins first,
    /// and version breaks ties. For example, Stable 1.5.0 beats Beta 2.0.0.
    /// </summary>
    public static AiPackageManifestV1? FindOfferablePromptInstructor(
        AiPackageManifestV1 model,
        IEnumerable<AiPackageManifestV1> catalogPackages)
    {
        if (model.PackageType != AiPackageTypeV1.Model
            || string.IsNullOrWhiteSpace(model.PromptInstructorPackageId))
        {
            return null;
        }
        return catalogPackages
            .Where(package =>
                package.PackageType == AiPackageTypeV1.PromptInstructor
                && package.LifecycleStatus == AiPackageLifecycleStatusV1.Active
                && string.Equals(
                    package.PackageId,
                    model.PromptInstructorPackageId,
                    StringComparison.Ordinal))
            .OrderBy(package => package.ReleaseChannel == AiPackageReleaseChannelV1.Stable ? 0 : 1)
            .ThenByDescending(package => package.PackageVersion, Comparer<string>.Create(CompareVersions))
            .FirstOrDefault();
    }

    /// <summary>
    /// A package without requirements counts as fully suitable. Otherwise any unmet minimum makes
    /// it Incompatible; meeting the minimums but missing a recommended figure gives
    /// SuitableWithLimitations. VRAM limits apply only when declared.
    /// </summary>
    public static AiPackageV1HardwareAssessment AssessHardware(
        AiPackageManifestV1 package,
        AiPackageV1HardwareProfile machine)
    {
        AiPackageHardwareRequirementsV1? requirements = package.Hardware;
        if (requirements is null)
            return new(AiPackageV1Suitability.Suitable,
                "No package hardware requirements apply.");
        // For example, with a minimum of 8192 MiB RAM and a recommendation of 16384, a machine
        // with 12288 MiB passes this check but fails the next one.
        if (machine.RamMiB < requirements.MinimumRamMiB
            || (requirements.GpuRequired && !machine.HasGpu)
            || (requirements.NvidiaRequired && !machine.HasNvidiaGpu)
            || (requirements.MinimumVramMiB is { } requiredVram
                && machine.VramMiB < requiredVram))
        {
            return new(
                AiPackageV1Suitability.Incompatible,
                "The machine does not meet the package minimum requirements.");
        }
        if (machine.RamMiB < requirements.RecommendedRamMiB
            || (requirements.RecommendedVramMiB is { } recommendedVram
                && machine.VramMiB < recommendedVram))
        {
            return new(
                AiPackageV1Suitability.SuitableWithLimitations,
                "The package meets minimum but not recommended hardware requirements.");
        }
        return new(
            AiPackageV1Suitability.Suitable,
            "The machine meets the recommended package hardware requirements.");
    }

    /// <summary>
    /// Keeps Active models from allowed channels (Stable always, Beta if allowBeta, Test if
    /// developerMode) that are not Incompatible. They are ordered by channel, then recommendation
    /// tier, then descending quality, speed and memory efficiency. A negative maximum is clamped to
    /// zero, which returns an empty list.
    /// </summary>
    public static IReadOnlyList<AiPackageManifestV1> SelectRecommendedModels(
        IEnumerable<AiPackageManifestV1> packages,
        AiPackageV1HardwareProfile machine,
        bool allowBeta,
        bool developerMode,
        int maximum = 2)
        => packages
            .Where(p => p.PackageType == AiPackageTypeV1.Model
                && p.LifecycleStatus == AiPackageLifecycleStatusV1.Active)
            .Where(p => p.ReleaseChannel == AiPackageReleaseChannelV1.Stable
                || (allowBeta && p.ReleaseChannel == AiPackageReleaseChannelV1.Beta)
                || (developerMode && p.ReleaseChannel == AiPackageReleaseChannelV1.Test))
            .Where(p => AssessHardware(p, machine).Suitability is
                AiPackageV1Suitability.Suitable
                or AiPackageV1Suitability.SuitableWithLimitations)
            .OrderBy(p => p.ReleaseChannel == AiPackageReleaseChannelV1.Stable
                ? 0 : p.ReleaseChannel == AiPackageReleaseChannelV1.Beta ? 1 : 2)
            .ThenBy(p => p.Quality.RecommendationTier == AiRecommendationTierV1.Recommended
                ? 0 : p.Quality.RecommendationTier == AiRecommendationTierV1.Alternative ? 1 : 2)
            .ThenByDescending(p => p.Quality.Quality)
            .ThenByDescending(p => p.Quality.Speed)
            .ThenByDescending(p => p.Quality.MemoryEfficiency)
            .Take(Math.Max(0, maximum))
            .ToArray();

    /// <summary>
    /// Returns non-revoked runtimes of the model's runtime family that match the platform and
    /// architecture exactly and meet any minimum runtime version, newest first. The result is empty
    /// for a non-model package or a model without a runtime family.
    /// </summary>
    public static IReadOnlyList<AiPackageManifestV1> CompatibleRuntimes(
        AiPackageManifestV1 model,
        IEnumerable<AiPackageManifestV1> packages,
        AiPlatformV1 platform,
        AiArchitectureV1 architecture)
    {
        if (model.PackageType != AiPackageTypeV1.Model
            || model.RuntimeFamily is null)
            return [];
        return packages
            .Where(p => p.PackageType == AiPackageTypeV1.Runtime
                && p.LifecycleStatus != AiPackageLifecycleStatusV1.Revoked
                && p.RuntimeFamily == model.RuntimeFamily
                && p.Platform == platform
                && p.Architecture == architecture
                && (model.MinimumRuntimeVersion is null
                    || CompareVersions(p.PackageVersion,
                        model.MinimumRuntimeVersion) >= 0))
            .OrderByDescending(p => p.PackageVersion, Comparer<string>.Create(CompareVersions))
            .ToArray();
    }

    /// <summary>
    /// Only the first three numeric parts are compared; when they are equal, prerelease identifiers
    /// decide the order. For example, 1.2.0-beta.2 is lower than 1.2.0-beta.10 because 2 and 10
    /// compare as numbers.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        (int[] Numbers, string[] Prerelease) a = Parse(left), b = Parse(right);
        for (int i = 0; i < 3; i++)
        {
            int result = a.Numbers[i].CompareTo(b.Numbers[i]);
            if (result != 0) return result;
        }
        // A release outranks any prerelease of the same numbers: 1.2.0 is higher than 1.2.0-rc.
        if (a.Prerelease.Length == 0 || b.Prerelease.Length == 0)
        {
            return a.Prerelease.Length == b.Prerelease.Length
                ? 0 : a.Prerelease.Length == 0 ? 1 : -1;
        }
        // A purely numeric identifier ranks below an alphanumeric one. When one list is a prefix
        // of the other, the shorter list is lower, so rc is lower than rc.1.
        for (int i = 0; i < Math.Max(a.Prerelease.Length, b.Prerelease.Length); i++)
        {
            if (i == a.Prerelease.Length) return -1;
            if (i == b.Prerelease.Length) return 1;
            bool ln = int.TryParse(a.Prerelease[i], out int li);
            bool rn = int.TryParse(b.Prerelease[i], out int ri);
            int result = ln && rn ? li.CompareTo(ri)
                : ln ? -1 : rn ? 1
                : StringComparer.Ordinal.Compare(a.Prerelease[i], b.Prerelease[i]);
            if (result != 0) return result;
        }
        return 0;
    }

    internal static (int[] Numbers, string[] Prerelease) Parse(string value)
    {
        // Build metadata after the first '+' is dropped, then the split happens at the first '-'
        // only. For example, "1.0.0-rc-1+b5" gives numbers [1,0,0] and prerelease ["rc-1"].
        string[] mainAndBuild = value.Split('+')[0].Split('-', 2);
        return (
            mainAndBuild[0].Split('.').Select(int.Parse).ToArray(),
            mainAndBuild.Length == 1 ? [] : mainAndBuild[1].Split('.'));
    }
}

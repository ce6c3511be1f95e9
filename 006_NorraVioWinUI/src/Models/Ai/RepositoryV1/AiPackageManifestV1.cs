/*
 * Immutable records describing a package's quality and speed ratings with a recommendation tier,
 * each file's path, role, byte size and SHA-256 hash, and its hardware requirements in MiB.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV1;

public sealed record AiPackageQualityV1(
    int Quality,
    int Speed,
    int MemoryEfficiency,
    AiRecommendationTierV1 RecommendationTier);

public sealed record AiPackageFileV1(
    string Path,
    AiPackageFileRoleV1 Role,
    long SizeBytes,
    string Sha256);

/// <summary>
/// RAM limits are required, while both VRAM limits are nullable, so a manifest can leave GPU memory
/// unstated.
/// </summary>
public sealed record AiPackageHardwareRequirementsV1(
    long MinimumRamMiB,
    long RecommendedRamMiB,
    long? MinimumVramMiB,
    long? RecommendedVramMiB,
    bool GpuRequired,
    bool NvidiaRequired);

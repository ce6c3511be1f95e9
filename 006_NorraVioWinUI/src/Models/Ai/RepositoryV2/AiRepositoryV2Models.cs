/*
 * Immutable records that carry AI execution profile data: identities, an install plan with byte
 * totals, hardware eligibility input and result, and readiness state. As records, they compare by
 * value, so two identities with equal fields are equal.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>
/// Pairs an id with a version, so two versions of one profile are distinct identities.
/// </summary>
public readonly record struct AiExecutionProfileIdentity(string ProfileId, string ProfileVersion);

public readonly record struct AiArtifactReleaseIdentity(
    string PackageId,
    string PackageVersion,
    AiPlatform Platform,
    AiArchitecture Architecture);

public sealed record AiExecutionProfileInstallPlan(
    AiExecutionProfileIdentity Profile,
    AiExecutionTarget Target,
    IReadOnlyList<AiProfileInstallPlanComponent> Components,
    long TotalDownloadBytes,
    long EstimatedInstalledBytes,
    IReadOnlyList<string> BlockingIssues)
{
    /// <summary>
    /// Recomputed on each read; any blocking issue, whatever its text, blocks install, and an empty
    /// list allows it.
    /// </summary>
    public bool CanInstall => BlockingIssues.Count == 0;
}

public sealed record AiHardwareEligibilityInput(
    long RamMiB,
    long VramMiB,
    IReadOnlySet<string> AvailableBackendIds);

public sealed record AiHardwareEligibilityResult(
    bool Eligible,
    IReadOnlyList<string> BlockingReasons);

public sealed record AiProfileReadinessResult(
    AiExecutionProfileIdentity Profile,
    AiProfileReadinessStage Stage,
    bool Installed,
    bool Configured,
    bool Verified,
    bool Ready,
    IReadOnlyList<string> Reasons);


/*
 * Immutable records describe an AI execution profile and its memory estimates, ranked traits and
 * verification probe, with AiExecutionProfile composing the other three. Record equality compares
 * IReadOnlyList properties by reference, not by their contents.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>
/// Each MiB figure is a plain long, and no range or sign check is made here.
/// </summary>
public sealed record AiResourceEnvelope(
    long ExpectedResidentRamMiB,
    long ExpectedResidentVramMiB,
    long EstimatedTransientRamMiB,
    long EstimatedTransientVramMiB,
    string LoadCostClass,
    string ResourceSharingGroup,
    AiConcurrencyMode SupportedConcurrencyMode);

/// <summary>
/// The tiers are unchecked ints, so any bounds must be enforced by whoever builds these records.
/// </summary>
public sealed record AiModelCharacteristics(
    int QualityTier,
    int ThroughputTier,
    int MemoryEfficiencyTier,
    int LoadCostTier,
    int ContextTier,
    IReadOnlyList<AiPortfolioRole> PortfolioRoles);

public sealed record AiVerificationContract(string ProbeId, bool Required);

public sealed record AiExecutionProfile(
    AiExecutionProfileIdentity Identity,
    string DisplayName,
    string Description,
    string ModelFamily,
    IReadOnlyList<string> Capabilities,
    string AdapterId,
    IReadOnlyList<AiExecutionTarget> Targets,
    IReadOnlyList<AiExecutionProfileComponent> Components,
    AiHardwareRequirements Hardware,
    AiResourceEnvelope ResourceEnvelope,
    AiModelCharacteristics Characteristics,
    AiVerificationContract Verification);

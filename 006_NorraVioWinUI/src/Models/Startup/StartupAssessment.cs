/*
 * Immutable snapshot of the state gathered at startup. The nine required parts must be set when
 * the record is created. The optional profile fields, the decision flags and the diagnostic code
 * default to null or false.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record StartupAssessment
{
    public required DistributionState Distribution { get; init; }
    public required BootstrapState Bootstrap { get; init; }
    public required EntitlementSnapshot Entitlement { get; init; }
    public required TeachingDataState TeachingData { get; init; }
    public required MachineAiState MachineAi { get; init; }
    public required ModelSetupState ModelSetup { get; init; }
    public required PersonalizationState Personalization { get; init; }
    public required ApplicationUpdateState ApplicationUpdate { get; init; }
    public required StartupRecoveryState Recovery { get; init; }
    public string? ActiveTeachingDataProfileId { get; init; }
    public DataProfileSourceKind? ActiveTeachingDataSourceKind { get; init; }
    public bool EntitlementDecisionRecorded { get; init; }
    public bool EldeNorSetupExplicitlySkipped { get; init; }
    /// <summary>
    /// Skipping setup and recording a setup decision are independent flags. Nothing here ties one
    /// to the other.
    /// </summary>
    public bool EldeNorSetupDecisionRecorded { get; init; }
    public string? SafeDiagnosticCode { get; init; }
}

/*
 * Immutable records hold the result of application startup preparation, and each preparation
 * result embeds a StartupProcessEvidence snapshot of what existed at process start and after
 * startup.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Trailing flags default to false and FailureClassification to null, so a result built from only
/// the required fields reports nothing created, opened, initialized or usable.
/// </summary>
public sealed record ApplicationStartupPreparation(
    BootstrapStoreInitializationResult Bootstrap,
    string TeachingDatabasePath,
    bool HasUsableTeachingDataProfile,
    DataProfileDescriptor ActiveProfile,
    TeachingDatabaseStartupState DatabaseState,
    string DatabaseMessage,
    StartupProcessEvidence StartupEvidence,
    bool DatabaseCreatedDuringPreparation = false,
    bool DatabaseOpenedDuringPreparation = false,
    bool SchemaInitializedDuringPreparation = false,
    bool DatabaseUsable = false,
    string? FailureClassification = null);

/// <summary>
/// The nullable bools default to null, a value kept distinct from false.
/// </summary>
public sealed record StartupProcessEvidence(
    bool BootstrapStoreExistedAtProcessStart,
    bool SuccessfulInstallationMarkerExistedAtProcessStart,
    bool ProfileExistedAtProcessStart,
    bool ProfileCreatedDuringCurrentLaunch = false,
    bool LegacyDatabaseFound = false,
    string? LegacyDatabasePath = null,
    bool VaultExistedAtProcessStart = false,
    bool? VaultExistsAfterStartup = null,
    bool? DatabaseVaultBindingVerified = null,
    string? ConfiguredDatabasePath = null,
    bool? DatabaseFileExistsAfterStartup = null)
{
    /// <summary>
    /// Reads only the marker flag observed at process start.
    /// </summary>
    public bool HasPreviousSuccessfulInstallation => SuccessfulInstallationMarkerExistedAtProcessStart;
}

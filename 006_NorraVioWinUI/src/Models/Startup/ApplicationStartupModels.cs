/*
 * Defines the startup vocabularies: bootstrap store state, cloud backup provider and copy state,
 * teaching data state and storage scope, personalization, onboarding, blocking reasons, recovery
 * state and distribution channel. Every member is implicitly numbered from zero in declaration
 * order, and there are no aliases.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum BootstrapState
{
    Missing,
    Ready,
    NeedsMigration,
    Corrupt,
    RecoveryRequired,
}

public enum CloudBackupProviderType
{
    None,
    OneDrive,
    GoogleDrive,
    Dropbox,
    Nextcloud,
    CustomSyncedFolder,
    NorraVioCloud,
}

public enum CloudBackupCopyState
{
    NotConfigured,
    Pending,
    Copied,
    Failed,
    DestinationUnavailable,
}

/// <summary>
/// TeachingDataState shares many names with DataProfileAvailabilityState but not their numbers:
/// Available is 1 here and 0 there. Converting between the two must go by name or an explicit
/// mapping, not a cast.
/// </summary>
public enum TeachingDataState
{
    FirstRun,
    Available,
    Missing,
    Unavailable,
    Locked,
    AccessDenied,
    InvalidDatabase,
    SchemaTooNew,
    MigrationFailed,
    ImportCandidateAvailable,
    CloudRestoreAvailable,
    NeedsMigration,
    Corrupt,
}

public enum TeachingDatabaseStorageScope
{
    Personal,
    SharedMachine,
    Custom,
}

public enum PersonalizationState
{
    Complete,
    Missing,
    Partial,
    Skipped,
    NotStarted,
    NeedsClassroom,
}

public enum OnboardingSessionStatus
{
    InProgress,
    Suspended,
    Completed,
    Abandoned,
}

public enum StartupBlockingReason
{
    BootstrapStoreCorrupt,
    TeachingDataUnavailable,
    TeachingDataCorrupt,
    EntitlementRecoveryRequired,
    ExplicitOnboardingIncomplete,
}

public enum StartupRecoveryState
{
    None,
    InterruptedOnboarding,
    InterruptedDownload,
    InterruptedInstallation,
    InterruptedUpdate,
    DatabaseRecoveryRequired,
    EntitlementRecoveryRequired,
}

public enum DistributionState
{
    MicrosoftStore,
    DirectInstaller,
    Development,
    Unknown,
}

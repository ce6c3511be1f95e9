/*
 * Contracts for application startup: a fault hook, a persistent bootstrap store, and update
 * checking. The store keeps installation state, data profiles with a default, onboarding sessions,
 * a recovery journal, update and entitlement projections per provider kind, teaching database
 * backups, backup settings and the export reminder, mostly as matching getter and save pairs.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IApplicationBootstrapFaultInjector
{
    void ThrowIfRequested(string checkpoint);
}

public interface IApplicationBootstrapStore
{
    string StorePath { get; }
    BootstrapStoreInitializationResult Initialize();
    ApplicationInstallationState GetInstallation();
    void SaveInstallation(ApplicationInstallationState installation);
    IReadOnlyList<DataProfileDescriptor> GetDataProfiles();
    DataProfileDescriptor GetDefaultDataProfile();
    void SaveDataProfile(DataProfileDescriptor profile);
    void SetDefaultDataProfile(string profileId);
    OnboardingSession GetLatestOnboardingSession();
    /// <summary>
    /// The resumable session is nullable, while the latest session is not.
    /// </summary>
    OnboardingSession? GetResumableOnboardingSession();
    void SaveOnboardingSession(OnboardingSession session);
    IReadOnlyList<StartupRecoveryJournalEntry> GetPendingRecoveryEntries();
    void SaveRecoveryEntry(StartupRecoveryJournalEntry entry);
    /// <summary>
    /// Recovery entries are saved one at a time but completed together by operation kind.
    /// </summary>
    void CompleteRecoveryEntries(string operationKind);
    ApplicationUpdateProjection GetApplicationUpdateState(string providerKind);
    void SaveApplicationUpdateState(ApplicationUpdateProjection projection);
    IReadOnlyList<EntitlementMetadataProjection> GetEntitlementMetadata();
    /// <summary>
    /// The per-provider overload may return null; the list form does not.
    /// </summary>
    EntitlementMetadataProjection? GetEntitlementMetadata(string providerKind);
    void SaveEntitlementMetadata(EntitlementMetadataProjection projection);
    IReadOnlyList<TeachingDatabaseBackupDescriptor> GetTeachingDatabaseBackups(string logicalDatabaseId);
    void SaveTeachingDatabaseBackup(TeachingDatabaseBackupDescriptor backup);
    void RemoveTeachingDatabaseBackup(string backupId);
    BackupSettingsProjection GetBackupSettings();
    void SaveBackupSettings(BackupSettingsProjection settings);
    StudentVaultExportReminderProjection GetStudentVaultExportReminder();
    void SaveStudentVaultExportReminder(StudentVaultExportReminderProjection projection);
}

public interface IApplicationUpdateProvider
{
    string ProviderKind { get; }
    /// <summary>
    /// CanHandle tests whether this provider fits a given distribution state.
    /// </summary>
    bool CanHandle(DistributionState distribution);
    Task<ApplicationUpdateCheckResult> CheckAsync(ApplicationUpdateCheckContext context, CancellationToken cancellationToken = default);
}

public interface IApplicationUpdateService
{
    /// <summary>
    /// Channel defaults to the string Stable.
    /// </summary>
    Task<ApplicationUpdateCheckResult> CheckAsync(string channel = "Stable", CancellationToken cancellationToken = default);
}

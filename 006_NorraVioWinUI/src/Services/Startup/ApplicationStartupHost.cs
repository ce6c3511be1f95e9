/*
 * Prepares the teaching database for startup. It initializes the bootstrap store and records
 * evidence of what existed at process start. It then resolves a data profile: first from the
 * store, then from a legacy database file beside the application, and finally by registering or
 * creating a database at the default path. An existing available database is backed up, passed
 * through schema initialization and inspected again. First-run and schema failures come back as an
 * ApplicationStartupPreparation with a failure code. MarkInstallationReady writes the installation
 * record whose presence Prepare reads as the successful-installation marker, and
 * GetUnusedDatabasePath keeps a new database from replacing an existing file.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NorraVio.Database;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public static class ApplicationStartupHost
{
    public static ApplicationStartupPreparation Prepare(
        IApplicationBootstrapStore store,
        string applicationBaseDirectory,
        DistributionState distribution,
        string applicationChannel,
        string applicationVersion,
        string? defaultTeachingDataPath = null,
        StartupProcessEvidence? processStartEvidence = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Checked before Initialize so the evidence reflects whether the store file was present
        // before this launch touched it.
        var existingInstallationStore = File.Exists(store.StorePath);
        var initialization = store.Initialize();
        // Evidence supplied by the caller is used as given. Otherwise the installation and profile
        // are only queried when the store is Ready. Each return copies this record with `with` and
        // fills in the path and file-existence fields.
        var evidence = processStartEvidence ?? new StartupProcessEvidence(
            BootstrapStoreExistedAtProcessStart: existingInstallationStore,
            SuccessfulInstallationMarkerExistedAtProcessStart: initialization.State == BootstrapState.Ready && store.GetInstallation() is not null,
            ProfileExistedAtProcessStart: initialization.State == BootstrapState.Ready && store.GetDefaultDataProfile() is not null,
            ProfileCreatedDuringCurrentLaunch: false,
            LegacyDatabaseFound: false,
            LegacyDatabasePath: null,
            ConfiguredDatabasePath: null,
            DatabaseFileExistsAfterStartup: null);
        // A null, empty or whitespace argument falls back to the default path. The result is
        // normalized to a full path and serves both as the first-run location and as the reported
        // path on early failures.
        var fallbackPath = Path.GetFullPath(string.IsNullOrWhiteSpace(defaultTeachingDataPath) ? GetDefaultTeachingDataPath() : defaultTeachingDataPath);
        // When the store is not Ready no profile is read, and the result is Unavailable with the
        // store's own message.
        if (initialization.State != BootstrapState.Ready)
        {
            return new ApplicationStartupPreparation(
                initialization,
                fallbackPath,
                false,
                null,
                TeachingDatabaseStartupState.Unavailable,
                initialization.Message,
                evidence with { ConfiguredDatabasePath = fallbackPath, DatabaseFileExistsAfterStartup = File.Exists(fallbackPath) },
                false,
                false,
                false,
                false,
                null);
        }

        var now = DateTimeOffset.UtcNow;
        var profile = store.GetDefaultDataProfile();
        var profileCreatedDuringLaunch = false;
        var migrationSucceeded = false;
        // Starts true only for a profile already in the store. A legacy-discovered profile starts
        // false, so if the schema step does not save it, the final availability check does.
        var performedStartupMigrationWork = profile is not null;
        string? legacyPath = null;
        var legacyFound = false;
        if (profile is null)
        {
            // Looks only in the application base directory for the fixed legacy file name. A hit
            // becomes an in-memory default profile with a fresh ProfileId and a "legacy-" prefixed
            // logical id, not yet saved.
            var legacy = Path.Combine(Path.GetFullPath(applicationBaseDirectory), "solderenassistant.db");
            if (File.Exists(legacy))
            {
                legacyFound = true;
                legacyPath = legacy;
                profile = new DataProfileDescriptor
                {
                    ProfileId = Guid.NewGuid().ToString("N"),
                    DisplayName = "Existing NorraVio data",
                    DatabasePath = legacy,
                    LogicalDatabaseId = "legacy-" + Guid.NewGuid().ToString("N"),
                    LastOpenedUtc = now,
                    AvailabilityState = DataProfileAvailabilityState.Available,
                    IsDefault = true,
                    SourceKind = DataProfileSourceKind.LegacyDiscovered,
                    StorageScope = TeachingDatabaseStorageScope.Custom,
                };
            }
        }

        if (profile is null)
        {
            // With no profile and no legacy file, an installation that the evidence says succeeded
            // before is reported as Missing instead of starting over with a new empty database.
            if (evidence.HasPreviousSuccessfulInstallation)
            {
                return new ApplicationStartupPreparation(
                    initialization,
                    fallbackPath,
                    false,
                    null,
                    TeachingDatabaseStartupState.Missing,
                    "A previously initialized installation has no active teaching-data profile.",
                    evidence with
                    {
                        LegacyDatabaseFound = legacyFound,
                        LegacyDatabasePath = legacyPath,
                        ConfiguredDatabasePath = fallbackPath,
                        DatabaseFileExistsAfterStartup = File.Exists(fallbackPath),
                    },
                    false,
                    false,
                    false,
                    false,
                    null);
            }

            try
            {
                var profiles = new TeachingDataProfileService(store);
                // A database that already sits at the default path and inspects as Available is
                // registered as Imported rather than replaced. Otherwise a new database is created
                // at a free path: an unusable C:\Data\teaching.db yields C:\Data\teaching-new-<32
                // hex digits>.db.
                if (File.Exists(fallbackPath) && TeachingDatabaseInspector.Inspect(fallbackPath).State == TeachingDatabaseStartupState.Available)
                {
                    profile = profiles.RegisterExisting(fallbackPath, "My teaching data", DataProfileSourceKind.Imported, true);
                }
                else
                {
                    var requestedPath = GetUnusedDatabasePath(fallbackPath);
                    profile = profiles.CreateNew(requestedPath, "My teaching data", true);
                    profileCreatedDuringLaunch = true;
                }

                performedStartupMigrationWork = true;
            }
            catch (Exception exception)
            {
                // Logs the exception type, the SQLite error code when the exception is a
                // SqliteException (empty otherwise) and the path. The result carries the
                // FirstRunInitializationFailed code.
                StartupDiagnostics.Write($"sqlite-teaching-first-run-failed; exception={exception.GetType().Name}; code={(exception as SqliteException)?.SqliteErrorCode}; path={fallbackPath}");
                return new ApplicationStartupPreparation(
                    initialization,
                    fallbackPath,
                    false,
                    null,
                    TeachingDatabaseStartupState.Unavailable,
                    "A new teaching database could not be created: " + exception.GetType().Name + ".",
                    evidence with
                    {
                        LegacyDatabaseFound = legacyFound,
                        LegacyDatabasePath = legacyPath,
                        ConfiguredDatabasePath = fallbackPath,
                        DatabaseFileExistsAfterStartup = File.Exists(fallbackPath),
                    },
                    false,
                    false,
                    false,
                    false,
                    "FirstRunInitializationFailed");
            }
        }

        // Runs for every resolved profile, including one just created, and maps the inspected
        // state onto the profile's availability.
        var inspection = TeachingDatabaseInspector.Inspect(profile.DatabasePath);
        var available = inspection.State == TeachingDatabaseStartupState.Available;
        var updatedProfile = profile with { AvailabilityState = ToAvailability(inspection.State) };
        // A database created during this launch counts as attempted and skips the
        // backup-and-schema block below.
        var migrationAttempted = profileCreatedDuringLaunch;
        // Only an existing database that inspected as Available is backed up and upgraded. Any
        // other state goes straight to the final save check with its inspected availability.
        if (!profileCreatedDuringLaunch && inspection.State == TeachingDatabaseStartupState.Available)
        {
            try
            {
                // Backups are best effort: any exception here is swallowed, so a failed backup
                // does not block schema initialization. A schema version below 2 also gets a
                // PreMigration backup besides the automatic one.
                try
                {
                    var startupBackups = new TeachingDatabaseBackupService(store);
                    startupBackups.CreateAutomaticBackup(updatedProfile);
                    if (inspection.SchemaVersion < 2)
                    {
                        startupBackups.CreateBackup(updatedProfile, TeachingDatabaseBackupType.PreMigration);
                    }
                }
                catch (Exception)
                {
                }
                // After schema initialization the file is inspected again, since EnsureCreated
                // returning does not by itself show the database passes inspection.
                SqliteDatabaseInitializer.EnsureCreated(profile.DatabasePath);
                migrationAttempted = true;
                migrationSucceeded = true;
                inspection = TeachingDatabaseInspector.Inspect(profile.DatabasePath);
                available = inspection.State == TeachingDatabaseStartupState.Available;
                updatedProfile = updatedProfile with
                {
                    AvailabilityState = available ? DataProfileAvailabilityState.Available : ToAvailability(inspection.State),
                };
                // Throwing here sends a failed re-inspection through the same catch as an
                // exception from EnsureCreated, so both end as MigrationFailed.
                if (!available)
                {
                    throw new InvalidDataException("The teaching database did not pass inspection after schema initialization.");
                }

                store.SaveDataProfile(updatedProfile);
                performedStartupMigrationWork = true;
            }
            catch (Exception exception)
            {
                // Logs the schema version read before initialization, showing which version failed
                // to upgrade.
                StartupDiagnostics.Write($"sqlite-teaching-schema-failed; exception={exception.GetType().Name}; code={(exception as SqliteException)?.SqliteErrorCode}; path={profile.DatabasePath}; priorSchema={inspection.SchemaVersion}");
                // The profile is marked MigrationFailed and saved. A recovery journal entry
                // requiring user action is only added when the evidence says the installation
                // marker existed at process start.
                updatedProfile = updatedProfile with { AvailabilityState = DataProfileAvailabilityState.MigrationFailed };
                try
                {
                    store.SaveDataProfile(updatedProfile);
                    performedStartupMigrationWork = true;
                    if (evidence.SuccessfulInstallationMarkerExistedAtProcessStart)
                    {
                        store.SaveRecoveryEntry(new StartupRecoveryJournalEntry
                        {
                            JournalId = Guid.NewGuid().ToString("N"),
                            OperationKind = "Database",
                            Stage = "MigrationFailed",
                            CreatedUtc = DateTimeOffset.UtcNow,
                            UpdatedUtc = DateTimeOffset.UtcNow,
                            RecoveryPayloadJson = "{\"classification\":\"MigrationFailed\"}",
                            Status = RecoveryJournalStatus.RequiresUserAction,
                        });
                    }
                }
                catch (Exception recordException)
                {
                    // A failure while recording the failure is only logged, and the
                    // MigrationFailed result is still returned.
                    StartupDiagnostics.Write($"sqlite-teaching-recovery-metadata-failed; exception={recordException.GetType().Name}; code={(recordException as SqliteException)?.SqliteErrorCode}");
                }

                // migrationSucceeded is reported as it stood when the exception occurred. It is
                // true only if EnsureCreated returned but re-inspection or the profile save then
                // failed.
                return new ApplicationStartupPreparation(
                    initialization,
                    profile.DatabasePath,
                    false,
                    updatedProfile,
                    TeachingDatabaseStartupState.MigrationFailed,
                    "The teaching database could not be initialized: " + exception.GetType().Name + ".",
                    evidence with
                    {
                        ProfileCreatedDuringCurrentLaunch = profileCreatedDuringLaunch,
                        LegacyDatabaseFound = legacyFound,
                        LegacyDatabasePath = legacyPath,
                        ConfiguredDatabasePath = profile.DatabasePath,
                        DatabaseFileExistsAfterStartup = File.Exists(profile.DatabasePath),
                    },
                    profileCreatedDuringLaunch,
                    migrationSucceeded,
                    migrationAttempted,
                    false,
                    "MigrationFailed");
            }
        }

        // Saves when no startup work has persisted the profile yet, or when inspection changed its
        // availability. For example, a stored Available profile whose file now inspects as Locked
        // is saved as Locked. An Available profile that went through schema work was already saved
        // above and is not saved again.
        if (!performedStartupMigrationWork || updatedProfile.AvailabilityState != profile.AvailabilityState)
        {
            store.SaveDataProfile(updatedProfile);
        }

        // A database created in this launch is reported as FirstRun with a fixed message;
        // otherwise the inspected state and its SafeMessage pass through.
        return new ApplicationStartupPreparation(
            initialization,
            profile.DatabasePath,
            available,
            updatedProfile,
            profileCreatedDuringLaunch ? TeachingDatabaseStartupState.FirstRun : inspection.State,
            profileCreatedDuringLaunch ? "A new local teaching database was created." : inspection.SafeMessage,
            evidence with
            {
                ProfileCreatedDuringCurrentLaunch = profileCreatedDuringLaunch,
                LegacyDatabaseFound = legacyFound,
                LegacyDatabasePath = legacyPath,
                ConfiguredDatabasePath = profile.DatabasePath,
                DatabaseFileExistsAfterStartup = File.Exists(profile.DatabasePath),
            },
            profileCreatedDuringLaunch,
            migrationSucceeded,
            migrationAttempted,
            available,
            null);
    }

    /// <summary>
    /// The first call creates the record with a new id; the Store distribution gives
    /// PackagedPerUser and any other gives PerUser. Later calls keep the id, FirstStartedUtc and
    /// InstallMode, and refresh the start time, channels, schema version and last successful
    /// version.
    /// </summary>
    public static void MarkInstallationReady(
        IApplicationBootstrapStore store,
        DistributionState distribution,
        string applicationChannel,
        string applicationVersion)
    {
        ArgumentNullException.ThrowIfNull(store);
        var now = DateTimeOffset.UtcNow;
        var current = store.GetInstallation();
        store.SaveInstallation(current is null
            ? new ApplicationInstallationState
            {
                InstallationId = Guid.NewGuid().ToString("N"),
                SchemaVersion = 6,
                FirstStartedUtc = now,
                LastStartedUtc = now,
                DistributionChannel = distribution,
                ApplicationChannel = applicationChannel,
                InstallMode = distribution == DistributionState.MicrosoftStore ? "PackagedPerUser" : "PerUser",
                LastSuccessfulVersion = applicationVersion,
            }
            : current with
            {
                SchemaVersion = 6,
                LastStartedUtc = now,
                DistributionChannel = distribution,
                ApplicationChannel = applicationChannel,
                LastSuccessfulVersion = applicationVersion,
            });
    }

    public static string GetDefaultTeachingDataPath()
    {
        return ApplicationDataPaths.DefaultTeachingDatabasePath;
    }

    /// <summary>
    /// Returns the full path unchanged when no file or directory exists there. Otherwise it inserts
    /// "-new-" and a 32-hex-digit GUID before the extension, retrying until the name is free. A
    /// path with no parent directory throws.
    /// </summary>
    public static string GetUnusedDatabasePath(string requestedPath)
    {
        var fullPath = Path.GetFullPath(requestedPath);
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
        {
            return fullPath;
        }

        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The teaching-data directory is unavailable.");
        var stem = Path.GetFileNameWithoutExtension(fullPath);
        var extension = Path.GetExtension(fullPath);
        string candidate;
        do
        {
            candidate = Path.Combine(directory, $"{stem}-new-{Guid.NewGuid():N}{extension}");
        }
        while (File.Exists(candidate) || Directory.Exists(candidate));
        return candidate;
    }

    /// <summary>
    /// Maps inspection states one to one onto profile availability, renaming MigrationRequired to
    /// NeedsMigration. Any other state becomes Unavailable.
    /// </summary>
    private static DataProfileAvailabilityState ToAvailability(TeachingDatabaseStartupState state)
    {
        return state switch
        {
            TeachingDatabaseStartupState.Available => DataProfileAvailabilityState.Available,
            TeachingDatabaseStartupState.Missing => DataProfileAvailabilityState.Missing,
            TeachingDatabaseStartupState.Corrupt => DataProfileAvailabilityState.Corrupt,
            TeachingDatabaseStartupState.Locked => DataProfileAvailabilityState.Locked,
            TeachingDatabaseStartupState.AccessDenied => DataProfileAvailabilityState.AccessDenied,
            TeachingDatabaseStartupState.InvalidDatabase => DataProfileAvailabilityState.InvalidDatabase,
            TeachingDatabaseStartupState.SchemaTooNew => DataProfileAvailabilityState.SchemaTooNew,
            TeachingDatabaseStartupState.MigrationRequired => DataProfileAvailabilityState.NeedsMigration,
            TeachingDatabaseStartupState.MigrationFailed => DataProfileAvailabilityState.MigrationFailed,
            _ => DataProfileAvailabilityState.Unavailable,
        };
    }
}

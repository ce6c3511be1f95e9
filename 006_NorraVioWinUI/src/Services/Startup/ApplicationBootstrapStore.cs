/*
 * Keeps the application's startup state in one SQLite file at StorePath: the installation record,
 * data profiles, onboarding sessions, recovery journal, update and entitlement metadata, backup
 * records and two single-row settings tables. Initialize creates or upgrades the schema in one
 * transaction and caches its outcome. Every data read or write first calls RequireReady, which
 * runs Initialize and throws unless the result is Ready. Each operation holds the instance lock,
 * opens its own unpooled connection through OpenConnection and disposes it before returning.
 * Private Read helpers map rows to models, with dates stored as UTC round-trip text and enums
 * stored by member name.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Thread safety covers only this instance. Two instances on the same file share nothing but
/// SQLite's own file locking, which the busy_timeout set in OpenConnection waits on for up to five
/// seconds.
/// </summary>
public sealed class ApplicationBootstrapStore : IApplicationBootstrapStore
{
    public const int CurrentSchemaVersion = 6;

    /// <summary>
    /// Monitor lock taken by every data method. Initialize is also entered through RequireReady
    /// while the lock is already held, which works because a C# lock can be re-entered by the
    /// thread that owns it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Optional hook called at named points inside SaveDataProfile's transaction. When it is null,
    /// the null-conditional calls do nothing.
    /// </summary>
    private readonly IApplicationBootstrapFaultInjector? _faults;
    /// <summary>
    /// Last initialization outcome. Only a Ready result short-circuits later Initialize calls. A
    /// Corrupt or RecoveryRequired result is stored, but the next call runs the whole setup again.
    /// </summary>
    private BootstrapStoreInitializationResult? _initialization;

    public ApplicationBootstrapStore(string? storePath = null, IApplicationBootstrapFaultInjector? faults = null)
    {
        _faults = faults;
        // Null, empty or whitespace input falls back to the default location. GetFullPath makes a
        // relative path absolute against the process's current directory, so every later operation
        // and diagnostic uses one fixed file.
        StorePath = Path.GetFullPath(string.IsNullOrWhiteSpace(storePath) ? GetDefaultStorePath() : storePath);
    }

    public string StorePath { get; }

    /// <summary>
    /// Resolved from ApplicationDataPaths. The constructor uses it only when it receives no usable
    /// path.
    /// </summary>
    public static string GetDefaultStorePath() => ApplicationDataPaths.BootstrapStorePath;

    /// <summary>
    /// Creates any missing tables, indexes and columns, backfills storage_scope, and commits all of
    /// it in one transaction, then records a result. Expected failures are not thrown. Corruption
    /// maps to Corrupt, and the listed I/O, access, argument, operation and SQLite errors map to
    /// RecoveryRequired. Both failure results carry schema version 0. Exception types outside those
    /// filters still propagate to the caller.
    /// </summary>
    public BootstrapStoreInitializationResult Initialize()
    {
        lock (_gate)
        {
            // A Ready store returns at once, so the schema script normally runs once per instance.
            // After a failure, every call runs the full setup again, including each implicit call
            // from RequireReady.
            if (_initialization?.State == BootstrapState.Ready)
                return _initialization;

            // Checked before anything touches the disk, because creating the directory and opening
            // the connection would make the file exist. The flag only chooses between the Created
            // and Ready result codes.
            bool existed = File.Exists(StorePath);
            try
            {
                // ReadWriteCreate mode creates the database file but not missing parent folders,
                // so they are created here. GetDirectoryName returns null for a root path; that
                // becomes an InvalidOperationException, which the second catch reports as
                // Unavailable.
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)
                    ?? throw new InvalidOperationException("The bootstrap-store directory is unavailable."));
                using SqliteConnection connection = OpenConnection();
                using SqliteTransaction transaction = connection.BeginTransaction();
                using SqliteCommand command = connection.CreateCommand();
                // Microsoft.Data.Sqlite requires every command on a connection with a pending
                // transaction to have that transaction assigned, so each command in this method
                // sets it.
                command.Transaction = transaction;
                // Every statement uses IF NOT EXISTS, so the script can run again on an existing
                // file. It never reshapes tables that already exist, which is why EnsureColumn
                // follows. The partial unique index lets at most one data_profiles row have
                // is_default = 1. The backups index matches the per-database newest-first listing
                // in GetTeachingDatabaseBackups.
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS application_installation (
                        installation_id TEXT PRIMARY KEY NOT NULL,
                        schema_version INTEGER NOT NULL,
                        first_started_utc TEXT NOT NULL,
                        last_started_utc TEXT NOT NULL,
                        distribution_channel TEXT NOT NULL,
                        application_channel TEXT NOT NULL,
                        install_mode TEXT NOT NULL,
                        last_successful_version TEXT NULL
                    );

                    CREATE TABLE IF NOT EXISTS data_profiles (
                        profile_id TEXT PRIMARY KEY NOT NULL,
                        display_name TEXT NOT NULL,
                        database_path TEXT NOT NULL,
                        logical_database_id TEXT NOT NULL,
                        last_opened_utc TEXT NULL,
                        availability_state TEXT NOT NULL,
                        is_default INTEGER NOT NULL DEFAULT 0,
                        source_kind TEXT NOT NULL,
                        storage_scope TEXT NULL
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS ux_data_profiles_default
                        ON data_profiles(is_default) WHERE is_default = 1;

                    CREATE TABLE IF NOT EXISTS onboarding_sessions (
                        session_id TEXT PRIMARY KEY NOT NULL,
                        started_utc TEXT NOT NULL,
                        last_updated_utc TEXT NOT NULL,
                        current_step TEXT NULL,
                        completed_steps_json TEXT NOT NULL,
                        selected_edition TEXT NULL,
                        selected_model_folder TEXT NULL,
                        selected_setup_mode TEXT NULL,
                        status TEXT NOT NULL,
                        safe_error_category TEXT NULL
                    );

                    CREATE TABLE IF NOT EXISTS startup_recovery_journal (
                        journal_id TEXT PRIMARY KEY NOT NULL,
                        operation_kind TEXT NOT NULL,
                        stage TEXT NOT NULL,
                        created_utc TEXT NOT NULL,
                        updated_utc TEXT NOT NULL,
                        recovery_payload_json TEXT NOT NULL,
                        status TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS application_update_state (
                        provider_kind TEXT PRIMARY KEY NOT NULL,
                        channel TEXT NOT NULL,
                        last_check_utc TEXT NULL,
                        available_version TEXT NULL,
                        download_state TEXT NOT NULL,
                        safe_error_category TEXT NULL
                    );

                    CREATE TABLE IF NOT EXISTS entitlement_metadata (
                        provider_kind TEXT PRIMARY KEY NOT NULL,
                        entitlement_family TEXT NULL,
                        campaign_or_program_id TEXT NULL,
                        edition TEXT NOT NULL,
                        status TEXT NOT NULL,
                        valid_from_utc TEXT NULL,
                        valid_until_utc TEXT NULL,
                        offline_grace_until_utc TEXT NULL,
                        last_successful_check_utc TEXT NULL,
                        next_check_after_utc TEXT NULL,
                        highest_observed_utc TEXT NULL,
                        trusted_application_build_utc TEXT NULL,
                        issuer_key_fingerprint TEXT NULL,
                        safe_failure_category TEXT NULL,
                        device_binding_version INTEGER NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS teaching_database_backups (
                        backup_id TEXT PRIMARY KEY NOT NULL,
                        logical_database_id TEXT NOT NULL,
                        source_database_path TEXT NOT NULL,
                        backup_path TEXT NOT NULL,
                        created_utc TEXT NOT NULL,
                        backup_type TEXT NOT NULL,
                        schema_version INTEGER NOT NULL,
                        application_version TEXT NULL,
                        is_validated INTEGER NOT NULL,
                        file_size_bytes INTEGER NOT NULL,
                        boundary_state TEXT NOT NULL DEFAULT 'Unknown',
                        sha256 TEXT NULL,
                        cloud_copy_state TEXT NOT NULL DEFAULT 'NotConfigured',
                        cloud_copied_utc TEXT NULL,
                        school_year_label TEXT NULL,
                        trigger_classroom_id TEXT NULL
                    );
                    CREATE INDEX IF NOT EXISTS ix_teaching_database_backups_database_created
                        ON teaching_database_backups(logical_database_id, created_utc DESC);

                    CREATE TABLE IF NOT EXISTS backup_settings (
                        settings_key TEXT PRIMARY KEY NOT NULL,
                        automatic_local_backup_enabled INTEGER NOT NULL,
                        local_backup_repository_path TEXT NOT NULL,
                        cloud_backup_enabled INTEGER NOT NULL,
                        cloud_provider_type TEXT NOT NULL,
                        cloud_destination_path TEXT NULL,
                        last_successful_local_backup_utc TEXT NULL,
                        last_successful_cloud_copy_utc TEXT NULL
                    );

                    CREATE TABLE IF NOT EXISTS student_vault_export_reminder (
                        settings_key TEXT PRIMARY KEY NOT NULL,
                        last_successful_export_utc TEXT NULL,
                        snoozed_until_utc TEXT NULL
                    );

                    PRAGMA user_version = 6;
                    """;
                // Runs every statement of the multi-statement text in order. If one fails
                // part-way, the uncommitted transaction is rolled back when it is disposed.
                command.ExecuteNonQuery();
                // An existing entitlement_metadata table keeps its old shape under CREATE TABLE IF
                // NOT EXISTS. These columns are therefore added here when absent, and each call
                // does nothing when the column is already present.
                EnsureColumn(connection, transaction, "entitlement_metadata", "entitlement_family", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "campaign_or_program_id", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "valid_from_utc", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "highest_observed_utc", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "trusted_application_build_utc", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "issuer_key_fingerprint", "TEXT NULL");
                EnsureColumn(connection, transaction, "entitlement_metadata", "safe_failure_category", "TEXT NULL");
                // SQLite allows ADD COLUMN with NOT NULL only when a non-null default is given.
                // Existing rows take 'Unknown', which ReadTeachingDatabaseBackup parses back into
                // TeachingDatabaseBackupBoundaryState.Unknown.
                EnsureColumn(
                    connection,
                    transaction,
                    "teaching_database_backups",
                    "boundary_state",
                    "TEXT NOT NULL DEFAULT 'Unknown'");
                EnsureColumn(connection, transaction, "teaching_database_backups", "sha256", "TEXT NULL");
                // Same rule as boundary_state: existing rows receive 'NotConfigured', which parses
                // back to CloudBackupCopyState.NotConfigured.
                EnsureColumn(
                    connection,
                    transaction,
                    "teaching_database_backups",
                    "cloud_copy_state",
                    "TEXT NOT NULL DEFAULT 'NotConfigured'");
                EnsureColumn(connection, transaction, "teaching_database_backups", "cloud_copied_utc", "TEXT NULL");
                EnsureColumn(connection, transaction, "teaching_database_backups", "school_year_label", "TEXT NULL");
                EnsureColumn(connection, transaction, "teaching_database_backups", "trigger_classroom_id", "TEXT NULL");
                // Must run before the backfill below, whose SELECT names storage_scope and would
                // fail on a table without that column.
                EnsureColumn(connection, transaction, "data_profiles", "storage_scope", "TEXT NULL");
                using (var scopeCommand = connection.CreateCommand())
                {
                    scopeCommand.Transaction = transaction;
                    // Only rows with no scope are selected, so running Initialize again on an
                    // already backfilled file updates nothing.
                    scopeCommand.CommandText = "SELECT profile_id, database_path FROM data_profiles WHERE storage_scope IS NULL;";
                    using SqliteDataReader reader = scopeCommand.ExecuteReader();
                    // The reader is drained into a list and closed before any UPDATE runs, so no
                    // row is rewritten while the query over those rows is still being stepped.
                    var updates = new List<(string ProfileId, string Path)>();
                    while (reader.Read())
                        updates.Add((reader.GetString(0), reader.GetString(1)));
                    reader.Close();

                    foreach ((string profileId, string path) in updates)
                    {
                        using var update = connection.CreateCommand();
                        update.Transaction = transaction;
                        update.CommandText = "UPDATE data_profiles SET storage_scope = $scope WHERE profile_id = $id;";
                        // The scope is inferred from the stored database path and saved as the
                        // enum member name, the same form SaveDataProfile writes and
                        // ParseStorageScope reads.
                        Add(update, "$scope", TeachingDatabaseLocationPolicy.InferScope(path).ToString());
                        Add(update, "$id", profileId);
                        update.ExecuteNonQuery();
                    }
                }
                // Commit makes the schema, the added columns and the backfill visible together. If
                // any earlier step throws, disposing the transaction rolls all of it back and the
                // file keeps its previous schema.
                transaction.Commit();

                // The code depends on whether the file existed before this call: a new file gives
                // BootstrapStore.Created, an existing one gives BootstrapStore.Ready. Both carry
                // CurrentSchemaVersion.
                _initialization = new BootstrapStoreInitializationResult(
                    BootstrapState.Ready,
                    existed ? "BootstrapStore.Ready" : "BootstrapStore.Created",
                    existed ? "Application bootstrap store is ready." : "Application bootstrap store was created.",
                    CurrentSchemaVersion);
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode is 11 or 26)
            {
                // SQLite result codes 11 and 26 are the corrupt-database and not-a-database codes.
                // This filter is checked before the broader catch, so those errors land here, and
                // the file is left in place as the message states.
                StartupDiagnostics.Write(
                    $"sqlite-bootstrap-initialize-corrupt; code={exception.SqliteErrorCode}; path={StorePath}");
                _initialization = new BootstrapStoreInitializationResult(
                    BootstrapState.Corrupt,
                    "BootstrapStore.Corrupt",
                    "The application bootstrap store is corrupt and was not replaced.",
                    0);
            }
            catch (Exception exception) when (
                exception is SqliteException or IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException)
            {
                // Any other SqliteException, plus the listed I/O, access, argument, operation and
                // not-supported errors, marks the store as needing recovery. For non-SQLite
                // exceptions the code field of this line is empty, because the cast yields null.
                StartupDiagnostics.Write(
                    $"sqlite-bootstrap-initialize-unavailable; exception={exception.GetType().Name}; " +
                    $"code={(exception as SqliteException)?.SqliteErrorCode}; path={StorePath}");
                _initialization = new BootstrapStoreInitializationResult(
                    BootstrapState.RecoveryRequired,
                    "BootstrapStore.Unavailable",
                    "The application bootstrap store is unavailable and requires recovery.",
                    0);
            }

            // A Ready result is the same object later calls return from the early exit.
            return _initialization;
        }
    }

    /// <summary>
    /// Returns the installation row with the earliest first_started_utc, or null when the table is
    /// empty. Sorting the stored text is chronological because Format writes fixed-width UTC
    /// round-trip strings.
    /// </summary>
    public ApplicationInstallationState? GetInstallation()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT installation_id, schema_version, first_started_utc, last_started_utc,
                       distribution_channel, application_channel, install_mode, last_successful_version
                FROM application_installation
                ORDER BY first_started_utc
                LIMIT 1;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadInstallation(reader) : null;
        }
    }

    /// <summary>
    /// Upserts by installation_id. On conflict every column except first_started_utc is replaced,
    /// so the first start time recorded for an id survives later saves that pass a different value.
    /// </summary>
    public void SaveInstallation(ApplicationInstallationState installation)
    {
        ArgumentNullException.ThrowIfNull(installation);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO application_installation (
                    installation_id, schema_version, first_started_utc, last_started_utc,
                    distribution_channel, application_channel, install_mode, last_successful_version)
                VALUES (
                    $installation_id, $schema_version, $first_started_utc, $last_started_utc,
                    $distribution_channel, $application_channel, $install_mode, $last_successful_version)
                ON CONFLICT(installation_id) DO UPDATE SET
                    schema_version = excluded.schema_version,
                    last_started_utc = excluded.last_started_utc,
                    distribution_channel = excluded.distribution_channel,
                    application_channel = excluded.application_channel,
                    install_mode = excluded.install_mode,
                    last_successful_version = excluded.last_successful_version;
                """;
            Add(command, "$installation_id", installation.InstallationId);
            Add(command, "$schema_version", installation.SchemaVersion);
            Add(command, "$first_started_utc", Format(installation.FirstStartedUtc));
            Add(command, "$last_started_utc", Format(installation.LastStartedUtc));
            // Stored by enum name. ReadInstallation parses it back with the case-sensitive
            // ParseEnum, so renaming a DistributionState member makes existing rows unreadable.
            Add(command, "$distribution_channel", installation.DistributionChannel.ToString());
            Add(command, "$application_channel", installation.ApplicationChannel);
            Add(command, "$install_mode", installation.InstallMode);
            Add(command, "$last_successful_version", installation.LastSuccessfulVersion);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Lists all profiles: the default first, then by latest last_opened_utc, then by display name.
    /// SQLite sorts NULL below every value, so under DESC never-opened profiles come after opened
    /// ones. An empty table gives an empty list.
    /// </summary>
    public IReadOnlyList<DataProfileDescriptor> GetDataProfiles()
    {
        lock (_gate)
        {
            RequireReady();
            var profiles = new List<DataProfileDescriptor>();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT profile_id, display_name, database_path, logical_database_id, last_opened_utc,
                       availability_state, is_default, source_kind, storage_scope
                FROM data_profiles
                ORDER BY is_default DESC, last_opened_utc DESC, display_name;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                profiles.Add(ReadDataProfile(reader));
            return profiles;
        }
    }

    /// <summary>
    /// Returns the is_default = 1 row, or null when no profile is default. The partial unique index
    /// allows at most one such row.
    /// </summary>
    public DataProfileDescriptor? GetDefaultDataProfile()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT profile_id, display_name, database_path, logical_database_id, last_opened_utc,
                       availability_state, is_default, source_kind, storage_scope
                FROM data_profiles
                WHERE is_default = 1
                LIMIT 1;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadDataProfile(reader) : null;
        }
    }

    /// <summary>
    /// Upserts one profile in a transaction. When the profile is the default, the existing default
    /// is cleared first, because the partial unique index would reject a second is_default = 1 row.
    /// The database path is stored as an absolute path, and the whole operation runs through
    /// StorageFailureBoundary.Execute under a fixed operation name.
    /// </summary>
    public void SaveDataProfile(DataProfileDescriptor profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Normalized before the lock and transaction, so a path that GetFullPath rejects throws
        // before any row changes.
        string normalizedPath = Path.GetFullPath(profile.DatabasePath);
        StorageFailureBoundary.Execute("Bootstrap.SaveDataProfile", () =>
        {
            lock (_gate)
            {
                RequireReady();
                using SqliteConnection connection = OpenConnection();
                using SqliteTransaction transaction = connection.BeginTransaction();
                // Clearing is skipped for a non-default save, so an existing default stays
                // default. Example: with A as default and B not, saving B with IsDefault true sets
                // A to 0, then the upsert sets B to 1, leaving exactly one default.
                if (profile.IsDefault)
                {
                    using var clear = connection.CreateCommand();
                    clear.Transaction = transaction;
                    clear.CommandText = "UPDATE data_profiles SET is_default = 0 WHERE is_default = 1;";
                    clear.ExecuteNonQuery();
                    // If a fault is raised here or at the BeforeCommit point, Commit is never
                    // reached. Disposal then rolls back both the cleared default and the upsert,
                    // so the previous default survives.
                    _faults?.ThrowIfRequested("SaveDataProfile.AfterClearDefault");
                }

                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                // On conflict every column but profile_id is replaced. Saving the current default
                // with IsDefault false therefore leaves no default profile.
                command.CommandText = """
                    INSERT INTO data_profiles (
                        profile_id, display_name, database_path, logical_database_id, last_opened_utc,
                        availability_state, is_default, source_kind, storage_scope)
                    VALUES (
                        $profile_id, $display_name, $database_path, $logical_database_id, $last_opened_utc,
                        $availability_state, $is_default, $source_kind, $storage_scope)
                    ON CONFLICT(profile_id) DO UPDATE SET
                        display_name = excluded.display_name,
                        database_path = excluded.database_path,
                        logical_database_id = excluded.logical_database_id,
                        last_opened_utc = excluded.last_opened_utc,
                        availability_state = excluded.availability_state,
                        is_default = excluded.is_default,
                        source_kind = excluded.source_kind,
                        storage_scope = excluded.storage_scope;
                    """;
                Add(command, "$profile_id", profile.ProfileId);
                Add(command, "$display_name", profile.DisplayName);
                Add(command, "$database_path", normalizedPath);
                Add(command, "$logical_database_id", profile.LogicalDatabaseId);
                Add(command, "$last_opened_utc", Format(profile.LastOpenedUtc));
                Add(command, "$availability_state", profile.AvailabilityState.ToString());
                Add(command, "$is_default", profile.IsDefault ? 1 : 0);
                Add(command, "$source_kind", profile.SourceKind.ToString());
                // Stored by member name. ParseStorageScope reads it back ignoring case, and infers
                // the scope from the path when the text is missing or does not parse.
                Add(command, "$storage_scope", profile.StorageScope.ToString());
                command.ExecuteNonQuery();
                _faults?.ThrowIfRequested("SaveDataProfile.BeforeCommit");
                transaction.Commit();
            }
        });
    }

    /// <summary>
    /// Makes one existing profile the default and stamps its last_opened_utc with the current UTC
    /// time, all in one transaction. A blank id throws ArgumentException before any database
    /// access.
    /// </summary>
    public void SetDefaultDataProfile(string profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId))
            throw new ArgumentException("A profile ID is required.", nameof(profileId));

        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            // Must run first because of the partial unique index. Setting the target row to 1
            // while another row still holds 1 would violate it.
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "UPDATE data_profiles SET is_default = 0 WHERE is_default = 1;";
                clear.ExecuteNonQuery();
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    UPDATE data_profiles
                    SET is_default = 1, last_opened_utc = $last_opened_utc
                    WHERE profile_id = $profile_id;
                    """;
                Add(command, "$last_opened_utc", Format(DateTimeOffset.UtcNow));
                Add(command, "$profile_id", profileId);
                // Zero rows updated means the id is unknown. The exception skips Commit, so the
                // clear above is rolled back and the previous default remains. profile_id is the
                // primary key, so more than one row cannot match.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("The requested data profile does not exist.");
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns the most recently updated session whose status is InProgress or Suspended, or null
    /// when there is none. Sessions with any other status are skipped here but are still returned
    /// by GetLatestOnboardingSession.
    /// </summary>
    public OnboardingSession? GetResumableOnboardingSession()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT session_id, started_utc, last_updated_utc, current_step, completed_steps_json,
                       selected_edition, selected_model_folder, selected_setup_mode, status, safe_error_category
                FROM onboarding_sessions
                WHERE status IN ('InProgress', 'Suspended')
                ORDER BY last_updated_utc DESC
                LIMIT 1;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadOnboardingSession(reader) : null;
        }
    }

    /// <summary>
    /// Same mapping as the resumable query without the status filter, so it returns the newest
    /// session of any status, or null for an empty table.
    /// </summary>
    public OnboardingSession? GetLatestOnboardingSession()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT session_id, started_utc, last_updated_utc, current_step, completed_steps_json,
                       selected_edition, selected_model_folder, selected_setup_mode, status, safe_error_category
                FROM onboarding_sessions
                ORDER BY last_updated_utc DESC
                LIMIT 1;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadOnboardingSession(reader) : null;
        }
    }

    /// <summary>
    /// Upserts by session_id. started_utc is written only on first insert and kept on later saves,
    /// while every other column is replaced.
    /// </summary>
    public void SaveOnboardingSession(OnboardingSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO onboarding_sessions (
                    session_id, started_utc, last_updated_utc, current_step, completed_steps_json,
                    selected_edition, selected_model_folder, selected_setup_mode, status, safe_error_category)
                VALUES (
                    $session_id, $started_utc, $last_updated_utc, $current_step, $completed_steps_json,
                    $selected_edition, $selected_model_folder, $selected_setup_mode, $status, $safe_error_category)
                ON CONFLICT(session_id) DO UPDATE SET
                    last_updated_utc = excluded.last_updated_utc,
                    current_step = excluded.current_step,
                    completed_steps_json = excluded.completed_steps_json,
                    selected_edition = excluded.selected_edition,
                    selected_model_folder = excluded.selected_model_folder,
                    selected_setup_mode = excluded.selected_setup_mode,
                    status = excluded.status,
                    safe_error_category = excluded.safe_error_category;
                """;
            Add(command, "$session_id", session.SessionId);
            Add(command, "$started_utc", Format(session.StartedUtc));
            Add(command, "$last_updated_utc", Format(session.LastUpdatedUtc));
            // A null CurrentStep or SelectedEdition becomes SQL NULL through Add.
            // ReadOnboardingSession turns NULL or blank text back into null through
            // ParseNullableEnum.
            Add(command, "$current_step", session.CurrentStep?.ToString());
            // The completed steps are kept as one JSON text column. A null list serializes as the
            // text null, which ReadOnboardingSession reads back as an empty list; text that is not
            // valid JSON also reads back empty.
            Add(command, "$completed_steps_json", JsonSerializer.Serialize(session.CompletedSteps));
            Add(command, "$selected_edition", session.SelectedEdition?.ToString());
            Add(command, "$selected_model_folder", session.SelectedModelFolder);
            Add(command, "$selected_setup_mode", session.SelectedSetupMode);
            Add(command, "$status", session.Status.ToString());
            Add(command, "$safe_error_category", session.SafeErrorCategory);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the entries in any of the four unfinished statuses, oldest created first. Entries
    /// that CompleteRecoveryEntries marked Completed, and entries with any other status, are
    /// excluded.
    /// </summary>
    public IReadOnlyList<StartupRecoveryJournalEntry> GetPendingRecoveryEntries()
    {
        lock (_gate)
        {
            RequireReady();
            var entries = new List<StartupRecoveryJournalEntry>();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT journal_id, operation_kind, stage, created_utc, updated_utc,
                       recovery_payload_json, status
                FROM startup_recovery_journal
                WHERE status IN ('Pending', 'InProgress', 'Failed', 'RequiresUserAction')
                ORDER BY created_utc;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                entries.Add(ReadRecoveryEntry(reader));
            return entries;
        }
    }

    /// <summary>
    /// Checks the payload before taking the lock. Blank text throws ArgumentException, malformed
    /// JSON throws from JsonDocument.Parse, and a forbidden property name throws
    /// InvalidOperationException. On conflict created_utc is kept and the other columns are
    /// replaced.
    /// </summary>
    public void SaveRecoveryEntry(StartupRecoveryJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ValidateMetadataSafeJson(entry.RecoveryPayloadJson);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO startup_recovery_journal (
                    journal_id, operation_kind, stage, created_utc, updated_utc,
                    recovery_payload_json, status)
                VALUES (
                    $journal_id, $operation_kind, $stage, $created_utc, $updated_utc,
                    $recovery_payload_json, $status)
                ON CONFLICT(journal_id) DO UPDATE SET
                    operation_kind = excluded.operation_kind,
                    stage = excluded.stage,
                    updated_utc = excluded.updated_utc,
                    recovery_payload_json = excluded.recovery_payload_json,
                    status = excluded.status;
                """;
            Add(command, "$journal_id", entry.JournalId);
            Add(command, "$operation_kind", entry.OperationKind);
            Add(command, "$stage", entry.Stage);
            Add(command, "$created_utc", Format(entry.CreatedUtc));
            Add(command, "$updated_utc", Format(entry.UpdatedUtc));
            Add(command, "$recovery_payload_json", entry.RecoveryPayloadJson);
            Add(command, "$status", entry.Status.ToString());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Marks every unfinished entry of one operation kind as Completed, with stage Activated and a
    /// fresh updated_utc, in a single UPDATE. The argument is trimmed and both sides are
    /// lower-cased, so "  Restore " matches a stored "restore". SQLite's built-in lower() folds
    /// only ASCII letters. Matching no rows is not an error.
    /// </summary>
    public void CompleteRecoveryEntries(string operationKind)
    {
        if (string.IsNullOrWhiteSpace(operationKind))
            throw new ArgumentException("Operation kind is required.", nameof(operationKind));
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                UPDATE startup_recovery_journal
                SET status = 'Completed', stage = 'Activated', updated_utc = $updated_utc
                WHERE lower(operation_kind) = lower($operation_kind)
                  AND status IN ('Pending', 'InProgress', 'Failed', 'RequiresUserAction');
                """;
            Add(command, "$updated_utc", Format(DateTimeOffset.UtcNow));
            Add(command, "$operation_kind", operationKind.Trim());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Looks up the row for one provider kind, the primary key, and returns null when absent. The
    /// comparison uses SQLite's default binary collation, so it is exact and case-sensitive.
    /// </summary>
    public ApplicationUpdateProjection? GetApplicationUpdateState(string providerKind)
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT provider_kind, channel, last_check_utc, available_version,
                       download_state, safe_error_category
                FROM application_update_state
                WHERE provider_kind = $provider_kind;
                """;
            Add(command, "$provider_kind", providerKind);
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadApplicationUpdate(reader) : null;
        }
    }

    /// <summary>
    /// Upserts the single row per provider kind, replacing every other column.
    /// </summary>
    public void SaveApplicationUpdateState(ApplicationUpdateProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO application_update_state (
                    provider_kind, channel, last_check_utc, available_version,
                    download_state, safe_error_category)
                VALUES (
                    $provider_kind, $channel, $last_check_utc, $available_version,
                    $download_state, $safe_error_category)
                ON CONFLICT(provider_kind) DO UPDATE SET
                    channel = excluded.channel,
                    last_check_utc = excluded.last_check_utc,
                    available_version = excluded.available_version,
                    download_state = excluded.download_state,
                    safe_error_category = excluded.safe_error_category;
                """;
            Add(command, "$provider_kind", projection.ProviderKind);
            Add(command, "$channel", projection.Channel);
            Add(command, "$last_check_utc", Format(projection.LastCheckUtc));
            Add(command, "$available_version", projection.AvailableVersion);
            Add(command, "$download_state", projection.DownloadState.ToString());
            Add(command, "$safe_error_category", projection.SafeErrorCategory);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Per-provider lookup for entitlement metadata, returning null when the provider has no row.
    /// </summary>
    public EntitlementMetadataProjection? GetEntitlementMetadata(string providerKind)
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT provider_kind, entitlement_family, campaign_or_program_id, edition, status,
                       valid_from_utc, valid_until_utc, offline_grace_until_utc,
                       last_successful_check_utc, next_check_after_utc, highest_observed_utc,
                       trusted_application_build_utc, issuer_key_fingerprint,
                       safe_failure_category, device_binding_version
                FROM entitlement_metadata
                WHERE provider_kind = $provider_kind;
                """;
            Add(command, "$provider_kind", providerKind);
            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadEntitlementMetadata(reader) : null;
        }
    }

    /// <summary>
    /// Returns every entitlement row ordered by provider_kind, or an empty list when none exist.
    /// </summary>
    public IReadOnlyList<EntitlementMetadataProjection> GetEntitlementMetadata()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT provider_kind, entitlement_family, campaign_or_program_id, edition, status,
                       valid_from_utc, valid_until_utc, offline_grace_until_utc,
                       last_successful_check_utc, next_check_after_utc, highest_observed_utc,
                       trusted_application_build_utc, issuer_key_fingerprint,
                       safe_failure_category, device_binding_version
                FROM entitlement_metadata
                ORDER BY provider_kind;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            var projections = new List<EntitlementMetadataProjection>();
            while (reader.Read())
                projections.Add(ReadEntitlementMetadata(reader));
            return projections;
        }
    }

    /// <summary>
    /// Upserts the per-provider entitlement row, replacing all columns. Each optional timestamp
    /// goes through the nullable Format, so a missing value is stored as NULL rather than as a
    /// default date.
    /// </summary>
    public void SaveEntitlementMetadata(EntitlementMetadataProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO entitlement_metadata (
                    provider_kind, entitlement_family, campaign_or_program_id, edition, status,
                    valid_from_utc, valid_until_utc, offline_grace_until_utc,
                    last_successful_check_utc, next_check_after_utc, highest_observed_utc,
                    trusted_application_build_utc, issuer_key_fingerprint,
                    safe_failure_category, device_binding_version)
                VALUES (
                    $provider_kind, $entitlement_family, $campaign_or_program_id, $edition, $status,
                    $valid_from_utc, $valid_until_utc, $offline_grace_until_utc,
                    $last_successful_check_utc, $next_check_after_utc, $highest_observed_utc,
                    $trusted_application_build_utc, $issuer_key_fingerprint,
                    $safe_failure_category, $device_binding_version)
                ON CONFLICT(provider_kind) DO UPDATE SET
                    entitlement_family = excluded.entitlement_family,
                    campaign_or_program_id = excluded.campaign_or_program_id,
                    edition = excluded.edition,
                    status = excluded.status,
                    valid_from_utc = excluded.valid_from_utc,
                    valid_until_utc = excluded.valid_until_utc,
                    offline_grace_until_utc = excluded.offline_grace_until_utc,
                    last_successful_check_utc = excluded.last_successful_check_utc,
                    next_check_after_utc = excluded.next_check_after_utc,
                    highest_observed_utc = excluded.highest_observed_utc,
                    trusted_application_build_utc = excluded.trusted_application_build_utc,
                    issuer_key_fingerprint = excluded.issuer_key_fingerprint,
                    safe_failure_category = excluded.safe_failure_category,
                    device_binding_version = excluded.device_binding_version;
                """;
            Add(command, "$provider_kind", projection.ProviderKind);
            Add(command, "$entitlement_family", projection.EntitlementFamily);
            Add(command, "$campaign_or_program_id", projection.CampaignOrProgramId);
            Add(command, "$edition", projection.Edition.ToString());
            Add(command, "$status", projection.Status.ToString());
            Add(command, "$valid_from_utc", Format(projection.ValidFromUtc));
            Add(command, "$valid_until_utc", Format(projection.ValidUntilUtc));
            Add(command, "$offline_grace_until_utc", Format(projection.OfflineGraceUntilUtc));
            Add(command, "$last_successful_check_utc", Format(projection.LastSuccessfulCheckUtc));
            Add(command, "$next_check_after_utc", Format(projection.NextCheckAfterUtc));
            Add(command, "$highest_observed_utc", Format(projection.HighestObservedUtc));
            Add(command, "$trusted_application_build_utc", Format(projection.TrustedApplicationBuildUtc));
            Add(command, "$issuer_key_fingerprint", projection.IssuerKeyFingerprint);
            Add(command, "$safe_failure_category", projection.SafeFailureCategory);
            Add(command, "$device_binding_version", projection.DeviceBindingVersion);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the backups of one logical database, newest first; a blank id throws before any
    /// database access. The filter and ordering match the composite index created in Initialize.
    /// </summary>
    public IReadOnlyList<TeachingDatabaseBackupDescriptor> GetTeachingDatabaseBackups(
        string logicalDatabaseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalDatabaseId);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT backup_id, logical_database_id, source_database_path, backup_path, created_utc,
                       backup_type, schema_version, application_version, is_validated, file_size_bytes,
                       boundary_state, sha256, cloud_copy_state, cloud_copied_utc, school_year_label,
                       trigger_classroom_id
                FROM teaching_database_backups
                WHERE logical_database_id = $logical_database_id
                ORDER BY created_utc DESC;
                """;
            Add(command, "$logical_database_id", logicalDatabaseId);
            using SqliteDataReader reader = command.ExecuteReader();
            var backups = new List<TeachingDatabaseBackupDescriptor>();
            while (reader.Read())
                backups.Add(ReadTeachingDatabaseBackup(reader));
            return backups;
        }
    }

    /// <summary>
    /// Upserts by backup_id. On conflict logical_database_id and source_database_path keep their
    /// first values while all other columns are replaced. Both paths are stored as absolute paths
    /// from GetFullPath.
    /// </summary>
    public void SaveTeachingDatabaseBackup(TeachingDatabaseBackupDescriptor backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO teaching_database_backups (
                    backup_id, logical_database_id, source_database_path, backup_path, created_utc,
                    backup_type, schema_version, application_version, is_validated, file_size_bytes,
                    boundary_state, sha256, cloud_copy_state, cloud_copied_utc, school_year_label,
                    trigger_classroom_id)
                VALUES ($backup_id, $logical_database_id, $source_database_path, $backup_path, $created_utc,
                    $backup_type, $schema_version, $application_version, $is_validated, $file_size_bytes,
                    $boundary_state, $sha256, $cloud_copy_state, $cloud_copied_utc, $school_year_label,
                    $trigger_classroom_id)
                ON CONFLICT(backup_id) DO UPDATE SET
                    backup_path = excluded.backup_path, created_utc = excluded.created_utc,
                    backup_type = excluded.backup_type, schema_version = excluded.schema_version,
                    application_version = excluded.application_version, is_validated = excluded.is_validated,
                    file_size_bytes = excluded.file_size_bytes, boundary_state = excluded.boundary_state,
                    sha256 = excluded.sha256, cloud_copy_state = excluded.cloud_copy_state,
                    cloud_copied_utc = excluded.cloud_copied_utc,
                    school_year_label = excluded.school_year_label,
                    trigger_classroom_id = excluded.trigger_classroom_id;
                """;
            Add(command, "$backup_id", backup.BackupId);
            Add(command, "$logical_database_id", backup.LogicalDatabaseId);
            Add(command, "$source_database_path", Path.GetFullPath(backup.SourceDatabasePath));
            Add(command, "$backup_path", Path.GetFullPath(backup.BackupPath));
            Add(command, "$created_utc", Format(backup.CreatedUtc));
            Add(command, "$backup_type", backup.Type.ToString());
            Add(command, "$schema_version", backup.SchemaVersion);
            Add(command, "$application_version", backup.ApplicationVersion);
            Add(command, "$is_validated", backup.IsValidated ? 1 : 0);
            Add(command, "$file_size_bytes", backup.FileSizeBytes);
            Add(command, "$boundary_state", backup.BoundaryState.ToString());
            Add(command, "$sha256", backup.Sha256);
            Add(command, "$cloud_copy_state", backup.CloudCopyState.ToString());
            Add(command, "$cloud_copied_utc", Format(backup.CloudCopiedUtc));
            Add(command, "$school_year_label", backup.SchoolYearLabel);
            Add(command, "$trigger_classroom_id", backup.TriggerClassroomId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the single row keyed 'default'. When that row does not exist, a new
    /// BackupSettingsProjection with its own property defaults is returned, so callers never
    /// receive null.
    /// </summary>
    public BackupSettingsProjection GetBackupSettings()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT automatic_local_backup_enabled, local_backup_repository_path,
                    cloud_backup_enabled, cloud_provider_type, cloud_destination_path,
                    last_successful_local_backup_utc, last_successful_cloud_copy_utc
                FROM backup_settings WHERE settings_key = 'default';
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read()) return new BackupSettingsProjection();
            return new BackupSettingsProjection
            {
                AutomaticLocalBackupEnabled = reader.GetInt32(0) != 0,
                LocalBackupRepositoryPath = reader.GetString(1),
                CloudBackupEnabled = reader.GetInt32(2) != 0,
                CloudProviderType = ParseEnum<CloudBackupProviderType>(reader.GetString(3)),
                CloudDestinationPath = ReadNullableString(reader, 4),
                LastSuccessfulLocalBackupUtc = ParseNullableDate(ReadNullableString(reader, 5)),
                LastSuccessfulCloudCopyUtc = ParseNullableDate(ReadNullableString(reader, 6))
            };
        }
    }

    /// <summary>
    /// Always writes the 'default' row. The local repository path must be non-empty, because
    /// GetFullPath throws ArgumentException on an empty string. A null cloud destination is stored
    /// as NULL instead of being normalized.
    /// </summary>
    public void SaveBackupSettings(BackupSettingsProjection settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO backup_settings (settings_key, automatic_local_backup_enabled, local_backup_repository_path, cloud_backup_enabled, cloud_provider_type, cloud_destination_path, last_successful_local_backup_utc, last_successful_cloud_copy_utc)
                VALUES ('default', $automatic, $local, $cloud, $provider, $destination, $local_utc, $cloud_utc)
                ON CONFLICT(settings_key) DO UPDATE SET automatic_local_backup_enabled = excluded.automatic_local_backup_enabled,
                    local_backup_repository_path = excluded.local_backup_repository_path, cloud_backup_enabled = excluded.cloud_backup_enabled,
                    cloud_provider_type = excluded.cloud_provider_type, cloud_destination_path = excluded.cloud_destination_path,
                    last_successful_local_backup_utc = excluded.last_successful_local_backup_utc, last_successful_cloud_copy_utc = excluded.last_successful_cloud_copy_utc;
                """;
            Add(command, "$automatic", settings.AutomaticLocalBackupEnabled ? 1 : 0);
            Add(command, "$local", Path.GetFullPath(settings.LocalBackupRepositoryPath));
            Add(command, "$cloud", settings.CloudBackupEnabled ? 1 : 0);
            Add(command, "$provider", settings.CloudProviderType.ToString());
            Add(command, "$destination", settings.CloudDestinationPath is null ? null : Path.GetFullPath(settings.CloudDestinationPath));
            Add(command, "$local_utc", Format(settings.LastSuccessfulLocalBackupUtc));
            Add(command, "$cloud_utc", Format(settings.LastSuccessfulCloudCopyUtc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the 'default' row. A missing row yields a projection with default values, never null.
    /// </summary>
    public StudentVaultExportReminderProjection GetStudentVaultExportReminder()
    {
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT last_successful_export_utc, snoozed_until_utc FROM student_vault_export_reminder WHERE settings_key = 'default';
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read()) return new StudentVaultExportReminderProjection();
            return new StudentVaultExportReminderProjection
            {
                LastSuccessfulStudentVaultExportUtc = ParseNullableDate(ReadNullableString(reader, 0)),
                StudentVaultExportReminderSnoozedUntilUtc = ParseNullableDate(ReadNullableString(reader, 1))
            };
        }
    }

    /// <summary>
    /// Writes both timestamps of the 'default' row. A null value in the projection clears the
    /// column to NULL rather than keeping the stored value.
    /// </summary>
    public void SaveStudentVaultExportReminder(StudentVaultExportReminderProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO student_vault_export_reminder (settings_key, last_successful_export_utc, snoozed_until_utc)
                VALUES ('default', $last_export, $snoozed)
                ON CONFLICT(settings_key) DO UPDATE SET
                    last_successful_export_utc = excluded.last_successful_export_utc,
                    snoozed_until_utc = excluded.snoozed_until_utc;
                """;
            Add(command, "$last_export", Format(projection.LastSuccessfulStudentVaultExportUtc));
            Add(command, "$snoozed", Format(projection.StudentVaultExportReminderSnoozedUntilUtc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes one backup record by id. An unknown id deletes nothing and is not reported, and only
    /// the database row is affected.
    /// </summary>
    public void RemoveTeachingDatabaseBackup(string backupId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupId);
        lock (_gate)
        {
            RequireReady();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "DELETE FROM teaching_database_backups WHERE backup_id = $backup_id;";
            Add(command, "$backup_id", backupId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds a new connection per call with pooling off and a private cache, so no handle to the
    /// file outlives the calling method's using block. DefaultTimeout is the command timeout in
    /// seconds.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = StorePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 5
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using SqliteCommand pragma = connection.CreateCommand();
            // busy_timeout makes SQLite wait up to 5000 ms for a lock held by another connection
            // before failing. WAL journal mode is recorded in the database file itself; the other
            // settings last only for this connection.
            pragma.CommandText = """
                PRAGMA foreign_keys = ON;
                PRAGMA busy_timeout = 5000;
                PRAGMA journal_mode = WAL;
                """;
            pragma.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // The caller's using never receives the connection on this path, so it is disposed
            // here before the original exception is rethrown unchanged.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Called at the start of every data method, with _gate already held. It reuses a cached Ready
    /// result or retries initialization, and otherwise throws InvalidOperationException carrying
    /// the result's message.
    /// </summary>
    private void RequireReady()
    {
        BootstrapStoreInitializationResult result = Initialize();
        if (result.State != BootstrapState.Ready)
            throw new InvalidOperationException(result.Message);
    }

    /// <summary>
    /// Substrings searched for in normalized JSON property names. Matching is by containment, so
    /// names such as promptCount or student_name_hash are rejected as well.
    /// </summary>
    private static readonly string[] ForbiddenMetadataTerms =
    {
        "password", "passwd", "secret", "privatekey", "private_key", "refreshtoken",
        "refresh_token", "accesstoken", "access_token", "licensecode", "license_code",
        "prompt", "transcript", "studentname", "student_name"
    };

    /// <summary>
    /// Entry point for recovery payload checks. Blank text throws ArgumentException, unparsable
    /// text throws JsonException from the parser, and a parsed document is walked from its root.
    /// </summary>
    private static void ValidateMetadataSafeJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("Recovery metadata must be valid JSON.", nameof(json));
        using JsonDocument document = JsonDocument.Parse(json);
        ValidateMetadataSafeElement(document.RootElement);
    }

    /// <summary>
    /// Walks objects and arrays depth-first and inspects only property names, never values. A name
    /// is normalized by removing hyphens and spaces and lower-casing it; underscores stay. Example:
    /// in {"items":[{"Access-Token":1}]} the walk enters the array, normalizes the inner name to
    /// accesstoken, and throws.
    /// </summary>
    internal static void ValidateMetadataSafeElement(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                string normalized = property.Name
                    .Replace("-", "", StringComparison.Ordinal)
                    .Replace(" ", "", StringComparison.Ordinal)
                    .ToLowerInvariant();
                // Checked before descending into the value, so a forbidden name throws even when
                // its value is empty. The message uses the property name as written in the JSON.
                if (ForbiddenMetadataTerms.Any(term => normalized.Contains(term, StringComparison.Ordinal)))
                    throw new InvalidOperationException(
                        $"Recovery metadata contains a forbidden field '{property.Name}'.");
                ValidateMetadataSafeElement(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
                ValidateMetadataSafeElement(child);
        }
    }

    /// <summary>
    /// Reads columns by ordinal in the order of GetInstallation's SELECT, so changing that column
    /// list means changing these indexes.
    /// </summary>
    private static ApplicationInstallationState ReadInstallation(SqliteDataReader reader) =>
        new()
        {
            InstallationId = reader.GetString(0),
            SchemaVersion = reader.GetInt32(1),
            FirstStartedUtc = ParseRequiredDate(reader.GetString(2)),
            LastStartedUtc = ParseRequiredDate(reader.GetString(3)),
            DistributionChannel = ParseEnum<DistributionState>(reader.GetString(4)),
            ApplicationChannel = reader.GetString(5),
            InstallMode = reader.GetString(6),
            LastSuccessfulVersion = ReadNullableString(reader, 7)
        };

    /// <summary>
    /// Shared by both profile queries, whose identical SELECT lists fix these ordinals. IsDefault
    /// is true only when the stored value is exactly 1.
    /// </summary>
    private static DataProfileDescriptor ReadDataProfile(SqliteDataReader reader) =>
        new()
        {
            ProfileId = reader.GetString(0),
            DisplayName = reader.GetString(1),
            DatabasePath = reader.GetString(2),
            LogicalDatabaseId = reader.GetString(3),
            LastOpenedUtc = ParseNullableDate(ReadNullableString(reader, 4)),
            AvailabilityState = ParseEnum<DataProfileAvailabilityState>(reader.GetString(5)),
            IsDefault = reader.GetInt32(6) == 1,
            SourceKind = ParseEnum<DataProfileSourceKind>(reader.GetString(7)),
            StorageScope = ParseStorageScope(reader, 8)
        };

    /// <summary>
    /// Resolves the stored scope. It falls back to inferring the scope from the database_path
    /// column at ordinal 2 when the column is absent, NULL, or holds text that does not parse.
    /// Parsing ignores case, so a member name written in lower case still matches.
    /// </summary>
    private static TeachingDatabaseStorageScope ParseStorageScope(SqliteDataReader reader, int ordinal)
    {
        if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal))
            return TeachingDatabaseLocationPolicy.InferScope(reader.GetString(2));
        return Enum.TryParse<TeachingDatabaseStorageScope>(
                reader.GetString(ordinal),
                true,
                out TeachingDatabaseStorageScope scope)
            ? scope
            : TeachingDatabaseLocationPolicy.InferScope(reader.GetString(2));
    }

    /// <summary>
    /// Reads a session while tolerating a damaged completed-steps column: a JsonException or a JSON
    /// null yields an empty list. All other columns still go through the strict parsers, which
    /// throw on bad data.
    /// </summary>
    private static OnboardingSession ReadOnboardingSession(SqliteDataReader reader)
    {
        IReadOnlyList<StartupStepKind> completedSteps;
        try
        {
            completedSteps = JsonSerializer.Deserialize<List<StartupStepKind>>(reader.GetString(4)) ?? new();
        }
        catch (JsonException)
        {
            completedSteps = Array.Empty<StartupStepKind>();
        }

        return new OnboardingSession
        {
            SessionId = reader.GetString(0),
            StartedUtc = ParseRequiredDate(reader.GetString(1)),
            LastUpdatedUtc = ParseRequiredDate(reader.GetString(2)),
            CurrentStep = ParseNullableEnum<StartupStepKind>(ReadNullableString(reader, 3)),
            CompletedSteps = completedSteps,
            SelectedEdition = ParseNullableEnum<EntitlementEdition>(ReadNullableString(reader, 5)),
            SelectedModelFolder = ReadNullableString(reader, 6),
            SelectedSetupMode = ReadNullableString(reader, 7),
            Status = ParseEnum<OnboardingSessionStatus>(reader.GetString(8)),
            SafeErrorCategory = ReadNullableString(reader, 9)
        };
    }

    /// <summary>
    /// Maps a journal row in GetPendingRecoveryEntries' column order. The payload is returned as
    /// stored and is not checked again against the forbidden terms.
    /// </summary>
    private static StartupRecoveryJournalEntry ReadRecoveryEntry(SqliteDataReader reader) =>
        new()
        {
            JournalId = reader.GetString(0),
            OperationKind = reader.GetString(1),
            Stage = reader.GetString(2),
            CreatedUtc = ParseRequiredDate(reader.GetString(3)),
            UpdatedUtc = ParseRequiredDate(reader.GetString(4)),
            RecoveryPayloadJson = reader.GetString(5),
            Status = ParseEnum<RecoveryJournalStatus>(reader.GetString(6))
        };

    /// <summary>
    /// Maps an update-state row by ordinal in the order of GetApplicationUpdateState's SELECT.
    /// </summary>
    private static ApplicationUpdateProjection ReadApplicationUpdate(SqliteDataReader reader) =>
        new()
        {
            ProviderKind = reader.GetString(0),
            Channel = reader.GetString(1),
            LastCheckUtc = ParseNullableDate(ReadNullableString(reader, 2)),
            AvailableVersion = ReadNullableString(reader, 3),
            DownloadState = ParseEnum<ApplicationUpdateState>(reader.GetString(4)),
            SafeErrorCategory = ReadNullableString(reader, 5)
        };

    /// <summary>
    /// Shared by both entitlement queries, whose column lists are identical. Every nullable date
    /// column goes through ParseNullableDate, and device_binding_version is read as a required
    /// integer.
    /// </summary>
    private static EntitlementMetadataProjection ReadEntitlementMetadata(SqliteDataReader reader) =>
        new()
        {
            ProviderKind = reader.GetString(0),
            EntitlementFamily = ReadNullableString(reader, 1),
            CampaignOrProgramId = ReadNullableString(reader, 2),
            Edition = ParseEnum<EntitlementEdition>(reader.GetString(3)),
            Status = ParseEnum<EntitlementStatus>(reader.GetString(4)),
            ValidFromUtc = ParseNullableDate(ReadNullableString(reader, 5)),
            ValidUntilUtc = ParseNullableDate(ReadNullableString(reader, 6)),
            OfflineGraceUntilUtc = ParseNullableDate(ReadNullableString(reader, 7)),
            LastSuccessfulCheckUtc = ParseNullableDate(ReadNullableString(reader, 8)),
            NextCheckAfterUtc = ParseNullableDate(ReadNullableString(reader, 9)),
            HighestObservedUtc = ParseNullableDate(ReadNullableString(reader, 10)),
            TrustedApplicationBuildUtc = ParseNullableDate(ReadNullableString(reader, 11)),
            IssuerKeyFingerprint = ReadNullableString(reader, 12),
            SafeFailureCategory = ReadNullableString(reader, 13),
            DeviceBindingVersion = reader.GetInt32(14)
        };

    /// <summary>
    /// Maps a backup row. The FieldCount guards supply defaults when the reader has fewer columns
    /// than the full list: Unknown boundary, NotConfigured cloud state and nulls for the rest. A
    /// NULL cloud_copy_state also yields NotConfigured.
    /// </summary>
    private static TeachingDatabaseBackupDescriptor ReadTeachingDatabaseBackup(
        SqliteDataReader reader) =>
        new()
        {
            BackupId = reader.GetString(0),
            LogicalDatabaseId = reader.GetString(1),
            SourceDatabasePath = reader.GetString(2),
            BackupPath = reader.GetString(3),
            CreatedUtc = ParseRequiredDate(reader.GetString(4)),
            Type = ParseEnum<TeachingDatabaseBackupType>(reader.GetString(5)),
            SchemaVersion = reader.GetInt32(6),
            ApplicationVersion = ReadNullableString(reader, 7),
            IsValidated = reader.GetInt32(8) == 1,
            FileSizeBytes = reader.GetInt64(9),
            BoundaryState = reader.FieldCount > 10
                ? ParseEnum<TeachingDatabaseBackupBoundaryState>(reader.GetString(10))
                : TeachingDatabaseBackupBoundaryState.Unknown,
            Sha256 = reader.FieldCount > 11 ? ReadNullableString(reader, 11) : null,
            CloudCopyState = reader.FieldCount > 12 && !reader.IsDBNull(12)
                ? ParseEnum<CloudBackupCopyState>(reader.GetString(12))
                : CloudBackupCopyState.NotConfigured,
            CloudCopiedUtc = reader.FieldCount > 13 ? ParseNullableDate(ReadNullableString(reader, 13)) : null,
            SchoolYearLabel = reader.FieldCount > 14 ? ReadNullableString(reader, 14) : null,
            TriggerClassroomId = reader.FieldCount > 15 ? ReadNullableString(reader, 15) : null
        };

    private static void EnsureColumn(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        string definition)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info({table});";
        using SqliteDataReader reader = command.ExecuteReader();
        bool exists = false;
        while (reader.Read())
        {
            // Ordinal 1 of each table_info row is the column name.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }
        reader.Close();
        if (exists) return;

        using SqliteCommand alter = connection.CreateCommand();
        alter.Transaction = transaction;
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the instant in UTC in round-trip format, with seven fractional digits and a trailing
    /// Z. The original offset is dropped but the moment is kept. The fixed width is what lets ORDER
    /// BY on these text columns sort chronologically.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, so Add writes SQL NULL.
    /// </summary>
    private static string? Format(DateTimeOffset? value) =>
        value.HasValue ? Format(value.Value) : null;

    /// <summary>
    /// RoundtripKind reads the trailing Z as UTC, so values written by Format come back with a zero
    /// offset. Text that does not parse throws FormatException and aborts reading that row.
    /// </summary>
    private static DateTimeOffset ParseRequiredDate(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Null, empty or whitespace text reads as no date.
    /// </summary>
    private static DateTimeOffset? ParseNullableDate(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ParseRequiredDate(value);

    /// <summary>
    /// Matches member names case-sensitively, and Enum.TryParse also accepts numeric text. Anything
    /// else throws InvalidDataException, which stops the read of that row.
    /// </summary>
    private static T ParseEnum<T>(string value) where T : struct, Enum =>
        Enum.TryParse(value, out T parsed)
            ? parsed
            : throw new InvalidDataException($"Invalid {typeof(T).Name} value '{value}'.");

    /// <summary>
    /// Blank text means no value; any other text must still parse or it throws.
    /// </summary>
    private static T? ParseNullableEnum<T>(string? value) where T : struct, Enum =>
        string.IsNullOrWhiteSpace(value) ? null : ParseEnum<T>(value);

    /// <summary>
    /// Used for every nullable column, because GetString on a NULL column throws.
    /// </summary>
    private static string? ReadNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Binds null as DBNull.Value so nullable properties reach SQLite as NULL. Otherwise the
    /// value's runtime type decides how the parameter is bound.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value) =>
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}

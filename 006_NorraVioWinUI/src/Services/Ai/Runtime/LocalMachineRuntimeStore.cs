/*
 * Persists machine-local AI runtime state in one SQLite file: a single-row machine AI
 * configuration, runtime verification records, per-device health records, hardware benchmarks and
 * download operations. Every public operation except GetMachineIdentity first calls
 * EnsureInitialized, which creates the folder, tables, indexes and late-added columns once per
 * instance. If that setup fails, the store marks itself unavailable for the rest of the instance's
 * life, and operations return failure codes, null, empty lists, zero or do nothing. Each operation
 * opens its own connection and holds _gate while it runs. The machine key comes from the injected
 * identity service, and the private read helpers turn SQL NULL into empty or zero defaults.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// All members are synchronous and block the calling thread while they hold _gate and run their
/// SQL, so a slow disk or a locked database file delays the caller directly.
/// </summary>
public sealed class LocalMachineRuntimeStore : ILocalMachineRuntimeStore
{
    /// <summary>
    /// Source of the machine identity; GetMachineIdentity, ClearVerifications, SaveDeviceHealth and
    /// SaveHardwareBenchmark read the machine key from it.
    /// </summary>
    private readonly ILocalRuntimeMachineIdentityService _identityService;
    /// <summary>
    /// Serializes initialization and every database operation inside this instance; it does not
    /// coordinate with other instances or processes that open the same file.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Becomes true after the first initialization attempt, whether or not it succeeded, and is
    /// never reset, so schema setup runs at most once per instance.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Starts true but only has meaning after EnsureInitialized has run; every reader of this field
    /// calls EnsureInitialized first.
    /// </summary>
    private bool _available = true;

    public LocalMachineRuntimeStore(
        ILocalRuntimeMachineIdentityService identityService,
        string? storeFolderPath = null)
    {
        _identityService = identityService;
        // A null, empty or whitespace-only argument selects the default folder; any other value is
        // made absolute against the current working directory, so a relative path such as "data"
        // depends on where the process started.
        StoreFolderPath = string.IsNullOrWhiteSpace(storeFolderPath)
            ? GetDefaultStoreFolderPath()
            : Path.GetFullPath(storeFolderPath);
        // Only the path is computed here; the folder and the file are not created until
        // EnsureInitialized runs on first use.
        StorePath = Path.Combine(StoreFolderPath, "machine_runtime_state.sqlite");
    }

    public string StoreFolderPath { get; }

    public string StorePath { get; }

    /// <summary>
    /// Reading this property can trigger initialization, so the first read may create the folder
    /// and the database file and run the schema script.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            // Initialization must come before the field is read, because _available is true by
            // default even when the store has never been opened.
            EnsureInitialized();
            return _available;
        }
    }

    /// <summary>
    /// Used by the constructor when no folder is given; it returns the shared runtime directory
    /// unchanged.
    /// </summary>
    public static string GetDefaultStoreFolderPath() => ApplicationDataPaths.RuntimeDirectory;

    /// <summary>
    /// Forwards each call to the identity service without caching or initializing the store, so it
    /// works even when the database is unavailable.
    /// </summary>
    public LocalRuntimeMachineIdentity GetMachineIdentity() => _identityService.GetOrCreateIdentity();

    /// <summary>
    /// Reports the stored configuration through a result record instead of throwing for expected
    /// failures. Outcomes: unavailable store (StoreUnavailable); no row (NotFound, still Success);
    /// unreadable JSON or missing sections (Corrupt or StructurallyInvalid, IsCorrupt true); a
    /// version outside 3..4 (UnsupportedVersion, IsCorrupt false); database or IO errors
    /// (LoadFailed, Found false); otherwise Loaded. The method never writes, so a bad row stays in
    /// place until SaveMachineAiConfiguration replaces it.
    /// </summary>
    public MachineAiConfigurationLoadResult LoadMachineAiConfiguration()
    {
        EnsureInitialized();
        if (!_available)
        {
            // Found and IsCorrupt are both false here, so callers cannot tell from this result
            // whether a configuration exists on disk.
            return new MachineAiConfigurationLoadResult(
                Success: false,
                Found: false,
                IsCorrupt: false,
                Configuration: null,
                Code: "MachineConfiguration.StoreUnavailable",
                Message: "The machine-local runtime store is unavailable.",
                MigrationCompleted: false);
        }

        lock (_gate)
        {
            try
            {
                // A connection opened for this call only and disposed when the method returns,
                // which ends the reader and command first because of using order.
                using var connection = OpenConnection();
                using var command = connection.CreateCommand();
                // The table allows only id 1 because of its CHECK constraint, so this query
                // returns zero or one row.
                command.CommandText =
                    """
                    SELECT configuration_json, migration_completed
                    FROM machine_ai_configuration
                    WHERE id = 1;
                    """;
                using var reader = command.ExecuteReader();

                // An empty table counts as a successful load with Found false, which lets callers
                // tell "nothing stored yet" apart from a read failure.
                if (!reader.Read())
                {
                    return new MachineAiConfigurationLoadResult(
                        Success: true,
                        Found: false,
                        IsCorrupt: false,
                        Configuration: null,
                        Code: "MachineConfiguration.NotFound",
                        Message: "No machine AI configuration has been stored yet.",
                        MigrationCompleted: false);
                }

                // A NULL payload becomes an empty string, and deserializing an empty string throws
                // JsonException, so such a row is reported as Corrupt rather than crashing.
                var json = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                // Only the integer 1 counts as completed; NULL, 0 or any other number gives false.
                var migrationCompleted = !reader.IsDBNull(1) && reader.GetInt32(1) == 1;

                try
                {
                    // A payload that is the JSON literal null deserializes to a null object, which
                    // the next check turns into a JsonException so that it takes the same Corrupt
                    // path as malformed JSON.
                    var configuration = JsonSerializer.Deserialize<MachineAiConfiguration>(json);
                    if (configuration is null)
                    {
                        throw new JsonException("Configuration payload is empty.");
                    }

                    // Only versions 3 and 4 are accepted. For example, a stored version 2 or 5
                    // returns UnsupportedVersion with Found true, IsCorrupt false and no
                    // configuration, so the caller knows a row exists but must not use it.
                    if (configuration.ConfigurationVersion < 3 ||
                        configuration.ConfigurationVersion > 4)
                    {
                        return new MachineAiConfigurationLoadResult(
                            Success: false,
                            Found: true,
                            IsCorrupt: false,
                            Configuration: null,
                            Code: "MachineConfiguration.UnsupportedVersion",
                            Message: "The machine AI configuration version is not supported and setup must repair it.",
                            MigrationCompleted: migrationCompleted);
                    }

                    // Checked after the version test, so a version-2 row that also lacks these
                    // sections is reported as UnsupportedVersion, not StructurallyInvalid.
                    if (configuration.Runtime is null || configuration.LlamaCppSettings is null)
                    {
                        return new MachineAiConfigurationLoadResult(
                            Success: false,
                            Found: true,
                            IsCorrupt: true,
                            Configuration: null,
                            Code: "MachineConfiguration.StructurallyInvalid",
                            Message: "The machine AI configuration is incomplete and setup must repair it.",
                            MigrationCompleted: migrationCompleted);
                    }

                    // Normalize is applied to the returned object only; the stored JSON is left as
                    // it was read.
                    return new MachineAiConfigurationLoadResult(
                        Success: true,
                        Found: true,
                        IsCorrupt: false,
                        Configuration: configuration.Normalize(),
                        Code: "MachineConfiguration.Loaded",
                        Message: "Machine AI configuration loaded.",
                        MigrationCompleted: migrationCompleted);
                }
                catch (JsonException)
                {
                    // Reached by malformed JSON, an empty payload or a null payload; the migration
                    // flag read from the row is still reported.
                    return new MachineAiConfigurationLoadResult(
                        Success: false,
                        Found: true,
                        IsCorrupt: true,
                        Configuration: null,
                        Code: "MachineConfiguration.Corrupt",
                        Message: "The machine AI configuration is corrupt and was not replaced.",
                        MigrationCompleted: migrationCompleted);
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Covers failures to open, query or read the database; JSON errors are handled by
                // the inner catch and do not reach this one.
                return new MachineAiConfigurationLoadResult(
                    Success: false,
                    Found: false,
                    IsCorrupt: false,
                    Configuration: null,
                    Code: "MachineConfiguration.LoadFailed",
                    Message: "The machine AI configuration could not be read.",
                    MigrationCompleted: false);
            }
        }
    }

    /// <summary>
    /// Writes the single configuration row, inserting it on the first save and overwriting it
    /// afterwards, inside a transaction. Database and IO failures come back as a SaveFailed result
    /// instead of an exception.
    /// </summary>
    public MachineAiConfigurationSaveResult SaveMachineAiConfiguration(
        MachineAiConfiguration configuration,
        bool migrationCompleted)
    {
        // A null configuration throws before initialization is attempted, unlike SaveVerification
        // and SaveDeviceHealth, which silently ignore a null record.
        ArgumentNullException.ThrowIfNull(configuration);
        EnsureInitialized();
        if (!_available)
        {
            return new MachineAiConfigurationSaveResult(
                Success: false,
                Code: "MachineConfiguration.StoreUnavailable",
                Message: "The machine-local runtime store is unavailable.");
        }

        lock (_gate)
        {
            try
            {
                // The normalized copy feeds the version column, the JSON payload and the source
                // column, so all three always come from the same object.
                var normalized = configuration.Normalize();
                // The round-trip "O" format of a UTC DateTime ends in Z and has a fixed width, so
                // comparing the stored strings gives the same order as comparing the times.
                var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
                using var connection = OpenConnection();
                // The transaction wraps the single upsert; if the method throws before Commit,
                // disposing the transaction rolls the write back.
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The upsert always targets id 1. created_at_utc is left out of the DO UPDATE
                // list, so the creation time written by the first save is kept on every later
                // save.
                command.CommandText =
                    """
                    INSERT INTO machine_ai_configuration (
                        id, configuration_version, configuration_json, configuration_source,
                        migration_completed, created_at_utc, updated_at_utc)
                    VALUES (1, $configuration_version, $configuration_json, $configuration_source,
                        $migration_completed, $created_at_utc, $updated_at_utc)
                    ON CONFLICT(id) DO UPDATE SET
                        configuration_version = excluded.configuration_version,
                        configuration_json = excluded.configuration_json,
                        configuration_source = excluded.configuration_source,
                        migration_completed = excluded.migration_completed,
                        updated_at_utc = excluded.updated_at_utc;
                    """;
                Add(command, "$configuration_version", normalized.ConfigurationVersion);
                Add(command, "$configuration_json", JsonSerializer.Serialize(normalized));
                Add(command, "$configuration_source", normalized.Source);
                Add(command, "$migration_completed", migrationCompleted ? 1 : 0);
                // A configuration with a default CreatedAtUtc gets the current save time;
                // otherwise its own time is converted to UTC and formatted like now. This value
                // only takes effect when the row is first inserted.
                Add(command, "$created_at_utc",
                    normalized.CreatedAtUtc == default ? now : normalized.CreatedAtUtc.UtcDateTime.ToString("O"));
                // updated_at_utc always takes the clock time of this save; the configuration
                // object has no say in it.
                Add(command, "$updated_at_utc", now);
                command.ExecuteNonQuery();
                transaction.Commit();

                return new MachineAiConfigurationSaveResult(
                    Success: true,
                    Code: "MachineConfiguration.Saved",
                    Message: "Machine AI configuration saved.");
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return new MachineAiConfigurationSaveResult(
                    Success: false,
                    Code: "MachineConfiguration.SaveFailed",
                    Message: "Machine AI configuration could not be saved.");
            }
        }
    }

    /// <summary>
    /// Inserts or fully replaces one verification row. A null record is ignored and an unavailable
    /// store does nothing. Database errors are not caught here and reach the caller.
    /// </summary>
    public void SaveVerification(LocalRuntimeVerificationRecord record)
    {
        if (record is null)
        {
            return;
        }

        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Assigns a new 32-hex-digit id when the record has none and writes it back to the
            // caller's object, so the caller can later pass it to MarkSuccessfulUse.
            record.Id = string.IsNullOrWhiteSpace(record.Id) ? Guid.NewGuid().ToString("N") : record.Id;
            // INSERT OR REPLACE deletes any row with the same id and inserts a new one, so
            // re-saving a record overwrites every column, including successful_use_count and
            // last_used_at_utc, with the values held by the object.
            command.CommandText =
                """
                INSERT OR REPLACE INTO runtime_verifications (
                    id, machine_key, verification_schema_version, runtime_kind, task_modality, backend_kind,
                    configuration_fingerprint, executable_path_hash, executable_file_name, executable_file_fingerprint,
                    model_path_hash, model_file_name, model_file_fingerprint, projector_path_hash, projector_file_name, projector_file_fingerprint, settings_fingerprint,
                    verified_request_shape, verified_variant_id, verified_device_mode, verified_flags_key,
                    success, failure_category, verified_at_utc, last_used_at_utc, successful_use_count,
                    app_version, runtime_build_version, driver_version, model_profile_label, language,
                    translate_to_english, threads, gpu_mode, audio_backend, verification_state, quality_result, probe_version, runtime_identity_summary, duration_ms)
                VALUES (
                    $id, $machine_key, $verification_schema_version, $runtime_kind, $task_modality, $backend_kind,
                    $configuration_fingerprint, $executable_path_hash, $executable_file_name, $executable_file_fingerprint,
                    $model_path_hash, $model_file_name, $model_file_fingerprint, $projector_path_hash, $projector_file_name, $projector_file_fingerprint, $settings_fingerprint,
                    $verified_request_shape, $verified_variant_id, $verified_device_mode, $verified_flags_key,
                    $success, $failure_category, $verified_at_utc, $last_used_at_utc, $successful_use_count,
                    $app_version, $runtime_build_version, $driver_version, $model_profile_label, $language,
                    $translate_to_english, $threads, $gpu_mode, $audio_backend, $verification_state, $quality_result, $probe_version, $runtime_identity_summary, $duration_ms);
                """;
            // Parameters are bound by name, so their order here does not need to match the column
            // list.
            Add(command, "$id", record.Id);
            Add(command, "$machine_key", record.MachineKey);
            Add(command, "$verification_schema_version", record.VerificationSchemaVersion);
            Add(command, "$runtime_kind", record.RuntimeKind);
            Add(command, "$task_modality", record.TaskModality);
            Add(command, "$backend_kind", record.BackendKind);
            Add(command, "$configuration_fingerprint", record.ConfigurationFingerprint);
            Add(command, "$executable_path_hash", record.ExecutablePathHash);
            Add(command, "$executable_file_name", record.ExecutableFileName);
            Add(command, "$executable_file_fingerprint", record.ExecutableFileFingerprint);
            Add(command, "$model_path_hash", record.ModelPathHash);
            Add(command, "$model_file_name", record.ModelFileName);
            Add(command, "$model_file_fingerprint", record.ModelFileFingerprint);
            Add(command, "$projector_path_hash", record.ProjectorPathHash);
            Add(command, "$projector_file_name", record.ProjectorFileName);
            Add(command, "$projector_file_fingerprint", record.ProjectorFileFingerprint);
            Add(command, "$settings_fingerprint", record.SettingsFingerprint);
            Add(command, "$verified_request_shape", record.VerifiedRequestShape);
            Add(command, "$verified_variant_id", record.VerifiedVariantId);
            Add(command, "$verified_device_mode", record.VerifiedDeviceMode);
            Add(command, "$verified_flags_key", record.VerifiedFlagsKey);
            // Booleans are stored as 0 or 1; the readers turn them back into true only for exactly
            // 1.
            Add(command, "$success", record.Success ? 1 : 0);
            Add(command, "$failure_category", record.FailureCategory);
            // Both timestamps are converted to UTC before formatting, so rows written from
            // different time zones still sort correctly as strings.
            Add(command, "$verified_at_utc", record.VerifiedAtUtc.UtcDateTime.ToString("O"));
            Add(command, "$last_used_at_utc", record.LastUsedAtUtc.UtcDateTime.ToString("O"));
            Add(command, "$successful_use_count", record.SuccessfulUseCount);
            Add(command, "$app_version", record.AppVersion);
            Add(command, "$runtime_build_version", record.RuntimeBuildVersion);
            Add(command, "$driver_version", record.DriverVersion);
            Add(command, "$model_profile_label", record.ModelProfileLabel);
            Add(command, "$language", record.Language);
            Add(command, "$translate_to_english", record.TranslateToEnglish ? 1 : 0);
            Add(command, "$threads", record.Threads);
            Add(command, "$gpu_mode", record.GpuMode);
            Add(command, "$audio_backend", record.AudioBackend);
            Add(command, "$verification_state", record.VerificationState);
            Add(command, "$quality_result", record.QualityResult);
            Add(command, "$probe_version", record.ProbeVersion);
            Add(command, "$runtime_identity_summary", record.RuntimeIdentitySummary);
            Add(command, "$duration_ms", record.DurationMs);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the newest successful verification for this machine, runtime, modality and
    /// configuration fingerprint, or null when none matches or the store is unavailable. Database
    /// errors propagate.
    /// </summary>
    public LocalRuntimeVerificationRecord? FindSuccessfulVerification(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string configurationFingerprint)
    {
        EnsureInitialized();
        if (!_available)
        {
            return null;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // ORDER BY verified_at_utc DESC works on the stored text because every row is written
            // in the same UTC round-trip format, and LIMIT 1 keeps only the newest match.
            command.CommandText =
                """
                SELECT * FROM runtime_verifications
                WHERE machine_key = $machine_key
                  AND runtime_kind = $runtime_kind
                  AND task_modality = $task_modality
                  AND configuration_fingerprint = $configuration_fingerprint
                  AND verification_schema_version = $verification_schema_version
                  AND success = 1
                ORDER BY verified_at_utc DESC
                LIMIT 1;
                """;
            Add(command, "$machine_key", machineKey);
            Add(command, "$runtime_kind", runtimeKind);
            Add(command, "$task_modality", taskModality);
            Add(command, "$configuration_fingerprint", configurationFingerprint);
            // Only rows with verification schema version 2 can match; rows saved under any other
            // version stay in the table but are never returned by this lookup.
            Add(command, "$verification_schema_version", 2);
            using var reader = command.ExecuteReader();
            // When no row matches, null is returned without building a record.
            return reader.Read() ? ReadRecord(reader) : null;
        }
    }

    /// <summary>
    /// Same lookup as FindSuccessfulVerification but keyed on the settings fingerprint instead of
    /// the configuration fingerprint, with the same schema-version-2 and success filters and
    /// newest-first choice.
    /// </summary>
    public LocalRuntimeVerificationRecord? FindSuccessfulVerificationBySettingsFingerprint(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string settingsFingerprint)
    {
        EnsureInitialized();
        if (!_available)
        {
            return null;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT * FROM runtime_verifications
                WHERE machine_key = $machine_key
                  AND runtime_kind = $runtime_kind
                  AND task_modality = $task_modality
                  AND settings_fingerprint = $settings_fingerprint
                  AND verification_schema_version = $verification_schema_version
                  AND success = 1
                ORDER BY verified_at_utc DESC
                LIMIT 1;
                """;
            Add(command, "$machine_key", machineKey);
            Add(command, "$runtime_kind", runtimeKind);
            Add(command, "$task_modality", taskModality);
            Add(command, "$settings_fingerprint", settingsFingerprint);
            Add(command, "$verification_schema_version", 2);
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadRecord(reader) : null;
        }
    }

    /// <summary>
    /// Finds the newest successful verification whose executable and model path hashes both match.
    /// A null hash is bound as SQL NULL, and "column = NULL" is never true in SQL, so passing null
    /// for either hash always yields null.
    /// </summary>
    public LocalRuntimeVerificationRecord? FindLatestSuccessfulVerificationByPathHashes(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string? executablePathHash,
        string? modelPathHash)
    {
        EnsureInitialized();
        if (!_available)
        {
            return null;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT * FROM runtime_verifications
                WHERE machine_key = $machine_key
                  AND runtime_kind = $runtime_kind
                  AND task_modality = $task_modality
                  AND executable_path_hash = $executable_path_hash
                  AND model_path_hash = $model_path_hash
                  AND verification_schema_version = $verification_schema_version
                  AND success = 1
                ORDER BY verified_at_utc DESC
                LIMIT 1;
                """;
            Add(command, "$machine_key", machineKey);
            Add(command, "$runtime_kind", runtimeKind);
            Add(command, "$task_modality", taskModality);
            Add(command, "$executable_path_hash", executablePathHash);
            Add(command, "$model_path_hash", modelPathHash);
            Add(command, "$verification_schema_version", 2);
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadRecord(reader) : null;
        }
    }

    /// <summary>
    /// Records one more successful use of a verification row by bumping its counter and use time. A
    /// blank id returns at once; an id that matches no row updates nothing and raises no error.
    /// </summary>
    public void MarkSuccessfulUse(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE runtime_verifications
                SET last_used_at_utc = $last_used_at_utc,
                    successful_use_count = successful_use_count + 1
                WHERE id = $id;
                """;
            // The use time comes from this process's clock at the moment of the call, not from any
            // record value.
            Add(command, "$last_used_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            Add(command, "$id", id);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes every verification row for the current machine's key with the given runtime kind and
    /// modality, whether successful or failed and whatever its schema version. Rows stored under
    /// other machine keys are left alone.
    /// </summary>
    public void ClearVerifications(string runtimeKind, string taskModality)
    {
        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        // The machine key is fetched before taking the lock, so the identity service is not called
        // while _gate is held.
        var identity = GetMachineIdentity();
        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                DELETE FROM runtime_verifications
                WHERE machine_key = $machine_key
                  AND runtime_kind = $runtime_kind
                  AND task_modality = $task_modality;
                """;
            Add(command, "$machine_key", identity.MachineKey);
            Add(command, "$runtime_kind", runtimeKind);
            Add(command, "$task_modality", taskModality);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Marks as failed every verification that refers to any of the given path hashes, and returns
    /// the number of row updates. Null, empty and whitespace values are dropped, and duplicates are
    /// removed ignoring case. For example, ["abc", "ABC", " "] reduces to one hash, and an empty or
    /// null collection returns 0 without touching the database.
    /// </summary>
    public int InvalidateVerificationsForPathHashes(IReadOnlyCollection<string> pathHashes)
    {
        EnsureInitialized();
        var hashes = (pathHashes ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Initialization has already run on the line above, so even a call with no usable hashes
        // will create the database on first use.
        if (!_available || hashes.Length == 0)
        {
            return 0;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            var affected = 0;
            foreach (var hash in hashes)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The update is not limited to one machine key: rows for every machine that name
                // the hash as executable, model or projector path are invalidated.
                command.CommandText =
                    """
                    UPDATE runtime_verifications
                    SET success = 0,
                        verification_state = 'Invalidated',
                        failure_category = 'LegacyRepositoryReset'
                    WHERE executable_path_hash = $hash
                       OR model_path_hash = $hash
                       OR projector_path_hash = $hash;
                    """;
                Add(command, "$hash", hash);
                // The total is a sum of per-hash counts, so a row matched by two different hashes
                // in the list (say its executable and model hashes) adds 2.
                affected += command.ExecuteNonQuery();
            }

            // Committing once after the loop makes the whole batch all-or-nothing; an exception
            // mid-loop leaves the transaction uncommitted, and disposing it rolls the earlier
            // updates back.
            transaction.Commit();
            return affected;
        }
    }

    /// <summary>
    /// Cancels every download still in an unfinished state and clears its error text and resume
    /// tag, so none of them can be resumed. Returns the number of rows changed, or 0 when the store
    /// is unavailable.
    /// </summary>
    public int InvalidateLegacyDownloadOperations()
    {
        EnsureInitialized();
        if (!_available)
        {
            return 0;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE download_operations
                SET state = 'Cancelled',
                    error_category = 'LegacyRepositoryReset',
                    error = '',
                    resume_etag = '',
                    updated_at_utc = $updated_at_utc
                WHERE state IN ('Queued', 'Resolving', 'Downloading', 'Paused', 'Verifying', 'Installing');
                """;
            // One timestamp from the call time is applied to every updated row.
            Add(command, "$updated_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Inserts or fully replaces a device health row. A null record or an unavailable store does
    /// nothing, a blank machine key is filled from this machine's identity, and database errors
    /// propagate.
    /// </summary>
    public void SaveDeviceHealth(LocalRuntimeDeviceHealthRecord record)
    {
        if (record is null)
        {
            return;
        }

        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        // The identity is fetched on every call, even when the record already carries a machine
        // key.
        var identity = GetMachineIdentity();
        if (string.IsNullOrWhiteSpace(record.MachineKey))
        {
            // The caller's record object is changed in place, so after the call it shows the key
            // that was stored.
            record.MachineKey = identity.MachineKey;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // A missing id is generated and written back to the record; an existing id makes
            // INSERT OR REPLACE overwrite that row completely.
            record.Id = string.IsNullOrWhiteSpace(record.Id) ? Guid.NewGuid().ToString("N") : record.Id;
            command.CommandText =
                """
                INSERT OR REPLACE INTO runtime_device_health (
                    id, machine_key, runtime_kind, task_modality, model_tier, model_file_name,
                    model_file_fingerprint, executable_fingerprint, model_fingerprint, settings_fingerprint,
                    backend_kind, device_id, device_name, device_class, runtime_flags_key,
                    probe_variant_id, result, exit_code, failure_category, last_tested_utc,
                    last_successful_use_utc, success_count, failure_count, preferred_for_this_machine,
                    recommended_for_production)
                VALUES (
                    $id, $machine_key, $runtime_kind, $task_modality, $model_tier, $model_file_name,
                    $model_file_fingerprint, $executable_fingerprint, $model_fingerprint, $settings_fingerprint,
                    $backend_kind, $device_id, $device_name, $device_class, $runtime_flags_key,
                    $probe_variant_id, $result, $exit_code, $failure_category, $last_tested_utc,
                    $last_successful_use_utc, $success_count, $failure_count, $preferred_for_this_machine,
                    $recommended_for_production);
                """;
            Add(command, "$id", record.Id);
            Add(command, "$machine_key", record.MachineKey);
            Add(command, "$runtime_kind", record.RuntimeKind);
            Add(command, "$task_modality", record.TaskModality);
            Add(command, "$model_tier", record.ModelTier);
            Add(command, "$model_file_name", record.ModelFileName);
            Add(command, "$model_file_fingerprint", record.ModelFileFingerprint);
            Add(command, "$executable_fingerprint", record.ExecutableFingerprint);
            Add(command, "$model_fingerprint", record.ModelFingerprint);
            Add(command, "$settings_fingerprint", record.SettingsFingerprint);
            Add(command, "$backend_kind", record.BackendKind);
            Add(command, "$device_id", record.DeviceId);
            Add(command, "$device_name", record.DeviceName);
            Add(command, "$device_class", record.DeviceClass);
            // The property FlagsKey is stored in the column runtime_flags_key;
            // ReadDeviceHealthRecord reads it back from that same column name.
            Add(command, "$runtime_flags_key", record.FlagsKey);
            Add(command, "$probe_variant_id", record.ProbeVariantId);
            Add(command, "$result", record.Result);
            // A null exit code becomes SQL NULL, and ReadNullableInt keeps it null on the way back
            // instead of turning it into 0.
            Add(command, "$exit_code", record.ExitCode);
            Add(command, "$failure_category", record.FailureCategory);
            Add(command, "$last_tested_utc", record.LastTestedUtc.UtcDateTime.ToString("O"));
            Add(command, "$last_successful_use_utc", record.LastSuccessfulUseUtc.UtcDateTime.ToString("O"));
            Add(command, "$success_count", record.SuccessCount);
            Add(command, "$failure_count", record.FailureCount);
            Add(command, "$preferred_for_this_machine", record.PreferredForThisMachine ? 1 : 0);
            Add(command, "$recommended_for_production", record.RecommendedForProduction ? 1 : 0);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns all device health rows for one machine key, preferred devices first and, within each
    /// group, the most recently tested first. A blank key or an unavailable store gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<LocalRuntimeDeviceHealthRecord> GetDeviceHealthRecords(string machineKey)
    {
        EnsureInitialized();
        if (!_available || string.IsNullOrWhiteSpace(machineKey))
        {
            return Array.Empty<LocalRuntimeDeviceHealthRecord>();
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT * FROM runtime_device_health
                WHERE machine_key = $machine_key
                ORDER BY preferred_for_this_machine DESC, last_tested_utc DESC;
                """;
            Add(command, "$machine_key", machineKey);
            using var reader = command.ExecuteReader();
            var records = new List<LocalRuntimeDeviceHealthRecord>();
            while (reader.Read())
            {
                records.Add(ReadDeviceHealthRecord(reader));
            }

            return records;
        }
    }

    /// <summary>
    /// Validates and stores one benchmark measurement. Validation runs before the availability
    /// check, so it applies even when nothing will be written. The record is changed in place: a
    /// blank machine key and id are filled in, and the completion time is converted to UTC, or set
    /// to now when it is default.
    /// </summary>
    public void SaveHardwareBenchmark(LocalHardwareBenchmarkRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Runs before EnsureInitialized, so a measurement rejected by the validator leaves the
        // database untouched and uninitialized.
        LocalHardwareCapabilityProfileService.ValidateMeasurement(record);
        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        var identity = GetMachineIdentity();
        // The identity service is queried even when the record already has a machine key; that key
        // is then kept.
        record.MachineKey = string.IsNullOrWhiteSpace(record.MachineKey) ? identity.MachineKey : record.MachineKey;
        record.Id = string.IsNullOrWhiteSpace(record.Id) ? Guid.NewGuid().ToString("N") : record.Id;
        // A default time becomes the current UTC time; any other value is normalized to offset
        // zero, which is the form formatted into completed_at_utc below.
        record.CompletedAtUtc = record.CompletedAtUtc == default
            ? DateTimeOffset.UtcNow
            : record.CompletedAtUtc.ToUniversalTime();

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT OR REPLACE INTO hardware_benchmarks (
                    id, machine_key, schema_version, standard_task_id, runtime_kind, task_modality,
                    model_tier, model_fingerprint, settings_fingerprint, device_id, device_class,
                    completed, completed_at_utc, runtime_startup_ms, model_load_ms,
                    first_token_latency_ms, output_tokens_per_second, total_task_duration_ms,
                    peak_ram_mib, peak_vram_mib, image_page_processing_ms, audio_processing_ratio,
                    cancellation_recovered, restart_reliable, recommended_for_production, failure_category)
                VALUES (
                    $id, $machine_key, $schema_version, $standard_task_id, $runtime_kind, $task_modality,
                    $model_tier, $model_fingerprint, $settings_fingerprint, $device_id, $device_class,
                    $completed, $completed_at_utc, $runtime_startup_ms, $model_load_ms,
                    $first_token_latency_ms, $output_tokens_per_second, $total_task_duration_ms,
                    $peak_ram_mib, $peak_vram_mib, $image_page_processing_ms, $audio_processing_ratio,
                    $cancellation_recovered, $restart_reliable, $recommended_for_production, $failure_category);
                """;
            Add(command, "$id", record.Id);
            Add(command, "$machine_key", record.MachineKey);
            Add(command, "$schema_version", record.SchemaVersion);
            Add(command, "$standard_task_id", record.StandardTaskId);
            Add(command, "$runtime_kind", record.RuntimeKind);
            Add(command, "$task_modality", record.TaskModality);
            Add(command, "$model_tier", record.ModelTier);
            Add(command, "$model_fingerprint", record.ModelFingerprint);
            Add(command, "$settings_fingerprint", record.SettingsFingerprint);
            Add(command, "$device_id", record.DeviceId);
            Add(command, "$device_class", record.DeviceClass);
            Add(command, "$completed", record.Completed ? 1 : 0);
            Add(command, "$completed_at_utc", record.CompletedAtUtc.UtcDateTime.ToString("O"));
            Add(command, "$runtime_startup_ms", record.RuntimeStartupMs);
            Add(command, "$model_load_ms", record.ModelLoadMs);
            Add(command, "$first_token_latency_ms", record.FirstTokenLatencyMs);
            Add(command, "$output_tokens_per_second", record.OutputTokensPerSecond);
            Add(command, "$total_task_duration_ms", record.TotalTaskDurationMs);
            Add(command, "$peak_ram_mib", record.PeakRamMiB);
            Add(command, "$peak_vram_mib", record.PeakVramMiB);
            Add(command, "$image_page_processing_ms", record.ImagePageProcessingMs);
            Add(command, "$audio_processing_ratio", record.AudioProcessingRatio);
            Add(command, "$cancellation_recovered", record.CancellationRecovered ? 1 : 0);
            Add(command, "$restart_reliable", record.RestartReliable ? 1 : 0);
            Add(command, "$recommended_for_production", record.RecommendedForProduction ? 1 : 0);
            Add(command, "$failure_category", record.FailureCategory);
            // INSERT OR REPLACE means saving the same id again overwrites that benchmark rather
            // than adding another row.
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns every benchmark for the machine key, newest completion first, with NULL numeric
    /// columns read as 0 and NULL text as empty strings. A blank key or an unavailable store gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<LocalHardwareBenchmarkRecord> GetHardwareBenchmarks(string machineKey)
    {
        EnsureInitialized();
        if (!_available || string.IsNullOrWhiteSpace(machineKey))
        {
            return Array.Empty<LocalHardwareBenchmarkRecord>();
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT * FROM hardware_benchmarks
                WHERE machine_key = $machine_key
                ORDER BY completed_at_utc DESC;
                """;
            Add(command, "$machine_key", machineKey);
            using var reader = command.ExecuteReader();
            var records = new List<LocalHardwareBenchmarkRecord>();
            while (reader.Read())
            {
                records.Add(ReadHardwareBenchmark(reader));
            }

            return records;
        }
    }

    /// <summary>
    /// Upserts the download row keyed by package id. A null record throws; an unavailable store or
    /// a blank package id makes the call do nothing. Database errors propagate.
    /// </summary>
    public void SaveDownloadOperation(AiDownloadOperationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        EnsureInitialized();
        // package_id is the table's primary key, so a record without one has nowhere to go and is
        // dropped without notice.
        if (!_available || string.IsNullOrWhiteSpace(record.PackageId))
        {
            return;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // created_at_utc is not in the DO UPDATE list, so the creation time from the first
            // save survives every later update of the same package.
            command.CommandText =
                """
                INSERT INTO download_operations (
                    package_id, asset_id, state, source_uri, target_path, temporary_path,
                    total_bytes, downloaded_bytes, checksum_status, error_category, error,
                    created_at_utc, updated_at_utc, resume_etag)
                VALUES (
                    $package_id, $asset_id, $state, $source_uri, $target_path, $temporary_path,
                    $total_bytes, $downloaded_bytes, $checksum_status, $error_category, $error,
                    $created_at_utc, $updated_at_utc, $resume_etag)
                ON CONFLICT(package_id) DO UPDATE SET
                    asset_id = excluded.asset_id,
                    state = excluded.state,
                    source_uri = excluded.source_uri,
                    target_path = excluded.target_path,
                    temporary_path = excluded.temporary_path,
                    total_bytes = excluded.total_bytes,
                    downloaded_bytes = excluded.downloaded_bytes,
                    checksum_status = excluded.checksum_status,
                    error_category = excluded.error_category,
                    error = excluded.error,
                    updated_at_utc = excluded.updated_at_utc,
                    resume_etag = excluded.resume_etag;
                """;
            Add(command, "$package_id", record.PackageId);
            Add(command, "$asset_id", record.AssetId);
            // The enum is stored by name, which GetDownloadOperation parses back; renaming an enum
            // member would make older rows read as Failed.
            Add(command, "$state", record.State.ToString());
            Add(command, "$source_uri", record.SourceUri);
            Add(command, "$target_path", record.TargetPath);
            Add(command, "$temporary_path", record.TemporaryPath);
            // A null TotalBytes is stored as NULL, meaning an unknown size; the reader turns NULL
            // back into null.
            Add(command, "$total_bytes", record.TotalBytes);
            Add(command, "$downloaded_bytes", record.DownloadedBytes);
            Add(command, "$checksum_status", record.ChecksumStatus);
            Add(command, "$error_category", record.ErrorCategory);
            Add(command, "$error", record.Error);
            Add(command, "$created_at_utc", record.CreatedAtUtc.UtcDateTime.ToString("O"));
            // The stored update time is always the save time; any UpdatedAtUtc value on the record
            // is ignored.
            Add(command, "$updated_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            Add(command, "$resume_etag", record.ResumeETag);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Loads one download operation by package id, or returns null for a blank id, an unavailable
    /// store or no matching row. Database errors propagate.
    /// </summary>
    public AiDownloadOperationRecord? GetDownloadOperation(string packageId)
    {
        EnsureInitialized();
        if (!_available || string.IsNullOrWhiteSpace(packageId))
        {
            return null;
        }

        lock (_gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM download_operations WHERE package_id = $package_id;";
            Add(command, "$package_id", packageId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            // A missing or unrecognized state string is read as Failed instead of throwing, so one
            // bad row cannot break the download flow.
            var state = Enum.TryParse<AiDownloadOperationState>(ReadString(reader, "state"), out var parsedState)
                ? parsedState
                : AiDownloadOperationState.Failed;
            return new AiDownloadOperationRecord
            {
                PackageId = ReadString(reader, "package_id"),
                AssetId = ReadString(reader, "asset_id"),
                State = state,
                SourceUri = ReadString(reader, "source_uri"),
                TargetPath = ReadString(reader, "target_path"),
                TemporaryPath = ReadString(reader, "temporary_path"),
                TotalBytes = reader["total_bytes"] is long totalBytes ? totalBytes : null,
                DownloadedBytes = reader["downloaded_bytes"] is long downloadedBytes ? downloadedBytes : 0,
                ChecksumStatus = ReadString(reader, "checksum_status"),
                ErrorCategory = ReadString(reader, "error_category"),
                Error = ReadString(reader, "error"),
                CreatedAtUtc = ReadDate(reader, "created_at_utc"),
                UpdatedAtUtc = ReadDate(reader, "updated_at_utc"),
                ResumeETag = ReadString(reader, "resume_etag")
            };
        }
    }

    /// <summary>
    /// Creates the schema once per instance under double-checked locking. Every public operation
    /// except GetMachineIdentity runs this before touching the database. A listed exception during
    /// setup sets _available to false, and because _initialized is set in finally, that outcome is
    /// final for this instance: later calls return early and never retry.
    /// </summary>
    private void EnsureInitialized()
    {
        // Fast path without the lock once setup has run.
        if (_initialized)
        {
            return;
        }

        lock (_gate)
        {
            // Checked again under the lock because another thread may have finished setup while
            // this one was waiting.
            if (_initialized)
            {
                return;
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists, and it builds any
                // missing parent folders.
                Directory.CreateDirectory(StoreFolderPath);
                using var connection = OpenConnection();
                using var command = connection.CreateCommand();
                // The script runs as one command with several statements. CREATE ... IF NOT EXISTS
                // makes it idempotent, and it never changes tables that already exist, which is
                // why the column checks below are needed. The CHECK(id = 1) on
                // machine_ai_configuration keeps that table to at most one row.
                command.CommandText =
                    """
                    CREATE TABLE IF NOT EXISTS runtime_verifications (
                        id TEXT PRIMARY KEY,
                        machine_key TEXT NOT NULL,
                        verification_schema_version INTEGER NOT NULL,
                        runtime_kind TEXT NOT NULL,
                        task_modality TEXT NOT NULL,
                        backend_kind TEXT,
                        configuration_fingerprint TEXT NOT NULL,
                        executable_path_hash TEXT,
                        executable_file_name TEXT,
                        executable_file_fingerprint TEXT,
                        model_path_hash TEXT,
                        model_file_name TEXT,
                        model_file_fingerprint TEXT,
                        projector_path_hash TEXT,
                        projector_file_name TEXT,
                        projector_file_fingerprint TEXT,
                        settings_fingerprint TEXT,
                        verified_request_shape TEXT,
                        verified_variant_id TEXT,
                        verified_device_mode TEXT,
                        verified_flags_key TEXT,
                        success INTEGER NOT NULL,
                        failure_category TEXT,
                        verified_at_utc TEXT NOT NULL,
                        last_used_at_utc TEXT NOT NULL,
                        successful_use_count INTEGER NOT NULL DEFAULT 0,
                        app_version TEXT,
                        runtime_build_version TEXT,
                        driver_version TEXT,
                        model_profile_label TEXT,
                        language TEXT,
                        translate_to_english INTEGER NOT NULL DEFAULT 0,
                        threads INTEGER NOT NULL DEFAULT 0,
                        gpu_mode TEXT,
                        audio_backend TEXT,
                        verification_state TEXT,
                        quality_result TEXT,
                        probe_version TEXT,
                        runtime_identity_summary TEXT,
                        duration_ms INTEGER NOT NULL DEFAULT 0
                    );

                    CREATE INDEX IF NOT EXISTS ix_runtime_verifications_lookup
                    ON runtime_verifications(machine_key, runtime_kind, task_modality, configuration_fingerprint, verification_schema_version, success);

                    CREATE INDEX IF NOT EXISTS ix_runtime_verifications_path_hash_lookup
                    ON runtime_verifications(machine_key, runtime_kind, task_modality, executable_path_hash, model_path_hash, verification_schema_version, success);

                    CREATE TABLE IF NOT EXISTS runtime_device_health (
                        id TEXT PRIMARY KEY,
                        machine_key TEXT NOT NULL,
                        runtime_kind TEXT NOT NULL,
                        task_modality TEXT NOT NULL,
                        model_tier TEXT,
                        model_file_name TEXT,
                        model_file_fingerprint TEXT,
                        executable_fingerprint TEXT,
                        model_fingerprint TEXT,
                        settings_fingerprint TEXT,
                        backend_kind TEXT,
                        device_id TEXT,
                        device_name TEXT,
                        device_class TEXT,
                        runtime_flags_key TEXT,
                        probe_variant_id TEXT,
                        result TEXT,
                        exit_code INTEGER,
                        failure_category TEXT,
                        last_tested_utc TEXT NOT NULL,
                        last_successful_use_utc TEXT,
                        success_count INTEGER NOT NULL DEFAULT 0,
                        failure_count INTEGER NOT NULL DEFAULT 0,
                        preferred_for_this_machine INTEGER NOT NULL DEFAULT 0,
                        recommended_for_production INTEGER NOT NULL DEFAULT 0
                    );

                    CREATE INDEX IF NOT EXISTS ix_runtime_device_health_lookup
                    ON runtime_device_health(machine_key, runtime_kind, task_modality, executable_fingerprint, model_fingerprint, settings_fingerprint, result);

                    CREATE TABLE IF NOT EXISTS hardware_benchmarks (
                        id TEXT PRIMARY KEY,
                        machine_key TEXT NOT NULL,
                        schema_version INTEGER NOT NULL,
                        standard_task_id TEXT NOT NULL,
                        runtime_kind TEXT NOT NULL,
                        task_modality TEXT NOT NULL,
                        model_tier TEXT,
                        model_fingerprint TEXT,
                        settings_fingerprint TEXT,
                        device_id TEXT NOT NULL,
                        device_class TEXT,
                        completed INTEGER NOT NULL,
                        completed_at_utc TEXT NOT NULL,
                        runtime_startup_ms REAL NOT NULL DEFAULT 0,
                        model_load_ms REAL NOT NULL DEFAULT 0,
                        first_token_latency_ms REAL NOT NULL DEFAULT 0,
                        output_tokens_per_second REAL NOT NULL DEFAULT 0,
                        total_task_duration_ms REAL NOT NULL DEFAULT 0,
                        peak_ram_mib REAL NOT NULL DEFAULT 0,
                        peak_vram_mib REAL NOT NULL DEFAULT 0,
                        image_page_processing_ms REAL NOT NULL DEFAULT 0,
                        audio_processing_ratio REAL NOT NULL DEFAULT 0,
                        cancellation_recovered INTEGER NOT NULL DEFAULT 0,
                        restart_reliable INTEGER NOT NULL DEFAULT 0,
                        recommended_for_production INTEGER NOT NULL DEFAULT 0,
                        failure_category TEXT
                    );

                    CREATE INDEX IF NOT EXISTS ix_hardware_benchmarks_lookup
                    ON hardware_benchmarks(machine_key, device_id, runtime_kind, task_modality, completed, completed_at_utc);

                    CREATE TABLE IF NOT EXISTS machine_ai_configuration (
                        id INTEGER PRIMARY KEY CHECK(id = 1),
                        configuration_version INTEGER NOT NULL,
                        configuration_json TEXT NOT NULL,
                        configuration_source TEXT NOT NULL,
                        migration_completed INTEGER NOT NULL DEFAULT 0,
                        created_at_utc TEXT NOT NULL,
                        updated_at_utc TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS download_operations (
                        package_id TEXT PRIMARY KEY,
                        asset_id TEXT NOT NULL,
                        state TEXT NOT NULL,
                        source_uri TEXT,
                        target_path TEXT,
                        temporary_path TEXT,
                        total_bytes INTEGER,
                        downloaded_bytes INTEGER NOT NULL DEFAULT 0,
                        checksum_status TEXT,
                        error_category TEXT,
                        error TEXT,
                        created_at_utc TEXT NOT NULL,
                        updated_at_utc TEXT NOT NULL,
                        resume_etag TEXT
                    );
                    CREATE TABLE IF NOT EXISTS runtime_installations (
                        runtime_id TEXT PRIMARY KEY,
                        product TEXT NOT NULL,
                        version TEXT,
                        backend TEXT NOT NULL,
                        executable_path TEXT NOT NULL,
                        install_source TEXT,
                        install_mode TEXT NOT NULL,
                        sha256 TEXT,
                        integrity_status TEXT,
                        state TEXT NOT NULL,
                        last_validated_at_utc TEXT,
                        detected_devices TEXT,
                        error_category TEXT,
                        error TEXT
                    );
                    CREATE TABLE IF NOT EXISTS model_installations (
                        asset_id TEXT PRIMARY KEY,
                        capability TEXT NOT NULL,
                        version TEXT,
                        local_path TEXT NOT NULL,
                        file_size INTEGER,
                        sha256 TEXT,
                        install_mode TEXT NOT NULL,
                        projector_path TEXT,
                        state TEXT NOT NULL,
                        error_category TEXT,
                        error TEXT
                    );
                    CREATE TABLE IF NOT EXISTS capability_bindings (
                        capability TEXT PRIMARY KEY,
                        model_asset_id TEXT,
                        runtime_id TEXT,
                        start_arguments TEXT,
                        state TEXT NOT NULL,
                        last_successful_health_check_utc TEXT
                    );
                    """;
                command.ExecuteNonQuery();
                // Older database files have runtime_verifications without these columns, and
                // CREATE TABLE IF NOT EXISTS left them unchanged; each call adds one column only
                // when it is missing, so SaveVerification's insert and the SELECT * readers find
                // every column.
                EnsureColumn(connection, "runtime_verifications", "projector_path_hash", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "projector_file_name", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "projector_file_fingerprint", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "verification_state", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "quality_result", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "probe_version", "TEXT");
                EnsureColumn(connection, "runtime_verifications", "runtime_identity_summary", "TEXT");
                // SQLite refuses to add a NOT NULL column without a non-null default, so existing
                // rows get 0 for duration_ms.
                EnsureColumn(connection, "runtime_verifications", "duration_ms", "INTEGER NOT NULL DEFAULT 0");
                _available = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or ArgumentException or NotSupportedException)
            {
                // The store stays unavailable until a new instance is created; there is no retry
                // inside this instance.
                _available = false;
            }
            finally
            {
                // Runs on every exit path, so initialization is never attempted a second time on
                // this instance, whatever the outcome.
                _initialized = true;
            }
        }
    }

    /// <summary>
    /// Opens a new connection for each operation; the caller owns it and disposes it through using.
    /// Pooling and file locking are left to Microsoft.Data.Sqlite.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        // DefaultTimeout is the default command timeout in seconds, so a command blocked by
        // another writer waits up to 5 seconds before failing.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = StorePath,
            DefaultTimeout = 5
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // A connection that fails to open is disposed before the exception is rethrown, so the
            // caller never receives or leaks it.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps the current row to a verification record by column name, so the column order of SELECT
    /// * does not matter. NULL text becomes an empty string, NULL integers become 0, and
    /// unparseable dates become DateTimeOffset.MinValue.
    /// </summary>
    private static LocalRuntimeVerificationRecord ReadRecord(SqliteDataReader reader)
    {
        return new LocalRuntimeVerificationRecord
        {
            Id = ReadString(reader, "id"),
            MachineKey = ReadString(reader, "machine_key"),
            VerificationSchemaVersion = ReadInt(reader, "verification_schema_version"),
            RuntimeKind = ReadString(reader, "runtime_kind"),
            TaskModality = ReadString(reader, "task_modality"),
            BackendKind = ReadString(reader, "backend_kind"),
            ConfigurationFingerprint = ReadString(reader, "configuration_fingerprint"),
            ExecutablePathHash = ReadString(reader, "executable_path_hash"),
            ExecutableFileName = ReadString(reader, "executable_file_name"),
            ExecutableFileFingerprint = ReadString(reader, "executable_file_fingerprint"),
            ModelPathHash = ReadString(reader, "model_path_hash"),
            ModelFileName = ReadString(reader, "model_file_name"),
            ModelFileFingerprint = ReadString(reader, "model_file_fingerprint"),
            ProjectorPathHash = ReadString(reader, "projector_path_hash"),
            ProjectorFileName = ReadString(reader, "projector_file_name"),
            ProjectorFileFingerprint = ReadString(reader, "projector_file_fingerprint"),
            SettingsFingerprint = ReadString(reader, "settings_fingerprint"),
            VerifiedRequestShape = ReadString(reader, "verified_request_shape"),
            VerifiedVariantId = ReadString(reader, "verified_variant_id"),
            VerifiedDeviceMode = ReadString(reader, "verified_device_mode"),
            VerifiedFlagsKey = ReadString(reader, "verified_flags_key"),
            Success = ReadInt(reader, "success") == 1,
            FailureCategory = ReadString(reader, "failure_category"),
            VerifiedAtUtc = ReadDate(reader, "verified_at_utc"),
            LastUsedAtUtc = ReadDate(reader, "last_used_at_utc"),
            SuccessfulUseCount = ReadInt(reader, "successful_use_count"),
            AppVersion = ReadString(reader, "app_version"),
            RuntimeBuildVersion = ReadString(reader, "runtime_build_version"),
            DriverVersion = ReadString(reader, "driver_version"),
            ModelProfileLabel = ReadString(reader, "model_profile_label"),
            Language = ReadString(reader, "language"),
            TranslateToEnglish = ReadInt(reader, "translate_to_english") == 1,
            Threads = ReadInt(reader, "threads"),
            GpuMode = ReadString(reader, "gpu_mode"),
            AudioBackend = ReadString(reader, "audio_backend"),
            VerificationState = ReadString(reader, "verification_state"),
            QualityResult = ReadString(reader, "quality_result"),
            ProbeVersion = ReadString(reader, "probe_version"),
            RuntimeIdentitySummary = ReadString(reader, "runtime_identity_summary"),
            DurationMs = ReadInt(reader, "duration_ms")
        };
    }

    private static void EnsureColumn(
        SqliteConnection connection,
        string table,
        string column,
        string definition)
    {
        using var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table});";
        using var reader = pragma.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The first reader is still open here; it is only disposed when the method returns, and
        // the ALTER runs on the same connection.
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps the current row to a device health record by column name, with the same NULL defaults
    /// as ReadRecord; the exit code is the one field that stays nullable.
    /// </summary>
    private static LocalRuntimeDeviceHealthRecord ReadDeviceHealthRecord(SqliteDataReader reader)
    {
        return new LocalRuntimeDeviceHealthRecord
        {
            Id = ReadString(reader, "id"),
            MachineKey = ReadString(reader, "machine_key"),
            RuntimeKind = ReadString(reader, "runtime_kind"),
            TaskModality = ReadString(reader, "task_modality"),
            ModelTier = ReadString(reader, "model_tier"),
            ModelFileName = ReadString(reader, "model_file_name"),
            ModelFileFingerprint = ReadString(reader, "model_file_fingerprint"),
            ExecutableFingerprint = ReadString(reader, "executable_fingerprint"),
            ModelFingerprint = ReadString(reader, "model_fingerprint"),
            SettingsFingerprint = ReadString(reader, "settings_fingerprint"),
            BackendKind = ReadString(reader, "backend_kind"),
            DeviceId = ReadString(reader, "device_id"),
            DeviceName = ReadString(reader, "device_name"),
            DeviceClass = ReadString(reader, "device_class"),
            FlagsKey = ReadString(reader, "runtime_flags_key"),
            ProbeVariantId = ReadString(reader, "probe_variant_id"),
            Result = ReadString(reader, "result"),
            ExitCode = ReadNullableInt(reader, "exit_code"),
            FailureCategory = ReadString(reader, "failure_category"),
            LastTestedUtc = ReadDate(reader, "last_tested_utc"),
            LastSuccessfulUseUtc = ReadDate(reader, "last_successful_use_utc"),
            SuccessCount = ReadInt(reader, "success_count"),
            FailureCount = ReadInt(reader, "failure_count"),
            PreferredForThisMachine = ReadInt(reader, "preferred_for_this_machine") == 1,
            RecommendedForProduction = ReadInt(reader, "recommended_for_production") == 1
        };
    }

    /// <summary>
    /// Maps the current row to a benchmark record; REAL columns go through ReadDouble, and flag
    /// columns are true only when they hold exactly 1.
    /// </summary>
    private static LocalHardwareBenchmarkRecord ReadHardwareBenchmark(SqliteDataReader reader)
    {
        return new LocalHardwareBenchmarkRecord
        {
            Id = ReadString(reader, "id"),
            MachineKey = ReadString(reader, "machine_key"),
            SchemaVersion = ReadInt(reader, "schema_version"),
            StandardTaskId = ReadString(reader, "standard_task_id"),
            RuntimeKind = ReadString(reader, "runtime_kind"),
            TaskModality = ReadString(reader, "task_modality"),
            ModelTier = ReadString(reader, "model_tier"),
            ModelFingerprint = ReadString(reader, "model_fingerprint"),
            SettingsFingerprint = ReadString(reader, "settings_fingerprint"),
            DeviceId = ReadString(reader, "device_id"),
            DeviceClass = ReadString(reader, "device_class"),
            Completed = ReadInt(reader, "completed") == 1,
            CompletedAtUtc = ReadDate(reader, "completed_at_utc"),
            RuntimeStartupMs = ReadDouble(reader, "runtime_startup_ms"),
            ModelLoadMs = ReadDouble(reader, "model_load_ms"),
            FirstTokenLatencyMs = ReadDouble(reader, "first_token_latency_ms"),
            OutputTokensPerSecond = ReadDouble(reader, "output_tokens_per_second"),
            TotalTaskDurationMs = ReadDouble(reader, "total_task_duration_ms"),
            PeakRamMiB = ReadDouble(reader, "peak_ram_mib"),
            PeakVramMiB = ReadDouble(reader, "peak_vram_mib"),
            ImagePageProcessingMs = ReadDouble(reader, "image_page_processing_ms"),
            AudioProcessingRatio = ReadDouble(reader, "audio_processing_ratio"),
            CancellationRecovered = ReadInt(reader, "cancellation_recovered") == 1,
            RestartReliable = ReadInt(reader, "restart_reliable") == 1,
            RecommendedForProduction = ReadInt(reader, "recommended_for_production") == 1,
            FailureCategory = ReadString(reader, "failure_category")
        };
    }

    /// <summary>
    /// Binds every parameter by name and turns a C# null into DBNull, so optional values are stored
    /// as SQL NULL instead of leaving the parameter without a value.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Looks the column up by name, which throws if the result set lacks that column, and returns
    /// an empty string for NULL, so callers cannot tell NULL from a stored empty string.
    /// </summary>
    private static string ReadString(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    /// <summary>
    /// NULL becomes 0, so a NULL flag column reads as false through the "== 1" comparisons used by
    /// the record readers.
    /// </summary>
    private static int ReadInt(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
    }

    /// <summary>
    /// Keeps NULL as null; used for exit codes, where 0 is itself a meaningful value.
    /// </summary>
    private static int? ReadNullableInt(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    /// <summary>
    /// NULL becomes 0, matching the DEFAULT 0 on the benchmark REAL columns.
    /// </summary>
    private static double ReadDouble(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : reader.GetDouble(ordinal);
    }

    /// <summary>
    /// Parses the stored round-trip text with the invariant culture. A string without an offset is
    /// taken as UTC, and NULL, empty or unparseable text yields DateTimeOffset.MinValue instead of
    /// throwing, so callers must treat MinValue as "no date".
    /// </summary>
    private static DateTimeOffset ReadDate(SqliteDataReader reader, string name)
    {
        return DateTimeOffset.TryParse(
            ReadString(reader, name),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : DateTimeOffset.MinValue;
    }
}

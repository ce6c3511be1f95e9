/*
 * Moves student records out of the legacy tables of a SQLite teaching database into a protected
 * Student Vault, then swaps in a rebuilt database without those tables. Migrate reads the three
 * legacy tables and stores each row's payload in the vault, reusing a readable vault record when
 * it can find one. It then builds a staged database with only the allowed tables plus vault
 * reference rows, validates it, and replaces the original file through a temporary backup. Each
 * step is recorded in a recovery journal entry matched by source path, so RecoverPending can
 * confirm or rerun an interrupted migration at startup. Vault references created during a run are
 * collected in a list and deleted again when the run fails before activation.
 */
namespace NorraVio.WinUI.Services.Privacy;

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Database;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Composition;

public sealed class StudentDataBoundaryMigrationService
{
    /// <summary>
    /// Tags journal entries written here and filters pending entries in FindPendingJournal, so only
    /// this operation's entries are resumed.
    /// </summary>
    private const string OperationKind = "StudentDataBoundary";
    /// <summary>
    /// Optional; when null, every journal write is skipped and FindPendingJournal returns null, so
    /// RecoverPending goes straight to Migrate.
    /// </summary>
    private readonly IApplicationBootstrapStore? _journalStore;
    private readonly IStudentDataBoundaryMigrationFaultInjector _faults;

    public StudentDataBoundaryMigrationService(
        IApplicationBootstrapStore? journalStore = null,
        IStudentDataBoundaryMigrationFaultInjector? faults = null)
    {
        _journalStore = journalStore;
        // Without an injector, the named checkpoints in Migrate do nothing.
        _faults = faults ?? new NoOpStudentDataBoundaryMigrationFaultInjector();
    }

    /// <summary>
    /// Returns NotRequired when no legacy table is present, and a Blocked state when the vault is
    /// unavailable. Otherwise it runs the full move and reports Completed, MigrationConflict or
    /// Failed. The legacy check comes first, so an already migrated database never needs the vault.
    /// </summary>
    public StudentDataBoundaryMigrationResult Migrate(
        string databasePath,
        IStudentDataVault vault)
    {
        // Normalising once keeps the journal match in FindPendingJournal and the derived staging
        // and backup names consistent with each other.
        var fullPath = Path.GetFullPath(databasePath);
        if (!ContainsLegacyTables(fullPath))
        {
            return new StudentDataBoundaryMigrationResult(
                StudentDataBoundaryMigrationState.NotRequired,
                "The teaching database already has the Student Data Boundary schema.");
        }

        if (!vault.GetStatus().Available)
        {
            return Blocked(vault);
        }

        // The GUID suffix gives each run its own staging file beside the original; the finally
        // block removes it.
        var stagedPath = fullPath + ".student-boundary-staging-" + Guid.NewGuid().ToString("N");
        // File.Replace moves the original database here; the name carries the UTC time to the
        // second, and the file is deleted once activation succeeds.
        var backupPath = fullPath + ".before-student-boundary-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        // Holds only references stored during this run. Cleanup deletes these alone, so vault
        // records reused through TryReadExisting survive a failure.
        var created = new List<string>();
        // Reuses a pending journal entry for the same path if one exists, otherwise creates a new
        // one.
        var journal = BeginJournal(fullPath, stagedPath);
        // Set only after File.Replace returns, so the generic catch can tell a fault after the
        // swap from one before it.
        var activated = false;
        try
        {
            UpdateJournal(journal, "InspectingLegacyDatabase", Models.Startup.RecoveryJournalStatus.InProgress);
            List<StudentProfile> profiles;
            List<StudentWorkItem> work;
            List<TeachingEvaluation> evaluations;
            // This connection stays open through the vault writes and the staging build;
            // CopyAllowedTeachingData opens its own second connection to the same source.
            using (var legacy = new SqliteDatabaseConnectionFactory(fullPath).OpenConnection())
            {
                profiles = ReadProfiles(legacy);
                work = ReadWork(legacy);
                evaluations = ReadEvaluations(legacy);
                // Row id to existing encrypted_payload_ref; empty when the table or that column is
                // missing, in which case lookups fall back to vault metadata.
                var profileRefs = ReadLegacyReferences(legacy, "student_profiles");
                var workRefs = ReadLegacyReferences(legacy, "student_work_items");
                var evaluationRefs = ReadLegacyReferences(legacy, "teaching_evaluations");

                UpdateJournal(journal, "MigratingProtectedPayloads", Models.Startup.RecoveryJournalStatus.InProgress);
                // Vault writes happen before anything is staged. A fault from here onward is
                // undone by deleting the references collected in created.
                var profileRecords = WriteProfiles(vault, profiles, profileRefs, created);
                _faults.ThrowIfRequested("AfterSomeVaultPayloads");
                var workRecords = WriteWork(vault, work, workRefs, created);
                var evaluationRecords = WriteEvaluations(vault, evaluations, evaluationRefs, created);

                UpdateJournal(journal, "BuildingSanitizedDatabase", Models.Startup.RecoveryJournalStatus.InProgress);
                SqliteDatabaseInitializer.EnsureCreated(stagedPath);
                _faults.ThrowIfRequested("AfterSanitizedDatabaseCreated");
                // Copying teaching data before writing reference rows means the reference rows are
                // added on top of the copied tables.
                CopyAllowedTeachingData(fullPath, stagedPath);
                WriteTargetReferences(stagedPath, profileRecords, workRecords, evaluationRecords);
            }

            UpdateJournal(journal, "ValidatingSanitizedDatabase", Models.Startup.RecoveryJournalStatus.InProgress);
            // The staged file must contain no legacy table and the inspector must report
            // Available; either failure lands in the generic catch and is treated as a recoverable
            // failure.
            if (ContainsLegacyTables(stagedPath) || TeachingDatabaseInspector.Inspect(stagedPath).State != TeachingDatabaseStartupState.Available)
            {
                throw new InvalidDataException("The staged boundary database did not validate.");
            }

            // Checks the staged reference rows against the vault contents before anything replaces
            // the original.
            if (!new StudentDataVaultConsistencyService(
                new SqliteDatabaseConnectionFactory(stagedPath),
                vault).Inspect(StudentDataVaultDiagnosticMode.Startup).IsConsistent)
            {
                throw new InvalidDataException("The staged Student Vault references did not pass cross-store consistency verification.");
            }

            _faults.ThrowIfRequested("AfterSanitizedDatabaseValidated");

            UpdateJournal(journal, "ReadyForActivation", Models.Startup.RecoveryJournalStatus.InProgress);
            _faults.ThrowIfRequested("BeforeActivation");
            // Pooled connections can keep the database files open, so pools are emptied before
            // File.Replace swaps them.
            SqliteConnection.ClearAllPools();
            UpdateJournal(journal, "Activating", Models.Startup.RecoveryJournalStatus.InProgress);
            // After this call the staged content sits at fullPath, the previous database is at
            // backupPath, and stagedPath no longer exists.
            File.Replace(stagedPath, fullPath, backupPath, ignoreMetadataErrors: true);
            activated = true;
            _faults.ThrowIfRequested("AfterActivationBeforeCompletion");
            // The backup is removed only after activation, so a failure before this point still
            // leaves a copy of the original beside it.
            File.Delete(backupPath);
            UpdateJournal(journal, "Completed", Models.Startup.RecoveryJournalStatus.Completed);
            return new StudentDataBoundaryMigrationResult(
                StudentDataBoundaryMigrationState.Completed,
                "Student data was moved to the protected Student Vault and the teaching database was rebuilt.");
        }
        catch (StudentDataBoundaryMigrationConflictException)
        {
            // The conflict is raised by TryReadExisting during the vault phase, before activation,
            // so only vault cleanup is needed and the journal asks for user action.
            foreach (var reference in created)
            {
                vault.Delete(reference);
            }

            UpdateJournal(journal, "MigrationConflict", Models.Startup.RecoveryJournalStatus.RequiresUserAction);
            return new StudentDataBoundaryMigrationResult(
                StudentDataBoundaryMigrationState.MigrationConflict,
                "Student data migration found conflicting protected records and did not activate a rebuilt database.");
        }
        catch (Exception exception) when (
            exception is SqliteException or IOException or InvalidDataException or CryptographicException or JsonException)
        {
            // A fault after a successful swap, such as an injected fault or a failed backup
            // delete, still counts as completion when the new database inspects as Available. For
            // example, a fault at AfterActivationBeforeCompletion leaves activated true and
            // returns Completed.
            if (activated && TeachingDatabaseInspector.Inspect(fullPath).State == TeachingDatabaseStartupState.Available)
            {
                if (File.Exists(backupPath)) File.Delete(backupPath);
                UpdateJournal(journal, "Completed", Models.Startup.RecoveryJournalStatus.Completed);
                return new StudentDataBoundaryMigrationResult(
                    StudentDataBoundaryMigrationState.Completed,
                    "Student data migration completed after activation recovery.");
            }

            // Exception types outside the filter propagate without this cleanup or a journal
            // update; only the finally block runs for them.
            foreach (var reference in created)
            {
                vault.Delete(reference);
            }

            UpdateJournal(journal, "FailedRecoverable", Models.Startup.RecoveryJournalStatus.Failed);
            return new StudentDataBoundaryMigrationResult(
                StudentDataBoundaryMigrationState.Failed,
                "Student data migration did not complete. The original teaching database remains unchanged.");
        }
        finally
        {
            // Runs on every exit; after a successful replace the staging file is already gone, so
            // the existence check skips the delete.
            SqliteConnection.ClearAllPools();
            if (File.Exists(stagedPath)) File.Delete(stagedPath);
        }
    }

    /// <summary>
    /// With no pending journal entry this is an ordinary Migrate. With one, the current database
    /// state decides between marking it complete, rerunning the migration, or failing.
    /// </summary>
    public StudentDataBoundaryMigrationResult RecoverPending(
        string databasePath,
        IStudentDataVault vault)
    {
        var fullPath = Path.GetFullPath(databasePath);
        var pending = FindPendingJournal(fullPath);
        if (pending is null)
        {
            return Migrate(fullPath, vault);
        }

        var inspection = TeachingDatabaseInspector.Inspect(fullPath);
        // A database that already inspects as Available means an earlier run got past activation,
        // so only the journal needs closing.
        if (inspection.State == TeachingDatabaseStartupState.Available)
        {
            UpdateJournal(pending, "Completed", Models.Startup.RecoveryJournalStatus.Completed);
            return new StudentDataBoundaryMigrationResult(
                StudentDataBoundaryMigrationState.NotRequired,
                "A previously activated Student Data Boundary database was verified during startup recovery.");
        }

        if (inspection.State == TeachingDatabaseStartupState.MigrationRequired)
        {
            // Same gate as in Migrate, but the pending entry is also moved to RequiresUserAction
            // so it stays visible.
            if (!vault.GetStatus().Available)
            {
                var blocked = Blocked(vault);
                UpdateJournal(pending, "BlockedByVault", Models.Startup.RecoveryJournalStatus.RequiresUserAction);
                return blocked;
            }

            // Migrate picks up the same pending entry through BeginJournal instead of starting a
            // second one.
            return Migrate(fullPath, vault);
        }

        // Any other inspection state leaves the database untouched and marks the entry Failed.
        UpdateJournal(pending, "FailedRecoverable", Models.Startup.RecoveryJournalStatus.Failed);
        return new StudentDataBoundaryMigrationResult(
            StudentDataBoundaryMigrationState.Failed,
            "Boundary migration recovery could not validate the teaching database.");
    }

    /// <summary>
    /// A pending entry for this path is restarted, keeping its JournalId and CreatedUtc but
    /// pointing its payload at the new staging path. Otherwise a fresh Pending entry at stage
    /// NotStarted is saved, which Migrate moves to InProgress right away.
    /// </summary>
    private Models.Startup.StartupRecoveryJournalEntry BeginJournal(string sourcePath, string stagedPath)
    {
        var pending = FindPendingJournal(sourcePath);
        if (pending is not null)
        {
            var restarted = pending with
            {
                Stage = "InspectingLegacyDatabase",
                UpdatedUtc = DateTimeOffset.UtcNow,
                Status = Models.Startup.RecoveryJournalStatus.InProgress,
                RecoveryPayloadJson = JsonSerializer.Serialize(new
                {
                    formatVersion = 2,
                    sourceDatabasePath = sourcePath,
                    stagedDatabasePath = stagedPath
                })
            };
            _journalStore?.SaveRecoveryEntry(restarted);
            return restarted;
        }

        var now = DateTimeOffset.UtcNow;
        var entry = new Models.Startup.StartupRecoveryJournalEntry
        {
            JournalId = Guid.NewGuid().ToString("N"),
            OperationKind = OperationKind,
            Stage = "NotStarted",
            CreatedUtc = now,
            UpdatedUtc = now,
            Status = Models.Startup.RecoveryJournalStatus.Pending,
            RecoveryPayloadJson = JsonSerializer.Serialize(new
            {
                formatVersion = 2,
                sourceDatabasePath = sourcePath,
                stagedDatabasePath = stagedPath
            })
        };
        _journalStore?.SaveRecoveryEntry(entry);
        return entry;
    }

    /// <summary>
    /// Saves a modified copy of the record; the entry passed in is unchanged, so every stage update
    /// builds on the entry returned by BeginJournal.
    /// </summary>
    private void UpdateJournal(
        Models.Startup.StartupRecoveryJournalEntry entry,
        string stage,
        Models.Startup.RecoveryJournalStatus status)
    {
        _journalStore?.SaveRecoveryEntry(entry with
        {
            Stage = stage,
            Status = status,
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Returns the first pending entry of this operation kind whose payload source path resolves,
    /// ignoring case, to the given full path. Entries with malformed JSON are skipped silently.
    /// </summary>
    private Models.Startup.StartupRecoveryJournalEntry? FindPendingJournal(string sourcePath)
    {
        if (_journalStore is null)
        {
            return null;
        }

        foreach (var candidate in _journalStore.GetPendingRecoveryEntries()
            .Where(value => string.Equals(value.OperationKind, OperationKind, StringComparison.Ordinal)))
        {
            try
            {
                using var document = JsonDocument.Parse(candidate.RecoveryPayloadJson);
                if (document.RootElement.TryGetProperty("sourceDatabasePath", out var element) &&
                    string.Equals(
                        Path.GetFullPath(element.GetString() ?? string.Empty),
                        sourcePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the vault's detailed availability state when the vault exposes one; any other vault, or
    /// an unlisted state, gets the generic BlockedByVault.
    /// </summary>
    private static StudentDataBoundaryMigrationResult Blocked(IStudentDataVault vault)
    {
        var state = vault is IStudentVaultAvailability availability
            ? availability.Availability.State switch
            {
                StudentVaultAvailabilityState.ExpectedVaultMissing => StudentDataBoundaryMigrationState.BlockedByMissingVault,
                StudentVaultAvailabilityState.Corrupt => StudentDataBoundaryMigrationState.BlockedByCorruptVault,
                StudentVaultAvailabilityState.Unavailable => StudentDataBoundaryMigrationState.BlockedByVaultKeyUnavailable,
                _ => StudentDataBoundaryMigrationState.BlockedByVault
            }
            : StudentDataBoundaryMigrationState.BlockedByVault;

        return new StudentDataBoundaryMigrationResult(
            state,
            "Student data migration requires the expected Student Vault. Teaching data was not changed.");
    }

    /// <summary>
    /// True when at least one of the three legacy tables exists, so a partly migrated file still
    /// counts as legacy.
    /// </summary>
    private static bool ContainsLegacyTables(string path)
    {
        using var connection = new SqliteDatabaseConnectionFactory(path).OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('student_profiles','student_work_items','teaching_evaluations');";
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// LearningProfile falls back to the support_profile value when learning_profile is NULL or
    /// absent.
    /// </summary>
    private static List<StudentProfile> ReadProfiles(SqliteConnection c) => Read(c, "student_profiles", r => new StudentProfile
    {
        Id = S(r, "id"), ClassroomId = S(r, "classroom_id"), DisplayName = S(r, "display_name") ?? string.Empty,
        StudentAlias = S(r, "student_alias"), LearningProfile = S(r, "learning_profile") ?? S(r, "support_profile"),
        PerformanceLevel = S(r, "performance_level"), SupportProfile = S(r, "support_profile"),
        NeedsDifferentiationSupport = B(r, "needs_differentiation_support"),
        DifferentiationNotes = S(r, "differentiation_notes"), Notes = S(r, "notes"),
        CreatedAt = D(r, "created_at"), UpdatedAt = D(r, "updated_at")
    });

    private static List<StudentWorkItem> ReadWork(SqliteConnection c) => Read(c, "student_work_items", r => new StudentWorkItem
    {
        Id = S(r, "id"), EvaluationId = S(r, "evaluation_id"), StudentProfileId = S(r, "student_profile_id"),
        DisplayName = S(r, "display_name") ?? string.Empty, StudentAlias = S(r, "student_alias"),
        SourceKind = S(r, "source_kind"), SourceReferenceId = S(r, "source_reference_id"), SourceDescription = S(r, "source_description"),
        ExtractedText = S(r, "extracted_text"), FilteredText = S(r, "filtered_text"), FeedbackDraftText = S(r, "feedback_draft_text"),
        ReviewedFeedbackText = S(r, "reviewed_feedback_text"), ReviewerNote = S(r, "reviewer_note"), Notes = S(r, "notes"),
        CreatedAt = D(r, "created_at"), UpdatedAt = D(r, "updated_at")
    });

    private static List<TeachingEvaluation> ReadEvaluations(SqliteConnection c) => Read(c, "teaching_evaluations", r => new TeachingEvaluation
    {
        Id = S(r, "id"), ClassroomId = S(r, "classroom_id"), Title = S(r, "title") ?? string.Empty,
        StudentProfileId = S(r, "student_profile_id"), StudentAlias = S(r, "student_alias"), StudentWorkContextItemId = S(r, "student_work_context_item_id"),
        TeacherNotes = S(r, "teacher_notes"), ReviewFocus = S(r, "review_focus"), ManualObservation = S(r, "manual_observation"),
        AiFeedbackText = S(r, "ai_feedback_text"), FilteredStudentText = S(r, "filtered_student_text"), StudentFeedbackDraftText = S(r, "student_feedback_draft_text"),
        StudentFeedbackReviewedText = S(r, "student_feedback_reviewed_text"), StudentFeedbackReviewerNote = S(r, "student_feedback_reviewer_note"),
        CreatedAt = D(r, "created_at"), UpdatedAt = D(r, "updated_at")
    });

    /// <summary>
    /// A missing table yields an empty list, so the migration proceeds with whichever legacy tables
    /// are present.
    /// </summary>
    private static List<T> Read<T>(SqliteConnection c, string table, Func<SqliteDataReader, T> map)
    {
        if (!Exists(c, table))
        {
            return [];
        }

        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {table};";
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read())
        {
            list.Add(map(r));
        }

        return list;
    }

    /// <summary>
    /// Case-insensitive column lookup by name. An absent column and a NULL value both give null,
    /// which lets one mapper read older table shapes.
    /// </summary>
    private static string? S(SqliteDataReader r, string name)
    {
        for (var i = 0; i < r.FieldCount; i++)
        {
            if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase))
            {
                return r.IsDBNull(i) ? null : r.GetString(i);
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the text form: "1" or "2" gives true, while "0", NULL, a missing column or
    /// non-numeric text gives false.
    /// </summary>
    private static bool B(SqliteDataReader r, string n)
        => int.TryParse(S(r, n), out var value) && value != 0;

    /// <summary>
    /// Unparsable or missing timestamps become the current UTC time.
    /// </summary>
    private static DateTime D(SqliteDataReader r, string n)
        => DateTime.TryParse(S(r, n), out var value) ? value : DateTime.UtcNow;

    /// <summary>
    /// ScopeA and ScopeB are the scope ids later passed to Upsert: the classroom for profiles and
    /// evaluations, and the evaluation and profile ids for work items.
    /// </summary>
    private sealed record Ref(
        string Id,
        string Reference,
        string? ScopeA,
        string? ScopeB);

    /// <summary>
    /// The collection expression runs the Select immediately, so vault writes happen during this
    /// call in row order, not later in WriteTargetReferences.
    /// </summary>
    private static List<Ref> WriteProfiles(
        IStudentDataVault v,
        IEnumerable<StudentProfile> rows,
        IReadOnlyDictionary<string, string> existing,
        List<string> created) => [.. rows.Select(x => new Ref(
            x.Id,
            ResolveProfile(v, x, existing, created),
            x.ClassroomId,
            null))];

    private static List<Ref> WriteWork(
        IStudentDataVault v,
        IEnumerable<StudentWorkItem> rows,
        IReadOnlyDictionary<string, string> existing,
        List<string> created) => [.. rows.Select(x => new Ref(
            x.Id,
            Resolve(v, "StudentWorkItem", x.Id, x, existing, created),
            x.EvaluationId,
            x.StudentProfileId))];

    private static List<Ref> WriteEvaluations(
        IStudentDataVault v,
        IEnumerable<TeachingEvaluation> rows,
        IReadOnlyDictionary<string, string> existing,
        List<string> created) =>
        [.. rows.Select(x => new Ref(
            x.Id,
            Resolve(v, "TeachingEvaluation", x.Id, x, existing, created),
            x.ClassroomId,
            null))];

    /// <summary>
    /// Reuses a verified existing vault record for this owner, otherwise stores the row as JSON.
    /// </summary>
    private static string Resolve<T>(
        IStudentDataVault v,
        string kind,
        string id,
        T value,
        IReadOnlyDictionary<string, string> existing,
        List<string> created)
    {
        if (TryReadExisting(v, kind, id, existing, out var current))
        {
            return current;
        }

        return Store(v, kind, id, value, created);
    }

    /// <summary>
    /// Same flow as Resolve, but profiles are serialised with StudentProfilePayloadMapper, and the
    /// plaintext buffer is zeroed in the finally block even when Store throws.
    /// </summary>
    private static string ResolveProfile(
        IStudentDataVault v,
        StudentProfile value,
        IReadOnlyDictionary<string, string> existing,
        List<string> created)
    {
        if (TryReadExisting(v, "StudentProfile", value.Id, existing, out var current))
        {
            return current;
        }

        var bytes = StudentProfilePayloadMapper.Serialize(value);
        try
        {
            var reference = v.Store("StudentProfile", value.Id, bytes);
            created.Add(reference);
            return reference;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Looks first for the legacy table's own reference, then for vault metadata matching owner
    /// kind and id exactly. More than one match throws a conflict. A found reference counts only if
    /// it can be read back; null or a non-cryptographic error gives false, and the caller then
    /// stores a new record. For example, profile p1 with no legacy reference and one vault record
    /// r9 returns r9 when r9 reads successfully.
    /// </summary>
    private static bool TryReadExisting(
        IStudentDataVault vault,
        string ownerKind,
        string ownerId,
        IReadOnlyDictionary<string, string> legacyReferences,
        out string reference)
    {
        reference = legacyReferences.TryGetValue(ownerId, out var legacyReference)
            ? legacyReference
            : string.Empty;
        // A blank legacy reference is treated like a missing one.
        if (string.IsNullOrWhiteSpace(reference))
        {
            var matches = vault.GetRecordMetadata()
                .Where(record => string.Equals(record.OwnerKind, ownerKind, StringComparison.Ordinal) &&
                    string.Equals(record.OwnerId, ownerId, StringComparison.Ordinal))
                .Select(record => record.Reference)
                .ToArray();
            if (matches.Length > 1)
            {
                throw new StudentDataBoundaryMigrationConflictException(
                    "More than one protected Vault record claims the same retired student-data owner.");
            }

            reference = matches.SingleOrDefault() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        try
        {
            var existingPayload = vault.Read(reference);
            if (existingPayload is null)
            {
                return false;
            }

            // Only the readability check matters here; the decrypted bytes are wiped and
            // discarded.
            CryptographicOperations.ZeroMemory(existingPayload);
            return true;
        }
        catch (CryptographicException)
        {
            // A cryptographic failure is rethrown rather than replaced by a new record; Migrate's
            // catch turns it into a Failed result.
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The reference is added to created only after Store returns, so a throwing Store leaves
    /// nothing to roll back for that row.
    /// </summary>
    private static string Store<T>(IStudentDataVault v, string kind, string id, T value, List<string> created)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var reference = v.Store(kind, id, bytes);
            created.Add(reference);
            return reference;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Rows with a NULL or empty reference are skipped; a repeated id keeps the last value read.
    /// </summary>
    private static Dictionary<string, string> ReadLegacyReferences(
        SqliteConnection connection,
        string table)
    {
        if (!Exists(connection, table) || !Columns(connection, table).Contains("encrypted_payload_ref", StringComparer.OrdinalIgnoreCase))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT id,encrypted_payload_ref FROM [{table}] WHERE encrypted_payload_ref IS NOT NULL AND encrypted_payload_ref<>'';";
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            result[reader.GetString(0)] = reader.GetString(1);
        }

        return result;
    }

    /// <summary>
    /// Writes one reference row per migrated record, then marks the singleton binding row as schema
    /// version 2. If that row is absent, the update changes nothing.
    /// </summary>
    private static void WriteTargetReferences(
        string staged,
        IEnumerable<Ref> profiles,
        IEnumerable<Ref> work,
        IEnumerable<Ref> evaluations)
    {
        using var c = new SqliteDatabaseConnectionFactory(staged).OpenConnection();
        foreach (var p in profiles)
        {
            StudentVaultReferenceStore.Upsert(c, "StudentProfile", p.Id, p.Reference, p.ScopeA, null);
        }

        foreach (var w in work)
        {
            StudentVaultReferenceStore.Upsert(
                c,
                "StudentWorkItem",
                w.Id,
                w.Reference,
                w.ScopeA,
                w.ScopeB);
        }

        foreach (var e in evaluations)
        {
            StudentVaultReferenceStore.Upsert(c, "TeachingEvaluation", e.Id, e.Reference, e.ScopeA, null);
        }

        using var m = c.CreateCommand();
        m.CommandText = "UPDATE student_vault_binding SET binding_schema_version=2,updated_at_utc=$now WHERE singleton=1;";
        m.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        m.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies every non-retired table that also exists in the staged schema, skipping
    /// sqlite_sequence. Only columns shared by both sides are copied; for example, source columns
    /// a, b, c and target columns a, c, d copy a and c, and d keeps its default.
    /// </summary>
    private static void CopyAllowedTeachingData(string sourcePath, string staged)
    {
        using var source = new SqliteDatabaseConnectionFactory(sourcePath).OpenConnection();
        using var target = new SqliteDatabaseConnectionFactory(staged).OpenConnection();
        using (var foreignKeys = target.CreateCommand())
        {
            // With foreign keys off, tables can be cleared and filled in any order; integrity is
            // checked once at the end instead.
            foreignKeys.CommandText = "PRAGMA foreign_keys=OFF;";
            foreignKeys.ExecuteNonQuery();
        }

        foreach (var t in Tables(source).Where(t => !RetiredTables.Contains(t) && Exists(target, t) && !string.Equals(t, "sqlite_sequence", StringComparison.OrdinalIgnoreCase)))
        {
            var cols = Columns(source, t).Intersect(Columns(target, t), StringComparer.OrdinalIgnoreCase).ToArray();
            if (cols.Length == 0)
            {
                continue;
            }

            using var clear = target.CreateCommand();
            // Clears any rows the staged schema already holds for this table, so the copy does not
            // hit duplicates.
            clear.CommandText = $"DELETE FROM [{t}];";
            clear.ExecuteNonQuery();
            using var copy = target.CreateCommand();
            var list = string.Join(",", cols.Select(x => "[" + x + "]"));
            // The source is attached and detached inside each per-table command, reading the file
            // by its full path.
            copy.CommandText = $"ATTACH DATABASE $source AS legacy; INSERT INTO [{t}] ({list}) SELECT {list} FROM legacy.[{t}]; DETACH DATABASE legacy;";
            copy.Parameters.AddWithValue("$source", sourcePath);
            copy.ExecuteNonQuery();
        }

        using var check = target.CreateCommand();
        check.CommandText = "PRAGMA foreign_key_check;";
        using var reader = check.ExecuteReader();
        // foreign_key_check returns one row per violation, so any row at all fails the copy.
        if (reader.Read())
        {
            throw new InvalidDataException("Teaching-data copy violated referential integrity.");
        }
    }

    private static bool Exists(SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n;";
        cmd.Parameters.AddWithValue("$n", table);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Excluded from the copy: the three legacy student tables plus three further tables that are
    /// not carried into the rebuilt database.
    /// </summary>
    private static readonly HashSet<string> RetiredTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "student_profiles", "student_work_items", "teaching_evaluations", "student_profile_migration_journal",
        "text_extraction_jobs", "privacy_pass_reports"
    };

    /// <summary>
    /// The result includes SQLite's internal sqlite_sequence table, which CopyAllowedTeachingData
    /// filters out.
    /// </summary>
    private static List<string> Tables(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read())
        {
            list.Add(r.GetString(0));
        }

        return list;
    }

    /// <summary>
    /// Column 1 of table_info is the column name.
    /// </summary>
    private static List<string> Columns(SqliteConnection c, string t)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info([{t}]);";
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read())
        {
            list.Add(r.GetString(1));
        }

        return list;
    }
}

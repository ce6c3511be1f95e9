/*
 * Moves a profile's teaching database file to another storage location through journaled stages:
 * check the destination, back up, copy into a staged file beside the destination, verify that
 * copy, release pooled connections, rename it into place, repoint the profile, then delete the
 * source. Each stage is saved as a recovery entry before the next one starts, and an optional
 * checkpoint callback runs after each stage. If a step fails inside the move, the staged or
 * activated copy is removed and the exception is rethrown. At a later start, RecoverPending reads
 * leftover entries and either discards the staged file or finishes the switch to the destination.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class TeachingDatabaseRelocationService : ITeachingDatabaseRelocationService
{
    /// <summary>
    /// Tags every journal entry this service writes, so RecoverPending can pick out its own entries
    /// from the store.
    /// </summary>
    public const string OperationKind = "TeachingDatabaseRelocation";
    private readonly IApplicationBootstrapStore _store;
    private readonly ITeachingDatabaseBackupService _backups;
    /// <summary>
    /// Optional; when it is null, the profile is repointed but no connection factory is told about
    /// the new path.
    /// </summary>
    private readonly IReconfigurableTeachingDatabaseConnectionFactory? _connectionFactory;

    public TeachingDatabaseRelocationService(
        IApplicationBootstrapStore store,
        ITeachingDatabaseBackupService? backups = null,
        IReconfigurableTeachingDatabaseConnectionFactory? connectionFactory = null)
    {
        _store = store;
        // Without an injected service, backups go through a default one built on the same
        // bootstrap store.
        _backups = backups ?? new TeachingDatabaseBackupService(store);
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Refusals, such as the same path or a bad destination, come back as unsuccessful results;
    /// failures during the move are thrown.
    /// </summary>
    public TeachingDatabaseRelocationResult Relocate(
        DataProfileDescriptor profile,
        TeachingDatabaseStorageScope destinationScope,
        string? customDirectory = null,
        Action<TeachingDatabaseRelocationCheckpoint>? checkpoint = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var source = TeachingDatabaseLocationPolicy.Normalize(profile.DatabasePath);
        var destination = TeachingDatabaseLocationPolicy.Normalize(
            TeachingDatabaseLocationPolicy.GetDatabasePath(destinationScope, customDirectory));
        // Paths are compared without regard to case after normalization; when they match, only the
        // profile's scope and availability are re-saved, with no file work and no journal.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
        {
            var already = profile with { StorageScope = destinationScope, AvailabilityState = DataProfileAvailabilityState.Available };
            _store.SaveDataProfile(already);
            return new TeachingDatabaseRelocationResult(true, "The database location is already active.", already, TeachingDatabaseRelocationConflict.None, false);
        }

        var validation = ValidateDestination(profile, destination, destinationScope);
        if (validation is not null)
        {
            return validation;
        }

        var directory = Path.GetDirectoryName(destination)!;
        if (destinationScope == TeachingDatabaseStorageScope.SharedMachine)
        {
            TeachingDatabaseLocationPolicy.EnsureSharedMachineAccess(directory);
        }

        TeachingDatabaseLocationPolicy.EnsureWritableDirectory(directory);
        // The "N" format gives 32 hex digits with no hyphens. The same id keys the journal entry
        // and suffixes the staged file, so RecoverPending can rebuild the staged name, e.g. "x.db"
        // becomes "x.db.relocating-" followed by the id.
        var journalId = Guid.NewGuid().ToString("N");
        var started = DateTimeOffset.UtcNow;
        var journal = new TeachingDatabaseRelocationJournal(
            profile.LogicalDatabaseId,
            source,
            destination,
            profile.StorageScope,
            destinationScope,
            "Preparing",
            started,
            started);
        // The first entry is written before any file work, so a crash at any later step leaves an
        // entry for RecoverPending to act on.
        SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
        var staged = destination + ".relocating-" + journalId;
        var sourceRemoved = false;
        var activated = false;
        var profileSwitched = false;

        try
        {
            _backups.CreateBackup(profile, TeachingDatabaseBackupType.PreRelocation, started);
            journal = Advance(journal, "BackupCreated");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterBackup);

            // The staged copy sits in the destination's own folder, so the later File.Move is a
            // rename inside one directory.
            Snapshot(profile.DatabasePath, staged);
            journal = Advance(journal, "DestinationStaged");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterDestinationCopy);

            // The staged copy must both pass the full inspection and keep the profile's logical
            // id; otherwise the throw sends control to the rollback, which deletes it.
            var stagedInspection = TeachingDatabaseInspector.Inspect(staged);
            if (stagedInspection.State != TeachingDatabaseStartupState.Available
                || !TeachingDatabaseInspector.MatchesLogicalDatabaseId(staged, profile.LogicalDatabaseId))
            {
                throw new InvalidDataException("The staged teaching database did not preserve identity and integrity.");
            }

            journal = Advance(journal, "DestinationValidated");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterDestinationValidation);

            // Empties the SQLite connection pools so idle pooled handles to the source are
            // released before the rename and the source delete.
            SqliteConnection.ClearAllPools();
            journal = Advance(journal, "SourceQuiesced");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterSourceQuiesce);

            // Without overwrite, File.Move throws if a file appeared at the destination after
            // validation; activated is set only once the rename succeeds.
            File.Move(staged, destination);
            activated = true;
            journal = Advance(journal, "DestinationActivated");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterDestinationActivation);

            var updated = profile with
            {
                DatabasePath = destination,
                StorageScope = destinationScope,
                AvailabilityState = DataProfileAvailabilityState.Available,
                LastOpenedUtc = DateTimeOffset.UtcNow
            };
            // The profile is saved before the factory is reconfigured, and profileSwitched from
            // here on stops the rollback from deleting the destination the profile now names.
            _store.SaveDataProfile(updated);
            profileSwitched = true;
            _connectionFactory?.Reconfigure(destination);
            journal = Advance(journal, "ProfileUpdated");
            SaveJournal(journalId, journal, RecoveryJournalStatus.InProgress);
            checkpoint?.Invoke(TeachingDatabaseRelocationCheckpoint.AfterProfileUpdate);

            // Failing to delete the source does not fail the move; the journal is marked
            // RequiresUserAction and the result reports that cleanup is pending.
            try
            {
                if (File.Exists(source))
                {
                    File.Delete(source);
                }

                sourceRemoved = true;
            }
            catch (IOException)
            {
                journal = Advance(journal, "SourceCleanupPending");
                SaveJournal(journalId, journal, RecoveryJournalStatus.RequiresUserAction);
            }
            catch (UnauthorizedAccessException)
            {
                journal = Advance(journal, "SourceCleanupPending");
                SaveJournal(journalId, journal, RecoveryJournalStatus.RequiresUserAction);
            }

            // Writes the final state: Completed when the source is gone, RequiresUserAction
            // otherwise, which repeats the entry already saved by the cleanup catch.
            journal = Advance(journal, sourceRemoved ? "SourceRetired" : "SourceCleanupPending");
            SaveJournal(journalId, journal, sourceRemoved ? RecoveryJournalStatus.Completed : RecoveryJournalStatus.RequiresUserAction);
            try
            {
                _backups.CreateAutomaticBackup(updated);
            }
            catch
            {
                // The moved database remains authoritative even if post-move
                // backup maintenance encounters a transient storage fault.
            }

            return new TeachingDatabaseRelocationResult(
                true,
                sourceRemoved ? "The teaching database was moved successfully." : "The teaching database was moved; source cleanup is pending.",
                updated,
                TeachingDatabaseRelocationConflict.None,
                !sourceRemoved);
        }
        catch
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(staged))
            {
                try { File.Delete(staged); }
                catch { }
            }

            if (activated && !profileSwitched && File.Exists(destination))
            {
                try { File.Delete(destination); }
                catch { }
            }

            throw;
        }
    }

    /// <summary>
    /// Meant for startup, after an interrupted Relocate; it works through pending entries tagged
    /// with this service's operation kind.
    /// </summary>
    public static void RecoverPending(IApplicationBootstrapStore store)
    {
        foreach (var entry in store.GetPendingRecoveryEntries().Where(e => e.OperationKind == OperationKind))
        {
            TeachingDatabaseRelocationJournal? journal = null;
            try { journal = JsonSerializer.Deserialize<TeachingDatabaseRelocationJournal>(entry.RecoveryPayloadJson); }
            catch { }
            // A payload that cannot be deserialized is skipped without being completed, so it
            // stays pending.
            if (journal is null)
            {
                continue;
            }

            var destination = journal.DestinationPath;
            var staged = destination + ".relocating-" + entry.JournalId;
            var profiles = store.GetDataProfiles();
            // SingleOrDefault throws if more than one profile has the same logical id.
            var profile = profiles
                .SingleOrDefault(p => p.LogicalDatabaseId == journal.LogicalDatabaseId);
            if (profile is null)
            {
                store.CompleteRecoveryEntries(OperationKind);
                continue;
            }

            // Up to SourceQuiesced the destination was never activated, so the source is still the
            // live database and only the staged copy is thrown away.
            if (journal.Stage is "Preparing" or "BackupCreated" or "DestinationStaged" or "DestinationValidated" or "SourceQuiesced")
            {
                if (File.Exists(staged))
                {
                    try { File.Delete(staged); }
                    catch { }
                }

                store.CompleteRecoveryEntries(OperationKind);
                continue;
            }

            // From DestinationActivated on, the profile is moved to the destination only if that
            // file holds the same logical database; otherwise the profile is left as stored.
            if (File.Exists(destination)
                && TeachingDatabaseInspector.MatchesLogicalDatabaseId(destination, journal.LogicalDatabaseId))
            {
                var updated = profile with
                {
                    DatabasePath = destination,
                    StorageScope = journal.ScopeAfter,
                    AvailabilityState = DataProfileAvailabilityState.Available,
                    LastOpenedUtc = DateTimeOffset.UtcNow
                };
                store.SaveDataProfile(updated);
                // The old source is deleted only when it is a different path from the destination
                // and still exists.
                if (!string.Equals(journal.SourcePath, destination, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(journal.SourcePath))
                {
                    try { File.Delete(journal.SourcePath); }
                    catch { }
                }
            }

            store.CompleteRecoveryEntries(OperationKind);
        }
    }

    /// <summary>
    /// Returns null to let the move go ahead. Checks run in order: forbidden location, missing
    /// source, then any existing destination file, which always blocks the move with a conflict.
    /// </summary>
    private TeachingDatabaseRelocationResult? ValidateDestination(
        DataProfileDescriptor profile,
        string destination,
        TeachingDatabaseStorageScope scope)
    {
        if (TeachingDatabaseLocationPolicy.IsForbiddenLocation(destination))
        {
            return new TeachingDatabaseRelocationResult(false, "That location is reserved for application or Student Vault storage.", null, TeachingDatabaseRelocationConflict.None, false);
        }

        if (!File.Exists(profile.DatabasePath))
        {
            return new TeachingDatabaseRelocationResult(false, "The configured source database is unavailable.", null, TeachingDatabaseRelocationConflict.None, false);
        }

        if (!File.Exists(destination))
        {
            return null;
        }

        var inspection = TeachingDatabaseInspector.Inspect(destination);
        // A destination that is Available with the same id gives SameDatabase, one that is
        // Available with another id gives DifferentDatabase, and any other state gives
        // InvalidFile.
        var conflict = inspection.State == TeachingDatabaseStartupState.Available
            ? TeachingDatabaseInspector.MatchesLogicalDatabaseId(destination, profile.LogicalDatabaseId)
                ? TeachingDatabaseRelocationConflict.DestinationContainsSameDatabase
                : TeachingDatabaseRelocationConflict.DestinationContainsDifferentDatabase
            : TeachingDatabaseRelocationConflict.DestinationContainsInvalidFile;
        var message = conflict switch
        {
            TeachingDatabaseRelocationConflict.DestinationContainsSameDatabase => "The destination already contains this logical database.",
            TeachingDatabaseRelocationConflict.DestinationContainsDifferentDatabase => "The destination already contains another NorraVio database.",
            _ => "The destination file is not a valid NorraVio database."
        };
        return new TeachingDatabaseRelocationResult(false, message, null, conflict, false);
    }

    /// <summary>
    /// Copies the source page by page with SQLite's online backup into a new file at stagedPath,
    /// which ReadWriteCreate creates if it does not exist.
    /// </summary>
    private static void Snapshot(string sourcePath, string stagedPath)
    {
        using var sourceConnection = TeachingDatabaseConnectionPolicy.Create(sourcePath, SqliteOpenMode.ReadOnly, pooling: false);
        using var destinationConnection = TeachingDatabaseConnectionPolicy.Create(stagedPath, SqliteOpenMode.ReadWriteCreate, pooling: false);
        sourceConnection.Open();
        destinationConnection.Open();

        // TeachingDatabaseConnectionPolicy disables pooling for this short-lived
        // lock-safety snapshot. A pooled source connection would keep its WAL
        // read snapshot alive when closed and silently omit newly committed
        // rows from the backup. Re-apply the read policy after Open() because
        // connection-open resets some per-connection PRAGMAs.
        TeachingDatabaseConnectionPolicy.Apply(sourceConnection);
        TeachingDatabaseConnectionPolicy.Apply(destinationConnection);
        sourceConnection.BackupDatabase(destinationConnection);
        destinationConnection.Close();
        sourceConnection.Close();
    }

    /// <summary>
    /// Returns a copy of the journal with a new stage and time; StartedUtc, the paths and the
    /// scopes are kept.
    /// </summary>
    private TeachingDatabaseRelocationJournal Advance(TeachingDatabaseRelocationJournal journal, string stage)
    {
        return journal with { Stage = stage, UpdatedUtc = DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// Every call overwrites the state stored under the same JournalId, putting the whole journal
    /// in the payload that RecoverPending later deserializes; CreatedUtc always carries the start
    /// time.
    /// </summary>
    private void SaveJournal(
        string journalId,
        TeachingDatabaseRelocationJournal journal,
        RecoveryJournalStatus status)
    {
        _store.SaveRecoveryEntry(new StartupRecoveryJournalEntry(
        )
        {
            JournalId = journalId,
            OperationKind = OperationKind,
            Stage = journal.Stage,
            CreatedUtc = journal.StartedUtc,
            UpdatedUtc = journal.UpdatedUtc,
            RecoveryPayloadJson = JsonSerializer.Serialize(journal),
            Status = status
        });
    }
}

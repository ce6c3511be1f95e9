/*
 * Keeps backup settings and copies validated local backup files into a synchronized folder,
 * writing each copy's outcome back to the bootstrap store. SaveSettings normalizes and checks the
 * repository and cloud paths. If the repository path changed, it moves existing backups before
 * persisting the settings. It can then retry copies that are not yet done. BackUpNow, CopyBackup
 * and RetryPendingCopies all go through TryCopy, which rereads the current settings from the store
 * on every call. Because of that, settings must be saved before a copy can see them.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.FileSystem;

namespace NorraVio.WinUI.Services.Startup;

public sealed class CloudBackupService : ICloudBackupService
{
    /// <summary>
    /// Holds the settings, data profiles, backup inventory and pending recovery entries; every
    /// method reads fresh values from it instead of caching them.
    /// </summary>
    private readonly IApplicationBootstrapStore _store;
    private readonly ITeachingDatabaseBackupService _backups;

    public CloudBackupService(
        IApplicationBootstrapStore store,
        ITeachingDatabaseBackupService backups)
    {
        _store = store;
        _backups = backups;
    }

    public BackupSettingsProjection GetSettings() => _store.GetBackupSettings();

    public void SaveSettings(
        BackupSettingsProjection settings,
        bool copyExistingInventory = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The NorraVio Cloud provider is refused only while cloud backup is enabled, so settings
        // naming it with cloud disabled still save.
        if (settings.CloudProviderType == CloudBackupProviderType.NorraVioCloud
            && settings.CloudBackupEnabled)
        {
            throw new InvalidOperationException(
                "NorraVio Cloud is not available yet.");
        }

        // GetFullPath resolves a relative path against the process's current directory and throws
        // on an empty or null path before any validation runs.
        BackupSettingsProjection sanitized = settings with
        {
            LocalBackupRepositoryPath = Path.GetFullPath(settings.LocalBackupRepositoryPath)
        };

        // Validation creates the repository directory, so the folder exists even if a later step
        // throws.
        ValidateRepository(sanitized.LocalBackupRepositoryPath);
        if (sanitized.CloudBackupEnabled)
        {
            if (string.IsNullOrWhiteSpace(sanitized.CloudDestinationPath))
            {
                throw new InvalidOperationException(
                    "Choose a synchronized backup folder.");
            }

            // The chosen folder is turned into a managed "NorraVio/Backups" subfolder, so
            // copies never land directly in the folder the user picked.
            sanitized = sanitized with
            {
                CloudDestinationPath = GetManagedCloudRoot(
                    sanitized.CloudDestinationPath)
            };
            // The managed subfolder is created here and tested for write access before anything is
            // persisted.
            ValidateCloudDestination(sanitized.CloudDestinationPath);
        }

        BackupSettingsProjection old = _store.GetBackupSettings();
        // The comparison ignores case, so "C:\Backups" and "c:\backups" count as the same
        // repository and no files are moved.
        if (!string.Equals(
                old.LocalBackupRepositoryPath,
                sanitized.LocalBackupRepositoryPath,
                StringComparison.OrdinalIgnoreCase))
        {
            // This runs before the save, so if relocation throws, the stored settings still name
            // the old repository.
            RelocateRepository(
                old.LocalBackupRepositoryPath,
                sanitized.LocalBackupRepositoryPath);
        }

        _store.SaveBackupSettings(sanitized);
        if (copyExistingInventory && sanitized.CloudBackupEnabled)
        {
            // This must follow the save because TryCopy reads the destination from the store, not
            // from the local variable.
            RetryPendingCopies();
        }
    }

    public CloudBackupOperationResult BackUpNow(DataProfileDescriptor profile)
    {
        // The local backup is created first; a failed cloud copy does not undo it, so the result
        // reports a local success plus the copy message.
        TeachingDatabaseBackupDescriptor backup = _backups.CreateBackup(
            profile,
            TeachingDatabaseBackupType.Manual);
        CloudBackupOperationResult copy = CopyBackup(backup);
        return new CloudBackupOperationResult(
            true,
            copy.CloudCopySucceeded,
            copy.CloudCopySucceeded
                ? "Validated backup created and copied to the synchronized backup folder."
                : "Validated local backup created. " + copy.SafeMessage,
            copy.Backup ?? backup);
    }

    public CloudBackupOperationResult CopyBackup(
        TeachingDatabaseBackupDescriptor backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // TryCopy saves the descriptor with its new copy state, so rereading the inventory returns
        // the updated record; the original is used if the id is not found.
        bool success = TryCopy(backup, out string message);
        TeachingDatabaseBackupDescriptor? updated = _store
            .GetTeachingDatabaseBackups(backup.LogicalDatabaseId)
            .FirstOrDefault(item =>
                string.Equals(item.BackupId, backup.BackupId, StringComparison.Ordinal));
        return new CloudBackupOperationResult(
            false,
            success,
            success
                ? "Validated backup copied to the synchronized backup folder."
                : message,
            updated ?? backup);
    }

    public IReadOnlyList<TeachingDatabaseBackupDescriptor> GetInventory(
        string logicalDatabaseId) => _store.GetTeachingDatabaseBackups(logicalDatabaseId);

    public void DeleteBackup(TeachingDatabaseBackupDescriptor backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // The check is an ordinal substring search of each pending entry's JSON for the backup id,
        // so any mention of the id blocks deletion.
        if (_store.GetPendingRecoveryEntries().Any(entry =>
            entry.RecoveryPayloadJson.Contains(
                backup.BackupId,
                StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "This backup is involved in an incomplete recovery operation.");
        }

        // A backup whose file is already gone is still removed from the inventory.
        if (File.Exists(backup.BackupPath))
        {
            File.Delete(backup.BackupPath);
        }

        _store.RemoveTeachingDatabaseBackup(backup.BackupId);
    }

    public void RetryPendingCopies()
    {
        BackupSettingsProjection settings = _store.GetBackupSettings();
        // With cloud disabled, no descriptors are touched; if this early return were removed,
        // TryCopy would mark every pending backup NotConfigured.
        if (!settings.CloudBackupEnabled)
        {
            return;
        }

        foreach (DataProfileDescriptor profile in _store.GetDataProfiles())
        {
            foreach (TeachingDatabaseBackupDescriptor backup in _store
                .GetTeachingDatabaseBackups(profile.LogicalDatabaseId)
                .Where(item => item.CloudEligible
                    && item.CloudCopyState != CloudBackupCopyState.Copied))
            {
                // Each failure is recorded on the descriptor by TryCopy and the message is
                // dropped, so one bad backup does not stop the loop.
                TryCopy(backup, out _);
            }
        }
    }

    /// <summary>
    /// Sets exactly one copy state on every handled path: NotConfigured, Failed, Copied or
    /// DestinationUnavailable. Exception types outside the filters below propagate without a state
    /// change.
    /// </summary>
    private bool TryCopy(
        TeachingDatabaseBackupDescriptor backup,
        out string message)
    {
        BackupSettingsProjection settings = _store.GetBackupSettings();
        if (!settings.CloudBackupEnabled
            || settings.CloudProviderType == CloudBackupProviderType.None)
        {
            _store.SaveTeachingDatabaseBackup(backup with
            {
                CloudCopyState = CloudBackupCopyState.NotConfigured
            });
            message = "Cloud backup is not configured.";
            return false;
        }

        if (!backup.CloudEligible
            || !backup.IsValidated
            || !File.Exists(backup.BackupPath))
        {
            _store.SaveTeachingDatabaseBackup(backup with
            {
                CloudCopyState = CloudBackupCopyState.Failed
            });
            message = "This backup is not eligible for synchronized copying.";
            return false;
        }

        try
        {
            // A missing destination becomes DirectoryNotFoundException, which is an IOException,
            // so it ends as DestinationUnavailable.
            string destinationRoot = settings.CloudDestinationPath
                ?? throw new DirectoryNotFoundException();
            ValidateCloudDestination(destinationRoot);
            string databaseRoot = Path.Combine(
                destinationRoot,
                SafeSegment(backup.LogicalDatabaseId));
            Directory.CreateDirectory(databaseRoot);
            // Yields <managed root>/<sanitized database id>/<BackupId>.dbbackup, one folder per
            // logical database.
            string destination = Path.Combine(
                databaseRoot,
                backup.BackupId + ".dbbackup");
            // The random suffix (32 hex digits) gives each attempt its own file, so
            // FileMode.CreateNew below does not collide with a leftover from an earlier attempt.
            string temporaryDestination = destination
                + ".copying-"
                + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream source = new FileStream(
                    backup.BackupPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                using (FileStream target = new FileStream(
                    temporaryDestination,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.WriteThrough))
                {
                    // Writes go through a 128 KiB buffer with WriteThrough, and the target stream
                    // is closed before it is measured and hashed.
                    source.CopyTo(target);
                }

                string sourceHash = backup.Sha256 ?? Hash(backup.BackupPath);
                // Both size and hash must match. For example, a descriptor saying 1048576 bytes
                // against a 1048000-byte copy throws InvalidDataException, which the filter below
                // turns into DestinationUnavailable.
                if (new FileInfo(temporaryDestination).Length != backup.FileSizeBytes
                    || !string.Equals(
                        sourceHash,
                        Hash(temporaryDestination),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The synchronized backup copy did not match its local artifact.");
                }

                // Overwrite lets a retry replace an earlier copy of the same backup id; readers of
                // the destination name only ever see a verified file.
                File.Move(temporaryDestination, destination, overwrite: true);
            }
            finally
            {
                // If the copy, check or move failed, the temporary file is removed; after a
                // successful move it no longer exists.
                if (File.Exists(temporaryDestination))
                {
                    File.Delete(temporaryDestination);
                }
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A descriptor without a stored hash gets one computed from the local file here.
            TeachingDatabaseBackupDescriptor updated = backup with
            {
                Sha256 = backup.Sha256 ?? Hash(backup.BackupPath),
                CloudCopyState = CloudBackupCopyState.Copied,
                CloudCopiedUtc = now
            };
            _store.SaveTeachingDatabaseBackup(updated);
            // This saves the settings read at the start of this call, updated only in the
            // timestamp.
            _store.SaveBackupSettings(settings with
            {
                LastSuccessfulCloudCopyUtc = now
            });
            message = "Copied to the synchronized backup folder.";
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // UnauthorizedAccessException does not derive from IOException, so it needs its own
            // catch to be recorded.
            _store.SaveTeachingDatabaseBackup(backup with
            {
                CloudCopyState = CloudBackupCopyState.DestinationUnavailable
            });
            message = "Cloud destination permission was denied.";
            return false;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is InvalidDataException
            || exception is ArgumentException
            || exception is NotSupportedException)
        {
            _store.SaveTeachingDatabaseBackup(backup with
            {
                CloudCopyState = CloudBackupCopyState.DestinationUnavailable
            });
            message = "Cloud destination is unavailable.";
            return false;
        }
    }

    private void RelocateRepository(string oldRoot, string newRoot)
    {
        ValidateRepository(newRoot);
        // Collects all copies first; descriptors are rewritten only after every backup has copied
        // and validated.
        List<(TeachingDatabaseBackupDescriptor Descriptor, string NewPath)> copied = [];
        foreach (DataProfileDescriptor profile in _store.GetDataProfiles())
        {
            foreach (TeachingDatabaseBackupDescriptor backup in _store
                .GetTeachingDatabaseBackups(profile.LogicalDatabaseId)
                .Where(item => item.IsValidated && File.Exists(item.BackupPath)))
            {
                string destination = Path.Combine(
                    newRoot,
                    SafeSegment(backup.LogicalDatabaseId),
                    Path.GetFileName(backup.BackupPath));
                // The destination always has a parent directory because it was built with
                // Path.Combine from a root and a folder.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An existing file of the same name in the new root is kept and must validate like
                // a fresh copy, so a mismatched file makes the relocation throw.
                if (!File.Exists(destination))
                {
                    File.Copy(backup.BackupPath, destination, overwrite: false);
                }
                if (new FileInfo(destination).Length != backup.FileSizeBytes
                    || !string.Equals(
                        backup.Sha256 ?? Hash(backup.BackupPath),
                        Hash(destination),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "A copied backup did not validate in the new repository.");
                }

                copied.Add((backup, destination));
            }
        }

        foreach ((TeachingDatabaseBackupDescriptor descriptor, string newPath) in copied)
        {
            _store.SaveTeachingDatabaseBackup(descriptor with
            {
                BackupPath = newPath,
                Sha256 = descriptor.Sha256 ?? Hash(newPath)
            });
        }
    }

    private static void ValidateRepository(string path)
    {
        // The policy is given a probe file path inside the folder, not the folder itself. The
        // probe file is never created.
        if (TeachingDatabaseLocationPolicy.IsForbiddenLocation(
            Path.Combine(path, "repository-probe.db")))
        {
            throw new InvalidOperationException(
                "The backup repository cannot be inside application or Student Vault storage.");
        }

        // The directory is created before the writability check, so a folder that does not exist
        // yet is allowed.
        Directory.CreateDirectory(path);
        TeachingDatabaseLocationPolicy.EnsureWritableDirectory(path);
    }

    private static void ValidateCloudDestination(string path)
    {
        if (TeachingDatabaseLocationPolicy.IsForbiddenLocation(
            Path.Combine(path, "cloud-probe.db")))
        {
            throw new InvalidOperationException(
                "The synchronized backup folder cannot be inside application or Student Vault storage.");
        }

        Directory.CreateDirectory(path);
        TeachingDatabaseLocationPolicy.EnsureWritableDirectory(path);
    }

    private static string GetManagedCloudRoot(string selectedRoot)
    {
        // Trailing separators are trimmed so the suffix check works. For example, "D:\Sync\"
        // becomes "D:\Sync" and then "D:\Sync\NorraVio\Backups".
        string expanded = Path.GetFullPath(selectedRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // A folder that already ends in NorraVio/Backups is kept as is, so saving the
        // settings again does not nest the subfolder twice.
        return expanded.EndsWith(
            Path.Combine("NorraVio", "Backups"),
            StringComparison.OrdinalIgnoreCase)
            ? expanded
            : Path.Combine(expanded, "NorraVio", "Backups");
    }

    private static string SafeSegment(string value) =>
        SafeFileNamePolicy.SanitizeSegment(value, "database");

    private static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Produces 64 lowercase hex digits; callers still compare hashes case-insensitively, so
        // stored uppercase values also match.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

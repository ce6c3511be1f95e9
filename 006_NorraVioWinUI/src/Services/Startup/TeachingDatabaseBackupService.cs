using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Copies the teaching database with SQLite's online backup into the backup folder from the
/// backup settings, inspects the copy and records it in the bootstrap store. Only copies that
/// inspect as Available count as validated, and only validated copies are restored.
/// </summary>
public sealed class TeachingDatabaseBackupService : ITeachingDatabaseBackupService
{
    private readonly IApplicationBootstrapStore _store;

    public TeachingDatabaseBackupService(IApplicationBootstrapStore store)
    {
        _store = store;
    }

    /// <summary>
    /// At most one automatic backup a day: a validated daily backup from the same UTC day is
    /// returned instead of writing another.
    /// </summary>
    public TeachingDatabaseBackupDescriptor CreateAutomaticBackup(
        DataProfileDescriptor profile,
        DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        return _store.GetTeachingDatabaseBackups(profile.LogicalDatabaseId)
                   .FirstOrDefault(backup => backup.Type == TeachingDatabaseBackupType.Daily
                       && backup.IsValidated
                       && backup.CreatedUtc.UtcDateTime.Date == at.UtcDateTime.Date
                       && File.Exists(backup.BackupPath))
               ?? CreateBackup(profile, TeachingDatabaseBackupType.Daily, at);
    }

    public TeachingDatabaseBackupDescriptor CreateBackup(
        DataProfileDescriptor profile,
        TeachingDatabaseBackupType type,
        DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var at = now ?? DateTimeOffset.UtcNow;
        var folder = _store.GetBackupSettings().LocalBackupRepositoryPath;
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = ApplicationDataPaths.BackupsDirectory;
        }

        Directory.CreateDirectory(folder);
        var backupId = Guid.NewGuid().ToString("D");
        var backupPath = Path.GetFullPath(Path.Combine(folder, $"{type}-{at.UtcDateTime:yyyyMMdd-HHmmss}-{backupId[..8]}.db"));
        Copy(profile.DatabasePath, backupPath);

        var inspection = TeachingDatabaseInspector.Inspect(backupPath);
        var backup = new TeachingDatabaseBackupDescriptor
        {
            BackupId = backupId,
            LogicalDatabaseId = profile.LogicalDatabaseId,
            SourceDatabasePath = Path.GetFullPath(profile.DatabasePath),
            BackupPath = backupPath,
            CreatedUtc = at,
            Type = type,
            SchemaVersion = inspection.SchemaVersion,
            ApplicationVersion = typeof(TeachingDatabaseBackupService).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            IsValidated = inspection.State == TeachingDatabaseStartupState.Available,
            FileSizeBytes = new FileInfo(backupPath).Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(backupPath))).ToLowerInvariant()
        };
        _store.SaveTeachingDatabaseBackup(backup);
        if (backup.IsValidated)
        {
            _store.SaveBackupSettings(_store.GetBackupSettings() with { LastSuccessfulLocalBackupUtc = at });
        }

        return backup;
    }

    public TeachingDatabaseBackupDescriptor? GetLatestValidatedBackup(string logicalDatabaseId) =>
        _store.GetTeachingDatabaseBackups(logicalDatabaseId)
            .Where(backup => backup.IsValidated && File.Exists(backup.BackupPath))
            .OrderByDescending(backup => backup.CreatedUtc)
            .FirstOrDefault();

    /// <summary>
    /// The backup must still inspect as Available and belong to the target's logical database
    /// before it replaces the target's content. A usable target is first kept as a safety copy,
    /// which the restore dialog promises.
    /// </summary>
    public void Restore(
        TeachingDatabaseBackupDescriptor backup,
        DataProfileDescriptor targetProfile)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(targetProfile);
        if (!backup.IsValidated
            || TeachingDatabaseInspector.Inspect(backup.BackupPath).State != TeachingDatabaseStartupState.Available
            || !string.Equals(backup.LogicalDatabaseId, targetProfile.LogicalDatabaseId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The backup is not a validated copy of this teaching database.");
        }

        if (TeachingDatabaseInspector.Inspect(targetProfile.DatabasePath).State == TeachingDatabaseStartupState.Available)
        {
            CreateBackup(targetProfile, TeachingDatabaseBackupType.Manual);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetProfile.DatabasePath))!);
        Copy(backup.BackupPath, targetProfile.DatabasePath);
    }

    private static void Copy(string sourcePath, string targetPath)
    {
        using var source = TeachingDatabaseConnectionPolicy.Create(sourcePath, SqliteOpenMode.ReadOnly, pooling: false);
        using var target = TeachingDatabaseConnectionPolicy.Create(targetPath, SqliteOpenMode.ReadWriteCreate, pooling: false);
        source.Open();
        target.Open();
        source.BackupDatabase(target);
    }
}

using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Takes consistent copies of the teaching database with SQLite's online backup, records each
/// copy in the bootstrap store, and restores a copy only after its hash and integrity check pass.
/// A restore never overwrites an existing database file.
/// </summary>
public sealed class TeachingDatabaseBackupService : ITeachingDatabaseBackupService
{
    private readonly IApplicationBootstrapStore _store;
    private readonly string _backupRoot;

    public TeachingDatabaseBackupService(IApplicationBootstrapStore store, string? backupRoot = null)
    {
        _store = store;
        _backupRoot = backupRoot ?? ApplicationDataPaths.BackupsDirectory;
    }

    public TeachingDatabaseBackupDescriptor CreateAutomaticBackup(DataProfileDescriptor profile, DateTimeOffset? now = null)
        => CreateBackup(profile, TeachingDatabaseBackupType.AutomaticLocal, now);

    public TeachingDatabaseBackupDescriptor CreateBackup(DataProfileDescriptor profile, TeachingDatabaseBackupType type, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!File.Exists(profile.DatabasePath))
        {
            throw new FileNotFoundException("The teaching database to back up was not found.", profile.DatabasePath);
        }

        var created = now ?? DateTimeOffset.UtcNow;
        var backupId = Guid.NewGuid().ToString("D");
        var directory = Path.Combine(_backupRoot, SafeSegment(profile.LogicalDatabaseId));
        Directory.CreateDirectory(directory);
        var backupPath = Path.Combine(directory,
            $"{created.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)}-{type}-{backupId[..8]}.db");
        var temporaryPath = backupPath + ".tmp";
        try
        {
            Copy(profile.DatabasePath, temporaryPath);
            var validated = IntegrityCheck(temporaryPath);
            File.Move(temporaryPath, backupPath);
            var descriptor = new TeachingDatabaseBackupDescriptor
            {
                BackupId = backupId,
                LogicalDatabaseId = profile.LogicalDatabaseId,
                SourceDatabasePath = Path.GetFullPath(profile.DatabasePath),
                BackupPath = backupPath,
                CreatedUtc = created,
                Type = type,
                SchemaVersion = ReadSchemaVersion(backupPath),
                ApplicationVersion = typeof(TeachingDatabaseBackupService).Assembly.GetName().Version?.ToString() ?? "0.0",
                IsValidated = validated,
                FileSizeBytes = new FileInfo(backupPath).Length,
                BoundaryState = validated ? TeachingDatabaseBackupBoundaryState.BoundaryCurrent : TeachingDatabaseBackupBoundaryState.InvalidOrCorrupt,
                Sha256 = HashFile(backupPath)
            };
            _store.SaveTeachingDatabaseBackup(descriptor);
            return descriptor;
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public TeachingDatabaseBackupDescriptor? GetLatestValidatedBackup(string logicalDatabaseId)
        => _store.GetTeachingDatabaseBackups(logicalDatabaseId)
            .Where(backup => backup.IsValidated && Verify(backup))
            .OrderByDescending(backup => backup.CreatedUtc)
            .FirstOrDefault();

    /// <summary>
    /// True when the backup file still exists, still has the recorded hash, and passes SQLite's
    /// integrity check.
    /// </summary>
    public static bool Verify(TeachingDatabaseBackupDescriptor backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (!File.Exists(backup.BackupPath) || string.IsNullOrWhiteSpace(backup.Sha256) ||
            !string.Equals(HashFile(backup.BackupPath), backup.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return IntegrityCheck(backup.BackupPath);
    }

    public void Restore(TeachingDatabaseBackupDescriptor backup, DataProfileDescriptor targetProfile)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(targetProfile);
        if (!Verify(backup))
        {
            throw new InvalidDataException("The backup failed verification and was not restored.");
        }

        var target = Path.GetFullPath(targetProfile.DatabasePath);
        if (File.Exists(target))
        {
            throw new IOException("A database already exists at the restore location.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temporaryPath = target + ".restore.tmp";
        try
        {
            Copy(backup.BackupPath, temporaryPath);
            if (!IntegrityCheck(temporaryPath))
            {
                throw new InvalidDataException("The restored database failed its integrity check.");
            }

            File.Move(temporaryPath, target);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void Copy(string sourcePath, string destinationPath)
    {
        using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destinationPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
        {
            source.Open();
            destination.Open();
            source.BackupDatabase(destination);
        }
    }

    private static bool IntegrityCheck(string path)
    {
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.Ordinal);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static int ReadSchemaVersion(string path)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string SafeSegment(string value) =>
        NorraVio.WinUI.Services.FileSystem.SafeFileNamePolicy.SanitizeSegment(value, "database");
}

using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Services;

public sealed class TeachingDatabaseBackupServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));
    private readonly ApplicationBootstrapStore _store;
    private readonly TeachingDatabaseBackupService _backups;
    private readonly DataProfileDescriptor _profile;

    public TeachingDatabaseBackupServiceTests()
    {
        Directory.CreateDirectory(_folder);
        var databasePath = Path.Combine(_folder, "teaching.db");
        // The user_profiles id matches LogicalDatabaseId below, and backup_probe gives the restore
        // test a value to read back.
        TestDatabase.Execute(databasePath, "CREATE TABLE user_profiles(id TEXT PRIMARY KEY, created_at TEXT NOT NULL); INSERT INTO user_profiles VALUES ('db-1', '2026-01-01'); CREATE TABLE backup_probe(value TEXT); INSERT INTO backup_probe VALUES ('kept');");
        _store = new ApplicationBootstrapStore(Path.Combine(_folder, "application_state.sqlite"));
        _store.Initialize();
        // Backups go under the test folder so Dispose removes them along with everything else.
        _store.SaveBackupSettings(_store.GetBackupSettings() with { LocalBackupRepositoryPath = Path.Combine(_folder, "Backups") });
        _backups = new TeachingDatabaseBackupService(_store);
        _profile = new DataProfileDescriptor { ProfileId = "default", DisplayName = "Teaching data", DatabasePath = databasePath, LogicalDatabaseId = "db-1" };
    }

    public void Dispose()
    {
        // Pooled connections keep the SQLite files open, and Windows refuses to delete an open
        // file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Backup_IsValidated_AndRestoresIntoAnEmptyFolder()
    {
        var backup = _backups.CreateBackup(_profile, TeachingDatabaseBackupType.Manual);

        Assert.True(backup.IsValidated);
        Assert.Equal(backup.BackupId, _backups.GetLatestValidatedBackup("db-1")!.BackupId);

        var restoredPath = Path.Combine(_folder, "restored", "teaching.db");
        // The restore target folder does not exist yet, so Restore has to produce it.
        _backups.Restore(backup, _profile with { DatabasePath = restoredPath });

        Assert.Equal("kept", TestDatabase.Scalar(restoredPath, "SELECT value FROM backup_probe;"));
    }

    [Fact]
    public void Restore_RefusesABackupOfAnotherDatabase()
    {
        var backup = _backups.CreateBackup(_profile, TeachingDatabaseBackupType.Manual);

        // The target path is fresh, so an existing file cannot be the reason for the refusal; the
        // logical id mismatch is.
        Assert.Throws<InvalidDataException>(() => _backups.Restore(backup, _profile with { LogicalDatabaseId = "other", DatabasePath = Path.Combine(_folder, "x", "teaching.db") }));
    }
}

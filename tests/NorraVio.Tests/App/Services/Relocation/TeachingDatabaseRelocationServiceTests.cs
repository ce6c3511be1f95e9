using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Services.Relocation;

/// <summary>The teaching database moves to a custom folder, and a move interrupted part-way is settled at the next start.</summary>
public sealed class TeachingDatabaseRelocationServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));
    private readonly ApplicationBootstrapStore _store;
    private readonly TeachingDatabaseRelocationService _service;
    private readonly DataProfileDescriptor _profile;
    private readonly string _target;

    public TeachingDatabaseRelocationServiceTests()
    {
        var source = Path.Combine(_folder, "old", "teaching.db");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        // The user_profiles id db-1 matches LogicalDatabaseId. The probe row lets each test check
        // that the contents survived the move.
        TestDatabase.Execute(source, "CREATE TABLE user_profiles(id TEXT PRIMARY KEY, created_at TEXT NOT NULL); INSERT INTO user_profiles VALUES ('db-1', '2026-01-01'); CREATE TABLE probe(value TEXT); INSERT INTO probe VALUES ('kept');");
        _store = new ApplicationBootstrapStore(Path.Combine(_folder, "application_state.sqlite"));
        _store.Initialize();
        // Backups point into the test folder, so anything written there is removed by Dispose.
        _store.SaveBackupSettings(_store.GetBackupSettings() with { LocalBackupRepositoryPath = Path.Combine(_folder, "Backups") });
        _profile = new DataProfileDescriptor { ProfileId = "default", DisplayName = "Teaching data", DatabasePath = source, LogicalDatabaseId = "db-1" };
        _store.SaveDataProfile(_profile);
        _service = new TeachingDatabaseRelocationService(_store);
        _target = Path.Combine(_folder, "new");
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the files open. Clearing the pools first lets the
        // recursive delete succeed on Windows.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Relocate_MovesTheDatabase_AndRepointsTheProfile()
    {
        var result = _service.Relocate(_profile, TeachingDatabaseStorageScope.Custom, _target);

        Assert.True(result.Success, result.SafeMessage);
        var moved = Path.Combine(_target, TeachingDatabaseLocationPolicy.DatabaseFileName);
        Assert.Equal("kept", TestDatabase.Scalar(moved, "SELECT value FROM probe;"));
        Assert.False(File.Exists(_profile.DatabasePath));
        // Compared without case because Windows paths are case-insensitive.
        Assert.Equal(moved, _store.GetDataProfiles().Single().DatabasePath, ignoreCase: true);
        Assert.Empty(_store.GetPendingRecoveryEntries());
    }

    [Fact]
    public void Relocate_RefusesADestinationHoldingAnotherDatabase()
    {
        Directory.CreateDirectory(_target);
        // Same schema but id db-2, so the destination holds a different logical database than the
        // profile's db-1.
        TestDatabase.Execute(Path.Combine(_target, TeachingDatabaseLocationPolicy.DatabaseFileName), "CREATE TABLE user_profiles(id TEXT PRIMARY KEY, created_at TEXT NOT NULL); INSERT INTO user_profiles VALUES ('db-2', '2026-01-01');");

        var result = _service.Relocate(_profile, TeachingDatabaseStorageScope.Custom, _target);

        Assert.False(result.Success);
        Assert.Equal(TeachingDatabaseRelocationConflict.DestinationContainsDifferentDatabase, result.Conflict);
        // A refused move leaves the source file in place.
        Assert.True(File.Exists(_profile.DatabasePath));
    }

    [Theory]
    [InlineData(TeachingDatabaseRelocationCheckpoint.AfterDestinationCopy, false)]
    [InlineData(TeachingDatabaseRelocationCheckpoint.AfterDestinationActivation, false)]
    [InlineData(TeachingDatabaseRelocationCheckpoint.AfterProfileUpdate, true)]
    public void RecoverPending_SettlesAnInterruptedMove(TeachingDatabaseRelocationCheckpoint crashPoint, bool endsAtDestination)
    {
        // The callback fires at each checkpoint. Throwing there stops the move midway and must
        // leave a pending recovery entry.
        Assert.ThrowsAny<Exception>(() => _service.Relocate(_profile, TeachingDatabaseStorageScope.Custom, _target,
            point => { if (point == crashPoint) throw new IOException("simulated crash"); }));
        Assert.NotEmpty(_store.GetPendingRecoveryEntries());

        // A crash before the profile update rolls back to the source file. After it, recovery
        // finishes the move and removes the source. Either way the entry is cleared and the data
        // stays readable.
        TeachingDatabaseRelocationService.RecoverPending(_store);

        var live = _store.GetDataProfiles().Single().DatabasePath;
        Assert.Equal(endsAtDestination ? Path.Combine(_target, TeachingDatabaseLocationPolicy.DatabaseFileName) : _profile.DatabasePath, live, ignoreCase: true);
        Assert.Equal("kept", TestDatabase.Scalar(live, "SELECT value FROM probe;"));
        Assert.Equal(endsAtDestination, !File.Exists(_profile.DatabasePath));
        Assert.Empty(_store.GetPendingRecoveryEntries());
    }
}

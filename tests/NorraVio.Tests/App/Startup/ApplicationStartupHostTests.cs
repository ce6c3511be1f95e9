/*
 * Runs ApplicationStartupHost.Prepare against a throwaway folder under the temp path. It checks
 * what Prepare makes of the teaching database on a first start, on a second start over the same
 * store file, and on a start whose process evidence points to an earlier installation. Every test
 * goes through the shared Prepare helper, so the root, distribution, channel, version and database
 * path stay the same between starts.
 */
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

public sealed class ApplicationStartupHostTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "norravio-startup-" + Guid.NewGuid().ToString("N"));
    private string TeachingDatabasePath => Path.Combine(_root, "TeachingData", "solderenassistant.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, so the pools are emptied
        // before the recursive delete removes the folder.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void Prepare_OnAFreshDataFolderYieldsAUsableTeachingDatabase()
    {
        var store = new ApplicationBootstrapStore(Path.Combine(_root, "Application", "application_state.sqlite"));
        Assert.Equal(BootstrapState.Ready, store.Initialize().State);

        var preparation = Prepare(store);

        Assert.True(preparation.DatabaseUsable);
        Assert.Equal(TeachingDatabaseStartupState.FirstRun, preparation.DatabaseState);
        // Prepare records the new database in the store's default data profile, which holds the
        // full path, so the relative-safe comparison goes through GetFullPath.
        Assert.Equal(Path.GetFullPath(preparation.TeachingDatabasePath), store.GetDefaultDataProfile().DatabasePath);
        Assert.Equal(TeachingDatabaseStartupState.Available, TeachingDatabaseInspector.Inspect(preparation.TeachingDatabasePath).State);
        // With pooling off, nothing keeps the file open after the using block, so Dispose can
        // delete it.
        using var connection = TeachingDatabaseConnectionPolicy.Create(preparation.TeachingDatabasePath, pooling: false);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM classrooms;";
        Assert.Equal(0L, command.ExecuteScalar());
    }

    [Fact]
    public void Prepare_KeepsTheSameDatabaseOnTheNextStart()
    {
        var storePath = Path.Combine(_root, "Application", "application_state.sqlite");
        var firstStore = new ApplicationBootstrapStore(storePath);
        var first = Prepare(firstStore);
        // Backup settings exist only from the first start on, so the second Prepare has a
        // repository path and is expected to leave a Daily-*.db file there.
        firstStore.SaveBackupSettings(new BackupSettingsProjection { LocalBackupRepositoryPath = Path.Combine(_root, "Backups") });

        var second = Prepare(new ApplicationBootstrapStore(storePath));

        Assert.True(second.DatabaseUsable);
        Assert.Equal(TeachingDatabaseStartupState.Available, second.DatabaseState);
        Assert.Equal(first.TeachingDatabasePath, second.TeachingDatabasePath);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_root, "Backups"), "Daily-*.db"));
    }

    [Fact]
    public void Prepare_ReportsMissingInsteadOfCreatingAnEmptyDatabaseAfterAnEarlierInstallation()
    {
        var store = new ApplicationBootstrapStore(Path.Combine(_root, "Application", "application_state.sqlite"));

        // With this evidence, which the test name ties to an earlier installation, Prepare reports
        // Missing and creates no file, so a lost database is not quietly replaced by an empty one.
        var preparation = Prepare(store, new StartupProcessEvidence(true, true, false));

        Assert.False(preparation.DatabaseUsable);
        Assert.Equal(TeachingDatabaseStartupState.Missing, preparation.DatabaseState);
        Assert.False(File.Exists(TeachingDatabasePath));
    }

    private ApplicationStartupPreparation Prepare(ApplicationBootstrapStore store, StartupProcessEvidence? evidence = null) =>
        ApplicationStartupHost.Prepare(
            store,
            _root,
            DistributionState.DirectInstaller,
            "Stable",
            "1.0.0",
            TeachingDatabasePath,
            evidence);
}

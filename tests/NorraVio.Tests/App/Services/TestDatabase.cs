using Microsoft.Data.Sqlite;
using NorraVio.Database;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Tests.App.Services;

/// <summary>A teaching database in a temporary folder, created by the product's own initializer.</summary>
internal sealed class TestDatabase : IDatabaseConnectionFactory, IDisposable
{
    public TestDatabase()
    {
        Directory = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        DatabasePath = Path.Combine(Directory, "teaching.db");
        SqliteDatabaseInitializer.EnsureCreated(DatabasePath);
    }

    public string Directory { get; }
    public string DatabasePath { get; }

    public SqliteConnection CreateConnection() => new($"Data Source={DatabasePath};Pooling=False");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}

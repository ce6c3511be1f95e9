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

    /// <summary>
    /// Pooling is off so that no connection outlives its use and holds the file when Dispose
    /// deletes the folder.
    /// </summary>
    public SqliteConnection CreateConnection() => new($"Data Source={DatabasePath};Pooling=False");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // Cleanup is best effort: a file still held open leaves the folder behind instead of
        // failing the test.
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }

    /// <summary>Runs one statement on the SQLite file at <paramref name="path"/>.</summary>
    public static void Execute(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public static object? Scalar(string path, string sql)
    {
        // Read-only mode means a check query cannot create or change the file.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False;Mode=ReadOnly");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}

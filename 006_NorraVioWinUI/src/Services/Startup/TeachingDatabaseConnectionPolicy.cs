using Microsoft.Data.Sqlite;

namespace NorraVio.WinUI.Services.Startup;

public static class TeachingDatabaseConnectionPolicy
{
    public const int BusyTimeoutMilliseconds = 5_000;

    public static SqliteConnection Create(
        string databasePath,
        SqliteOpenMode mode = SqliteOpenMode.ReadWrite,
        bool? pooling = null)
    {
        // Relative paths are resolved against the current directory. Pooling is on by default
        // except for read-only connections. DefaultTimeout is in seconds, so 5000 ms becomes 5.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            Mode = mode,
            Pooling = pooling ?? mode != SqliteOpenMode.ReadOnly,
            ForeignKeys = true,
            DefaultTimeout = BusyTimeoutMilliseconds / 1000
        };
        return new SqliteConnection(builder.ToString());
    }

    public static void Apply(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA foreign_keys = ON; PRAGMA busy_timeout = {BusyTimeoutMilliseconds};";
        command.ExecuteNonQuery();
    }
}

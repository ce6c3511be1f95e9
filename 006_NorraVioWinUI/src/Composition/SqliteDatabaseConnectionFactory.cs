/*
 * Hands out SQLite connections for a database path that can change at runtime. CreateConnection
 * builds an unopened read-write connection through TeachingDatabaseConnectionPolicy, and
 * OpenConnection opens it and then applies that policy to the live connection.
 */
using System.IO;

using Microsoft.Data.Sqlite;

using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Composition;

public sealed class SqliteDatabaseConnectionFactory : IDatabaseConnectionFactory, IReconfigurableTeachingDatabaseConnectionFactory
{
    private string _databasePath;

    public SqliteDatabaseConnectionFactory(string databasePath)
    {
        _databasePath = databasePath;
    }

    public SqliteConnection CreateConnection()
    {
        return TeachingDatabaseConnectionPolicy.Create(
            _databasePath,
            SqliteOpenMode.ReadWrite);
    }

    public SqliteConnection OpenConnection()
    {
        var connection = CreateConnection();
        connection.Open();

        TeachingDatabaseConnectionPolicy.Apply(connection);

        return connection;
    }

    public void Reconfigure(string databasePath)
    {
        // The constructor stores its path as given, while a reconfigured path is made absolute
        // first.
        _databasePath = Path.GetFullPath(databasePath);
        // Drops pooled connections so that no connection to the previous file is reused after the
        // switch.
        SqliteConnection.ClearAllPools();
    }
}

/*
 * Creates SQLite connections; the default OpenConnection builds one through CreateConnection,
 * opens it, and leaves disposing it to the caller.
 */
using Microsoft.Data.Sqlite;

namespace NorraVio.Persistence.Repositories;

public interface IDatabaseConnectionFactory
{
    SqliteConnection CreateConnection();

    public SqliteConnection OpenConnection()
    {
        var connection = CreateConnection();
        connection.Open();
        return connection;
    }
}

/*
 * Gives repositories a shared base: connections from an injected factory, storage work run through
 * StorageFailureBoundary under an operation name, optional fault checkpoints, and parameters with
 * null sent as DBNull.
 */
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.Persistence.Repositories;

public abstract class RepositoryBase
{
    protected readonly IDatabaseConnectionFactory ConnectionFactory;

    protected RepositoryBase(IDatabaseConnectionFactory connectionFactory)
    {
        ConnectionFactory = connectionFactory;
    }

    protected SqliteConnection OpenConnection() => ConnectionFactory.OpenConnection();

    protected void ExecuteStorage(string operation, Action action)
        => StorageFailureBoundary.Execute(operation, action);

    protected T ExecuteStorage<T>(string operation, Func<T> action)
        => StorageFailureBoundary.Execute(operation, action);

    /// <summary>
    /// Acts only when the factory also implements IRepositoryStorageFaultInjector; otherwise the
    /// call does nothing.
    /// </summary>
    protected void Checkpoint(string operation, RepositoryStorageFaultPoint point)
    {
        if (ConnectionFactory is IRepositoryStorageFaultInjector injector)
        {
            injector.ThrowIfRequested(operation, point);
        }
    }

    protected static void AddParameter(SqliteCommand command, string name, object? value)
    {
        // Null becomes DBNull.Value so the parameter binds as SQL NULL.
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}

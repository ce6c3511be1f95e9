namespace NorraVio.Persistence.Repositories;

/// <summary>
/// Test hook: a connection factory that also implements this can make a repository fail at a
/// named point of a write.
/// </summary>
public interface IRepositoryStorageFaultInjector
{
    void ThrowIfRequested(string operation, RepositoryStorageFaultPoint point);
}

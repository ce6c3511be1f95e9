using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Non-secret readiness boundary owned by the repository layer.
/// Implementations must not place a read credential in the persisted descriptor.
/// </summary>
public interface IRepositoryReadCredentialProvider
{
    /// <summary>
    /// Fetch the token each time it is needed; it must not be stored in the persisted descriptor.
    /// </summary>
    ValueTask<string> GetReadTokenAsync(CancellationToken cancellationToken);
}

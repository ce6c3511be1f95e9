/*
 * Implements the read-credential contract by producing no token, completing synchronously without
 * any asynchronous work.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class EnvironmentRepositoryReadCredentialProvider : IRepositoryReadCredentialProvider
{
    public ValueTask<string?> GetReadTokenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Callers receive null here, never an actual token value.
        return ValueTask.FromResult<string?>(null);
    }
}

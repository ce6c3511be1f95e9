using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// NotConfigured and Denied are distinct results: a missing setup is not a refusal.
/// </summary>
public enum RepositoryCredentialBrokerStatus
{
    Acquired,
    NotConfigured,
    Unavailable,
    Denied,
    InvalidCredential,
}

/// <summary>
/// TaI may request a signed broker URI only after its signed
/// configuration delivered the authorization header and a
/// current proof.  Launch identity is bound here; relative paths remain the
/// prepared repository source of truth.  Configuration snapshots and returned
/// third-party URIs are never logged or persisted.
/// </summary>
public interface IRepositoryCredentialBrokerClient
{
    /// <summary>
    /// The returned URI must not be logged or persisted; see the type summary.
    /// </summary>
    Task<RepositoryCredentialBrokerResult> AcquireRepositoryReadCredentialAsync(
        RepositoryCredentialRequest request,
        CancellationToken cancellationToken = default);
}

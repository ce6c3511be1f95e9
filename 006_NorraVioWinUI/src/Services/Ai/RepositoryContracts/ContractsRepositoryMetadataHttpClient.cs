/*
 * Carries the result of a metadata fetch, as either bytes or a failure, and holds the HttpClient
 * used for the request.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsTransportResult(byte[]? Bytes, ContractsRepositoryFailure? Failure)
{
    /// <summary>
    /// Both parts are checked, so a result that has bytes and also a failure does not count as a
    /// success.
    /// </summary>
    public bool Success => Bytes is not null && Failure is null;
}

public sealed class ContractsRepositoryMetadataHttpClient
{
    public ContractsRepositoryMetadataHttpClient(HttpClient client) => Client = client;
    public HttpClient Client { get; }
}

/*
 * A catalog is serialized, signed with Ed25519 and wrapped in an envelope that RepositoryHandler
 * serves in process. The acquisition service then reads it, checking the signature against a trust
 * file written to a folder unique to each test. The theory injects exactly one fault per case: no
 * signature, a signature from a random key, an unknown key id, or a served catalog that differs
 * from the signed one. Each case must end in a specific error code with no snapshot. A second test
 * shows that a plain-http base address is refused with zero requests sent. Dispose removes the
 * folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Enums;
using SoldeRen.Repository.Contracts.Security;
using SoldeRen.Repository.Contracts.Serialization;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The catalog comes through ContractsRepositoryTransport over an in-process HTTPS handler
/// and must carry a signature by a trusted key before anything in it is used.
/// </summary>
public sealed class RepositoryCatalogTransportTests : IDisposable
{
    /// <summary>
    /// This seed is random for each test run. Only signatures made with it verify, because
    /// AcquireAsync derives the anchor's public key from it.
    /// </summary>
    private static readonly byte[] TrustedSeed = RandomNumberGenerator.GetBytes(32);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "NorraVio-ai-repo-" + Guid.NewGuid().ToString("N"));

    [Theory]
    [InlineData("unsigned", ContractsRepositoryError.CatalogEnvelopeInvalid)]
    [InlineData("other-key", ContractsRepositoryError.CatalogSignatureInvalid)]
    [InlineData("unknown-key-id", ContractsRepositoryError.UnknownSigningKey)]
    [InlineData("tampered", ContractsRepositoryError.CatalogSignatureInvalid)]
    public async Task CatalogWithoutATrustedSignatureIsRefused(string fault, ContractsRepositoryError expected)
    {
        var catalog = Catalog(revision: 3);
        // The revision 3 catalog is always the one signed. The fault only swaps the signing seed
        // or the key id.
        var signature = Ed25519CatalogSigner.Sign(catalog, fault == "other-key" ? RandomNumberGenerator.GetBytes(32) : TrustedSeed, fault == "unknown-key-id" ? "stranger" : "repo-key");
        // In the tampered case, revision 4 is served beside the signature of revision 3.
        var catalogJson = RepositoryJson.Serialize(fault == "tampered" ? Catalog(revision: 4) : catalog);
        // The unsigned envelope holds the catalog alone, and the expected result is an invalid
        // envelope rather than a bad signature.
        var envelope = fault == "unsigned"
            ? "{\"catalog\":" + catalogJson + "}"
            : "{\"catalog\":" + catalogJson + ",\"signature\":" + RepositoryJson.Serialize(signature) + "}";

        var result = await AcquireAsync(envelope);

        Assert.False(result.Success);
        Assert.Null(result.Snapshot);
        Assert.Equal(expected, result.Failure!.Code);
    }

    [Fact]
    public async Task TransportRefusesPlainHttpBeforeAnyRequest()
    {
        // The "{}" body is never served; the handler exists only to count requests.
        var handler = new RepositoryHandler("{}");
        var transport = new ContractsRepositoryTransport(new HttpClient(handler), new Uri("http://repository.test/"), new FixedToken());

        var result = await transport.GetAsync("api/v1/catalog", 1024, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(ContractsRepositoryError.ConfigurationInvalid, result.Failure!.Code);
        // A count of zero shows that the scheme check happens before anything is sent.
        Assert.Equal(0, handler.Requests);
    }

    private async Task<ContractsRepositoryResult> AcquireAsync(string envelope)
    {
        Directory.CreateDirectory(_folder);
        var trustPath = Path.Combine(_folder, "trust.json");
        // The one anchor uses key id "repo-key", the same id the signer uses by default, and its
        // public key is derived from TrustedSeed.
        File.WriteAllText(trustPath, JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            anchors = new[] { new { keyId = "repo-key", algorithm = "ed25519", status = "current", publicKeyBase64 = Convert.ToBase64String(Ed25519CatalogSigner.DerivePublicKey(TrustedSeed)) } }
        }));
        var transport = new ContractsRepositoryTransport(new HttpClient(new RepositoryHandler(envelope)), new Uri("https://repository.test/"), new FixedToken());
        // The last-known-good store lives in the fresh per-test folder, so it holds no earlier
        // catalog.
        var service = new ContractsRepositoryAcquisitionService(transport, new ContractsRepositoryTrustStore(trustPath), new ContractsRepositoryLastKnownGoodStore(Path.Combine(_folder, "store")));
        return await service.AcquireAsync();
    }

    /// <summary>
    /// The hashes are fixed strings. Since only Revision differs between the signed and the served
    /// catalog, the tampered case shows that the signature covers that field.
    /// </summary>
    private static CatalogV1 Catalog(long revision) => new()
    {
        SchemaVersion = 1,
        Revision = revision,
        ProductId = "norravio",
        Models = [new ModelCatalogEntryV1 { PackageId = "model-a", ManifestSha256 = new string('a', 64), LifecycleStatus = LifecycleStatusV1.Stable, HighestRole = HighestRoleV1.Primary, PortfolioRank = 1 }],
        Runtimes = [new RuntimeCatalogEntryV1 { PackageId = "llama-cpu", ManifestSha256 = new string('b', 64), LifecycleStatus = LifecycleStatusV1.Stable, Current = true }],
        Policies = new PolicyReferencesV1 { ModelSelection = new() { Sha256 = new string('c', 64) }, PromptInstructors = new() { Sha256 = new string('d', 64) } }
    };

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException. That lets Dispose pass in the
        // plain-http test, which never creates the folder.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private sealed class FixedToken : IRepositoryReadCredentialProvider
    {
        public ValueTask<string> GetReadTokenAsync(CancellationToken cancellationToken) => ValueTask.FromResult("read-token");
    }

    /// <summary>
    /// Answers the repository's status and catalog routes in process; nothing leaves the test.
    /// </summary>
    private sealed class RepositoryHandler(string catalogEnvelope) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The counter goes up before routing, so requests that get a 404 are counted too.
            Requests++;
            // Routing uses only the absolute path; the method and query are ignored.
            var body = request.RequestUri!.AbsolutePath switch
            {
                "/api/v1/repository-status" => "{\"status\":\"ready\"}",
                "/api/v1/catalog" => catalogEnvelope,
                _ => null
            };
            // Any path that is not routed answers 404.
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}

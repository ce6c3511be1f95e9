/*
 * Paths map to response bodies that LocalHandler serves, and each request is recorded. The
 * constructor writes anchors.json with one current ed25519 key derived from Seed and serves the
 * status, policy and artifact routes. Publish then adds a model manifest whose artifact hash and
 * size match ArtifactBytes, plus a catalog that references the manifest and policy bodies by
 * SHA-256. The catalog is signed and stored as the envelope at the catalog path, with an optional
 * fault. CreateAcquisition and CreateArtifacts connect the services to this handler and to folders
 * under Root, which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Enums;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Security;
using SoldeRen.Repository.Contracts.Serialization;

namespace NorraVio.Tests.App.AiRepository;

/// <summary>
/// A contracts repository served by a local message handler (nothing leaves the process), a trust
/// anchors file holding only a test key, and a temporary data folder.
/// </summary>
internal sealed class ContractsRepositoryFixture : IDisposable
{
    public const string KeyId = "test-key";
    /// <summary>
    /// The seed is random for each test run, and the anchor's public key is derived from it. A
    /// catalog therefore verifies only when Publish signed it with this seed.
    /// </summary>
    public static readonly byte[] Seed = RandomNumberGenerator.GetBytes(32);
    public static readonly byte[] ArtifactBytes = Encoding.UTF8.GetBytes("GGUF test model weights");
    /// <summary>
    /// The host here is never contacted. LocalHandler matches on path alone, so "/org/model/a.gguf"
    /// is what answers.
    /// </summary>
    public const string ArtifactUri = "https://huggingface.example/org/model/a.gguf";
    private static readonly byte[] ModelSelection = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"policyId":"model-selection-v1","rules":[]}""");
    /// <summary>
    /// The catalog stores the SHA-256 of these exact bytes, so the served policy bodies must not
    /// change after publishing.
    /// </summary>
    private static readonly byte[] PromptInstructors = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"policyId":"prompt-instructors-v1","instructors":[]}""");

    public string Root { get; } = Directory.CreateTempSubdirectory("norravio-repository-").FullName;
    /// <summary>Response bodies by request path; a path not listed answers 404.</summary>
    public Dictionary<string, byte[]> Served { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Every request is added, including those that get a 404. No lock is taken.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];

    public ContractsRepositoryFixture()
    {
        // The $$ raw string keeps single braces as literal JSON, while {{...}} inserts the key id
        // and the derived public key.
        var anchors = $$"""{"schemaVersion":1,"anchors":[{"keyId":"{{KeyId}}","algorithm":"ed25519","publicKeyBase64":"{{Convert.ToBase64String(Ed25519CatalogSigner.DerivePublicKey(Seed))}}","status":"current"}]}""";
        File.WriteAllText(Path.Combine(Root, "anchors.json"), anchors);
        Served["/api/v1/repository-status"] = Encoding.UTF8.GetBytes("""{"status":"ready"}""");
        Served["/api/v1/policies/model-selection"] = ModelSelection;
        Served["/api/v1/policies/prompt-instructors"] = PromptInstructors;
        Served["/org/model/a.gguf"] = ArtifactBytes;
    }

    /// <summary>
    /// Each read creates a new client and handler, but they all serve from and record into the same
    /// fixture.
    /// </summary>
    public HttpClient Client => new(new LocalHandler(this));

    /// <summary>
    /// The default base is https on loopback. Tests pass an http base to reach the configuration
    /// error instead.
    /// </summary>
    public ContractsRepositoryAcquisitionService CreateAcquisition(string apiBase = "https://127.0.0.1/") => new(
        new ContractsRepositoryTransport(Client, new Uri(apiBase), new FixedTokenProvider()),
        new ContractsRepositoryTrustStore(Path.Combine(Root, "anchors.json")),
        new ContractsRepositoryLastKnownGoodStore(Path.Combine(Root, "contracts-v1")));

    public RepositoryArtifactAcquisitionService CreateArtifacts() => new(Client, Path.Combine(Root, "artifacts"));

    /// <summary>
    /// Publishes a catalog with one model. fault: "unsigned" leaves the signature out, "otherKey"
    /// signs with a key the anchors don't hold, "unknownKeyId" names a key id the anchors don't
    /// list, "tampered" changes the catalog after signing.
    /// </summary>
    public void Publish(long revision = 1, string? fault = null)
    {
        // The manifest is serialized once, and these exact bytes are both served and hashed into
        // the catalog. If the two differed, the manifest check would fail.
        var manifest = Encoding.UTF8.GetBytes(RepositoryJson.Serialize(new ModelManifestV1
        {
            SchemaVersion = 1, PackageId = "model-a", DisplayName = "Model A", Capabilities = ["createAndEditText"],
            RuntimeFamily = "llama-cpp", Requirements = new ModelRequirementsV1(),
            Artifacts =
            [
                new ArtifactV1
                {
                    // SizeBytes and Sha256 come from ArtifactBytes, so the downloaded file matches
                    // what the manifest declares.
                    Role = "model", FileName = "a.gguf", SizeBytes = ArtifactBytes.Length, Sha256 = Sha256Digest.ComputeHex(ArtifactBytes),
                    Distribution = new ArtifactDistributionV1 { DownloadUri = ArtifactUri, DeliveryFormat = ArtifactDeliveryFormatV1.File },
                    PrimarySource = new PrimarySourceV1 { Provider = PrimarySourceProviderV1.Huggingface, Repository = "org/model", Revision = new string('a', 40), File = "a.gguf" }
                }
            ]
        }));
        Served["/api/v1/manifests/models/model-a"] = manifest;
        var catalog = Catalog(revision, Sha256Digest.ComputeHex(manifest));
        // "otherKey" signs with a fresh random seed that no anchor holds. "unknownKeyId" signs
        // with the correct seed but names "other-key", which is not in anchors.json.
        var signature = Ed25519CatalogSigner.Sign(catalog, fault == "otherKey" ? RandomNumberGenerator.GetBytes(32) : Seed, fault == "unknownKeyId" ? "other-key" : KeyId);
        // In the tampered case a different catalog is served: Publish(1, "tampered") signs
        // revision 1 but serves revision 2.
        var served = fault == "tampered" ? Catalog(revision + 1, Sha256Digest.ComputeHex(manifest)) : catalog;
        var envelope = "{\"catalog\":" + RepositoryJson.Serialize(served) + (fault == "unsigned" ? "" : ",\"signature\":" + RepositoryJson.Serialize(signature)) + "}";
        // This overwrites any earlier catalog, so a second Publish replaces what the next
        // acquisition reads.
        Served["/api/v1/catalog"] = Encoding.UTF8.GetBytes(envelope);
    }

    private static CatalogV1 Catalog(long revision, string manifestSha256) => new()
    {
        SchemaVersion = 1,
        Revision = revision,
        ProductId = "norravio",
        Models = [new ModelCatalogEntryV1 { PackageId = "model-a", ManifestSha256 = manifestSha256, LifecycleStatus = LifecycleStatusV1.Stable, HighestRole = HighestRoleV1.Primary, PortfolioRank = 1 }],
        Runtimes = [],
        Policies = new PolicyReferencesV1 { ModelSelection = new() { Sha256 = Sha256Digest.ComputeHex(ModelSelection) }, PromptInstructors = new() { Sha256 = Sha256Digest.ComputeHex(PromptInstructors) } }
    };

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException, so a Root that is already gone does
        // not fail Dispose.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private sealed class LocalHandler(ContractsRepositoryFixture fixture) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is recorded before the lookup, so 404 answers appear in Requests as
            // well.
            fixture.Requests.Add(request);
            // The body is returned with no content type set.
            return Task.FromResult(fixture.Served.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class FixedTokenProvider : IRepositoryReadCredentialProvider
    {
        public ValueTask<string> GetReadTokenAsync(CancellationToken cancellationToken) => ValueTask.FromResult("test-read-token");
    }
}

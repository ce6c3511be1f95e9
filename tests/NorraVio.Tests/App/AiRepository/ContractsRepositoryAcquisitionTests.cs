/*
 * Each test gets a fresh fixture, publishes one or two catalogs into it and builds a new
 * acquisition service for each run. Between runs, only the fixture's data folder carries state.
 * The tests cover four cases: a signed catalog that is taken and its model installed, refused
 * catalogs with nothing cached, fallback to the cached catalog after an earlier success, and
 * transport refusals. The fault names passed to Publish are the ones the fixture's Publish
 * recognizes.
 */
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using Xunit;

namespace NorraVio.Tests.App.AiRepository;

/// <summary>
/// The installation manager acquires the signed catalog through the contracts transport and
/// installs a model from it; an unsigned or wrongly signed catalog must never be taken.
/// </summary>
public sealed class ContractsRepositoryAcquisitionTests : IDisposable
{
    private readonly ContractsRepositoryFixture _repository = new();

    public void Dispose() => _repository.Dispose();

    [Fact]
    public async Task SignedCatalog_IsAcquiredAndItsModelInstalled()
    {
        // Publish defaults to revision 1 with no fault.
        _repository.Publish();

        var acquired = await _repository.CreateAcquisition().AcquireAsync();
        Assert.True(acquired.Success, acquired.Failure?.SafeMessage);
        Assert.Equal(ContractsRepositorySource.Remote, acquired.Snapshot!.Source);
        var model = Assert.Single(acquired.Snapshot.ModelManifests);

        // The first artifact of the only manifest is downloaded from the fixture's served path and
        // written under the artifacts folder.
        var installed = await _repository.CreateArtifacts().AcquireModelArtifactAsync(acquired.Snapshot, model, model.Artifacts[0]);

        Assert.True(installed.Success, installed.Failure?.SafeMessage);
        Assert.Equal(ContractsRepositoryFixture.ArtifactBytes, File.ReadAllBytes(Path.Combine(installed.Receipt!.InstallationPath, "a.gguf")));
        // The read token from the fixture's credential provider must arrive as a Bearer header on
        // the catalog request.
        Assert.Equal("Bearer test-read-token", _repository.Requests.First(x => x.RequestUri!.AbsolutePath == "/api/v1/catalog").Headers.Authorization?.ToString());
    }

    [Theory]
    [InlineData("unsigned", ContractsRepositoryError.CatalogEnvelopeInvalid)]
    [InlineData("otherKey", ContractsRepositoryError.CatalogSignatureInvalid)]
    [InlineData("tampered", ContractsRepositoryError.CatalogSignatureInvalid)]
    [InlineData("unknownKeyId", ContractsRepositoryError.UnknownSigningKey)]
    public async Task UnsignedOrWronglySignedCatalog_IsRefusedAndNotKept(string fault, ContractsRepositoryError expected)
    {
        _repository.Publish(fault: fault);

        var acquired = await _repository.CreateAcquisition().AcquireAsync();

        Assert.False(acquired.Success);
        Assert.Null(acquired.Snapshot);
        // With nothing cached yet the last-known-good fallback fails, so the remote failure stands.
        Assert.Equal(expected, acquired.Failure!.Code);
        Assert.Equal(expected, acquired.Diagnostic!.RemoteFailure!.Code);
        // This path matches the one CreateAcquisition uses. A null result shows that the refused
        // catalog was never made active.
        Assert.Null(await new ContractsRepositoryLastKnownGoodStore(Path.Combine(_repository.Root, "contracts-v1")).ReadActiveMetadataAsync(default));
    }

    [Theory]
    [InlineData(1, "unsigned", ContractsRepositoryError.CatalogEnvelopeInvalid)]
    [InlineData(1, "otherKey", ContractsRepositoryError.CatalogSignatureInvalid)]
    [InlineData(1, null, ContractsRepositoryError.CatalogRollbackRejected)]
    public async Task RefusedRemoteCatalog_FallsBackToLastKnownGood(long nextRevision, string? fault, ContractsRepositoryError expected)
    {
        _repository.Publish(revision: 2);
        // This first successful run caches revision 2 as the last known good.
        Assert.True((await _repository.CreateAcquisition().AcquireAsync()).Success);
        // With revision 1, the "unsigned" and "otherKey" faults fail verification. A null fault
        // publishes a correctly signed revision 1, which is refused only because it is older than
        // the cached 2.
        _repository.Publish(revision: nextRevision, fault: fault);

        var acquired = await _repository.CreateAcquisition().AcquireAsync();

        Assert.True(acquired.Success);
        Assert.Equal(ContractsRepositorySource.LastKnownGood, acquired.Snapshot!.Source);
        Assert.True(acquired.Snapshot.IsStale);
        Assert.Equal(2, acquired.Snapshot.Catalog.Revision);
        // The snapshot still records why the remote catalog was refused.
        Assert.Equal(expected, acquired.Snapshot.RemoteFailure!.Code);
    }

    [Theory]
    [InlineData("http://127.0.0.1/", ContractsRepositoryError.ConfigurationInvalid)]
    [InlineData("https://127.0.0.1/", ContractsRepositoryError.ResponseTooLarge)]
    public async Task Transport_RefusesPlainHttpAndOversizedResponses(string apiBase, ContractsRepositoryError expected)
    {
        // The status body is 17 × 1024 = 17408 bytes. The https case expects ResponseTooLarge, so
        // the transport must limit the status route to less than that. The http case fails on
        // configuration before any request is sent.
        _repository.Served["/api/v1/repository-status"] = new byte[17 * 1024];

        var acquired = await _repository.CreateAcquisition(apiBase).AcquireAsync();

        Assert.Equal(expected, acquired.Failure!.Code);
        // In both cases acquisition stops before the catalog is requested.
        Assert.DoesNotContain(_repository.Requests, x => x.RequestUri!.AbsolutePath == "/api/v1/catalog");
    }
}

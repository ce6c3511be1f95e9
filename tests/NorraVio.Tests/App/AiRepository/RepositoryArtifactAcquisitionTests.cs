/*
 * Checks that a model artifact fetched from the repository fixture is installed only when its
 * bytes match the manifest, and that a receipt later detects a changed file. Each test publishes
 * the fixture and acquires a snapshot through CreateAcquisition. It then hands the snapshot's
 * first model manifest and artifact to the artifact service from CreateArtifacts. The Served map,
 * keyed by request path, decides which bytes a download returns.
 */
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using Xunit;

namespace NorraVio.Tests.App.AiRepository;

/// <summary>
/// A downloaded artifact is installed only when its size and SHA-256 equal the signed manifest's.
/// </summary>
public sealed class RepositoryArtifactAcquisitionTests : IDisposable
{
    /// <summary>
    /// Created per test instance and released through Dispose after each test.
    /// </summary>
    private readonly ContractsRepositoryFixture _repository = new();

    public void Dispose() => _repository.Dispose();

    /// <summary>
    /// The first two strings differ in length from each other and both give SizeMismatch. The third
    /// gives HashMismatch, so it must pass the size check and fail only on content.
    /// </summary>
    [Theory]
    [InlineData("GGUF test model weights!", RepositoryArtifactAcquisitionError.SizeMismatch)]
    [InlineData("GGUF test model", RepositoryArtifactAcquisitionError.SizeMismatch)]
    [InlineData("GGUF test model weightz", RepositoryArtifactAcquisitionError.HashMismatch)]
    public async Task ServedBytesNotMatchingTheManifest_AreNotInstalled(string served, RepositoryArtifactAcquisitionError expected)
    {
        _repository.Publish();
        var snapshot = (await _repository.CreateAcquisition().AcquireAsync()).Snapshot!;
        var model = snapshot.ModelManifests[0];
        // Served is overwritten after the snapshot is acquired, so the manifest keeps the
        // published size and hash while the download returns the altered bytes.
        _repository.Served["/org/model/a.gguf"] = System.Text.Encoding.UTF8.GetBytes(served);
        var artifacts = _repository.CreateArtifacts();

        var installed = await artifacts.AcquireModelArtifactAsync(snapshot, model, model.Artifacts[0]);

        Assert.Equal(expected, installed.Failure!.Code);
        // A rejected download must leave no models folder, no leftover file under downloads and an
        // empty inventory.
        Assert.False(Directory.Exists(Path.Combine(artifacts.StorageRoot, "models")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(artifacts.StorageRoot, "downloads")));
        Assert.Empty(await artifacts.GetInventoryAsync());
    }

    [Fact]
    public async Task InstalledFileChangedLater_IsNoLongerIntact()
    {
        _repository.Publish();
        var snapshot = (await _repository.CreateAcquisition().AcquireAsync()).Snapshot!;
        var artifacts = _repository.CreateArtifacts();
        var receipt = (await artifacts.AcquireModelArtifactAsync(snapshot, snapshot.ModelManifests[0], snapshot.ModelManifests[0].Artifacts[0])).Receipt!;
        Assert.True(await artifacts.IsReceiptIntactAsync(receipt));

        var file = Path.Combine(receipt.InstallationPath, "a.gguf");
        var bytes = File.ReadAllBytes(file);
        // Flipping the lowest bit of the first byte keeps the file size the same, so the receipt
        // check has to notice the change in content itself.
        bytes[0] ^= 1;
        File.WriteAllBytes(file, bytes);

        Assert.False(await artifacts.IsReceiptIntactAsync(receipt));
        // With verifyIntegrity set, the inventory rechecks the file and reports its single receipt
        // as not intact.
        Assert.False(Assert.Single(await artifacts.GetInventoryAsync(verifyIntegrity: true)).IsIntact);
    }
}

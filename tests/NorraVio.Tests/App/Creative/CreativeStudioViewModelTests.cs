/*
 * Checks that the creative studio view model lists its registered add-ons in a fixed order. Each
 * add-on's status comes from the installed-artifact inventory through the capability resolver. A
 * fake inventory returns prebuilt receipts with a chosen integrity state, so every status follows
 * from category and integrity alone, with no files on disk.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Creative;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.Creative;

public sealed class CreativeStudioViewModelTests
{
    [Fact]
    public async Task LoadAsync_ListsAddonsInOrderWithInventoryStatus()
    {
        // The image package is valid and the music package has a hash mismatch. No speech package
        // is installed at all.
        var inventory = new FakeInventory(
            Installed("flux", AiInstallCategory.Image, AiArtifactIntegrityState.Valid),
            Installed("ace-step", AiInstallCategory.Music, AiArtifactIntegrityState.HashMismatch));
        var viewModel = new CreativeStudioViewModel(new CreativeWizardRegistry(), new CreativeCapabilityResolver(inventory));

        await viewModel.LoadAsync();

        // create-image finds the valid image package and is Ready. text-to-speech has no package
        // and needs installation. song finds only the mismatched music package and needs
        // attention. Poetry and presentation are Ready with no package supplied, so here they do
        // not depend on the inventory.
        Assert.Equal(
            ["create-image:Ready", "text-to-speech:Installation required", "song:Installation needs attention", "poetry:Ready", "presentation:Ready"],
            viewModel.Addons.Select(addon => $"{addon.Definition.Id}:{addon.StatusText}"));
        Assert.Equal("flux", viewModel.Addons[0].Status.PreferredPackageId);
        // An add-on without its package offers the install action and maps to the TextToSpeech
        // pipeline for installation.
        Assert.Equal("Install / manage", viewModel.Addons[1].ActionText);
        Assert.Equal(NorraVio.WinUI.Models.Ai.Runtime.AiPipelineKind.TextToSpeech, viewModel.InstallationPipelineFor(viewModel.Addons[1]));
    }

    [Fact]
    public void SmokeChecks_AcceptTheRegisteredWizards()
        => Assert.Single(CreativeStudioSmokeChecks.Run());

    /// <summary>
    /// Builds a receipt in which package id, category and integrity are the values these tests
    /// vary; the artifact list passed last is empty.
    /// </summary>
    private static AiInstalledArtifact Installed(string packageId, AiInstallCategory category, AiArtifactIntegrityState integrity) => new(
        new AiInstalledArtifactReceiptV2
        {
            ReceiptId = packageId,
            RepositoryId = "official",
            PackageId = packageId,
            PackageVersion = "1.0.0",
            Platform = AiPlatform.Windows,
            Architecture = AiArchitecture.X64,
            PackageSha256 = "",
            PackageSizeBytes = 1,
            InstallCategory = category,
            InstallationPath = "",
            PackageManifestHash = "",
            InstalledAtUtc = DateTimeOffset.UtcNow,
            SourceCatalogRevision = 1,
            SourceChannel = AiRepositoryChannel.Stable,
            SourceSnapshotRevision = 1,
        },
        integrity,
        []);

    private sealed class FakeInventory(params AiInstalledArtifact[] artifacts) : IAiInstalledArtifactInventory
    {
        /// <summary>
        /// Ignores verifyFileHashes and the token and returns the fixed list, so integrity states
        /// come only from the receipts.
        /// </summary>
        public Task<IReadOnlyList<AiInstalledArtifact>> GetAsync(bool verifyFileHashes = true, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<AiInstalledArtifact>>(artifacts);
    }
}

/*
 * Tests AiArtifactPackageInstaller using packages built in memory. Each test lists the zip entries
 * separately from the files the manifest declares, so the two can differ in path spelling,
 * directory entries or duplicates. InstallAsync hashes the declared contents into a package.json
 * manifest, zips the entries with that manifest, and hashes the zip into a one-artifact catalog.
 * It then installs through a downloader that only writes those bytes. Storage puts every managed
 * folder under a per-instance temporary root, so the inventory and the folder asserts see only
 * this install; Dispose deletes that root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
using Xunit;

namespace NorraVio.Tests.App.AiRepository;

/// <summary>
/// A downloaded artifact package is unpacked into its managed folder as its manifest declares it,
/// and the inventory then finds it intact.
/// </summary>
public sealed class RepositoryV2PackageInstallerTests : IDisposable
{
    /// <summary>
    /// Fixed contents whose lengths and SHA-256 digests go into both the manifest and the catalog
    /// entry.
    /// </summary>
    private static readonly byte[] License = Encoding.UTF8.GetBytes("MIT License");
    private static readonly byte[] Weights = Encoding.UTF8.GetBytes("GGUF test model weights");
    private readonly string _root = Directory.CreateTempSubdirectory("norravio-packages-").FullName;
    private readonly Storage _storage;

    public RepositoryV2PackageInstallerTests() => _storage = new Storage(_root);

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("models\\a.gguf")]
    [InlineData("/models/a.gguf")]
    public async Task DeclaredPathWithBackslashOrLeadingSlash_IsInstalled(string declared)
    {
        // The archive stores the file as models/a.gguf while the manifest spells it with a
        // backslash or a leading slash; install must still succeed with no failure.
        var result = await InstallAsync([("LICENSE", License), ("models/a.gguf", Weights)], [("LICENSE", License), (declared, Weights)]);

        Assert.Null(result.Failure);
        // The file must end up at models/a.gguf under the install folder with exactly the weight
        // bytes.
        Assert.Equal(Weights, File.ReadAllBytes(Path.Combine(result.Receipt!.InstallationPath, "models", "a.gguf")));
        // The inventory must find exactly one artifact and report it Valid.
        Assert.Equal(AiArtifactIntegrityState.Valid, Assert.Single(await new AiInstalledArtifactInventory(_storage).GetAsync()).Integrity);
    }

    [Fact]
    public async Task DeclaredDirectoryEntry_IsInstalledAsAFolder()
    {
        // The archive has an explicit models/ directory entry, and the manifest declares models
        // without a slash and with null content, which InstallAsync turns into size 0 and the
        // digest of empty input.
        var result = await InstallAsync([("LICENSE", License), ("models/", null), ("models/a.gguf", Weights)], [("LICENSE", License), ("models", null), ("models/a.gguf", Weights)]);

        Assert.Null(result.Failure);
        Assert.True(File.Exists(Path.Combine(result.Receipt!.InstallationPath, "models", "a.gguf")));
        Assert.Equal(AiArtifactIntegrityState.Valid, Assert.Single(await new AiInstalledArtifactInventory(_storage).GetAsync()).Integrity);
    }

    [Fact]
    public async Task FileDeclaredTwice_IsRejected_AndLeavesNothingBehind()
    {
        // models/a.gguf is declared twice with the same content; the duplicate alone must make the
        // manifest invalid.
        var result = await InstallAsync([("LICENSE", License), ("models/a.gguf", Weights)], [("LICENSE", License), ("models/a.gguf", Weights), ("models/a.gguf", Weights)]);

        Assert.Equal(AiRepositoryV2Error.PackageManifestInvalid, result.Failure!.Code);
        // A rejected install must leave the staging folder empty and no files directly in the
        // packages folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_storage.StagingPath));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "packages")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task InstalledPackage_IsFoundIntact(bool upperCaseDigests)
    {
        var result = await InstallAsync([("LICENSE", License), ("a.gguf", Weights)], [("LICENSE", License), ("a.gguf", Weights)], upperCaseDigests);

        Assert.Null(result.Failure);
        Assert.Equal(AiArtifactIntegrityState.Valid, Assert.Single(await new AiInstalledArtifactInventory(_storage).GetAsync()).Integrity);
    }

    /// <summary>
    /// Entries and declared files with null content are directories. The manifest also lists
    /// itself, as the archive holds it; its own size and digest are not checked.
    /// </summary>
    private async Task<AiArtifactInstallResult> InstallAsync((string Name, byte[]? Content)[] entries, (string Path, byte[]? Content)[] declared, bool upperCaseDigests = false)
    {
        // package.json is appended with null content, so its listed size is 0 and its digest is
        // that of empty input.
        var files = declared.Append(("package.json", null)).Select(x => new
        {
            path = x.Path,
            sizeBytes = x.Content?.Length ?? 0,
            sha256 = upperCaseDigests ? Convert.ToHexString(SHA256.HashData(x.Content ?? [])) : Convert.ToHexStringLower(SHA256.HashData(x.Content ?? [])),
            executable = false,
        });
        var manifest = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            packageId = "test-model", packageVersion = "1.0.0", platform = "any", architecture = "any", displayName = "Test model",
            packageRole = "model-component", componentRole = "text-model", installCategory = "llm",
            license = new { licenseId = "MIT", displayName = "MIT License", licenseFile = "LICENSE", redistributionConfirmed = true },
            files,
        });
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed; disposing
        // the archive first finishes the zip, so ToArray below gets a complete file.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries.Append(("package.json", manifest)))
            {
                using var stream = archive.CreateEntry(name).Open();
                // Null content leaves the entry empty, which is how directory names ending in a
                // slash are written.
                if (content is not null) stream.Write(content);
            }
        }
        byte[] package = zip.ToArray();
        var identity = new AiArtifactReleaseIdentity("test-model", "1.0.0", AiPlatform.Any, AiArchitecture.Any);
        // The catalog entry carries the zip's length and SHA-256, the weights length as the
        // expanded size, and the LICENSE length and digest.
        var artifact = new AiArtifactRelease(identity, "Test model", AiPackageRole.ModelComponent, "text-model", "packages/test-model-1.0.0.zip", package.Length,
            Convert.ToHexStringLower(SHA256.HashData(package)), Weights.Length, AiArtifactCompatibility.Empty,
            new AiArtifactLicense("MIT", "MIT License", "LICENSE", License.Length, Convert.ToHexStringLower(SHA256.HashData(License))));
        var catalog = new NormalizedAiCatalog("test-repository", 1, "catalog-hash", DateTimeOffset.UtcNow, AiRepositoryMode.Stable, null!, null!,
            new Dictionary<AiArtifactReleaseIdentity, AiArtifactRelease> { [identity] = artifact }, null!, null!, null!, null!);
        // The parser validates package.json against the V2 schemas found under Assets in the test
        // output folder.
        var parser = new AiRepositoryV2DocumentParser(new AiRepositorySchemaValidator(Path.Combine(AppContext.BaseDirectory, "Assets", "Ai", "Schemas", "V2")));
        var installer = new AiArtifactPackageInstaller(new Downloader(package), parser, _storage);
        return await installer.InstallAsync(new AiArtifactInstallRequest(catalog, artifact, AiRepositoryChannel.Stable, 1, [], true));
    }

    /// <summary>
    /// Ignores the repository path and expected size, writes the whole package to partPath, and
    /// reports success every time.
    /// </summary>
    private sealed class Downloader(byte[] package) : IAiArtifactPackageDownloader
    {
        public async Task<AiArtifactDownloadResult> DownloadAsync(string repositoryRelativePath, string partPath, long expectedBytes, IProgress<long>? progress, CancellationToken cancellationToken)
        {
            await File.WriteAllBytesAsync(partPath, package, cancellationToken);
            return new AiArtifactDownloadResult(true, null);
        }
    }

    private sealed class Storage(string root) : IAiManagedStorageService
    {
        public string RootPath => root;
        public string CategoryPath(AiInstallCategory category) => Path.Combine(root, AiManagedStorageService.CategoryName(category));
        /// <summary>
        /// Artifacts are kept per category, then by package id, then by the first 12 hex characters
        /// of the package digest, so a package with a different digest gets a different folder.
        /// </summary>
        public string ArtifactPath(AiInstallCategory category, AiArtifactReleaseIdentity identity, string packageSha256) => Path.Combine(CategoryPath(category), identity.PackageId, packageSha256[..12]);
        public string DownloadsPath => Path.Combine(root, "downloads");
        /// <summary>
        /// Staging lives under the same root, so the failure test can check that it was emptied.
        /// </summary>
        public string StagingPath => Path.Combine(root, ".staging-v2");
    }
}

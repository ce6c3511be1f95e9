/*
 * Installs an AI artifact package. It downloads the archive to a partial file and renames it to a
 * digest-named blob, then opens the ZIP several times. The first pass checks entry names and links
 * and reads package.json up to a size cap. After parsing, the manifest's identity, dependencies,
 * exports and license are checked, and every declared file is matched to an entry by size and
 * SHA-256. Files are extracted into a fresh staging folder, the manifest and an installed.json
 * receipt are written there, and the folder is moved into place. The file also holds
 * AiProfileBindingBuildResult, whose Success needs a configuration and a binding with no failure.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed partial class AiArtifactPackageInstaller : IAiArtifactPackageInstaller
{
    /// <summary>
    /// Caps both the number of ZIP entries and the number of files the manifest may declare.
    /// </summary>
    private const int MaximumEntries = 100001;
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes is the largest package.json accepted.
    /// </summary>
    private const long MaximumManifestBytes = 2L * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names, and enums are written as their names rather than
    /// numbers, so installed.json stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private IAiArtifactPackageDownloader downloader;
    private IAiRepositoryV2DocumentParser parser;
    private IAiManagedStorageService storage;

    public AiArtifactPackageInstaller(
        IAiArtifactPackageDownloader downloader,
        IAiRepositoryV2DocumentParser parser,
        IAiManagedStorageService storage)
    {
        this.downloader = downloader;
        this.parser = parser;
        this.storage = storage;
    }

    public async Task<AiArtifactInstallResult> InstallAsync(
        AiArtifactInstallRequest request,
        IProgress<AiArtifactInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only a reusable install with the same identity and the same package digest blocks the
        // call, so a different digest for the same identity goes on to the later existence checks.
        if (request.Inventory.Any(x => x.IsReusable && x.Receipt.Identity == request.Artifact.Identity && x.Receipt.PackageSha256 == request.Artifact.PackageSha256))
            return Fail(AiRepositoryV2Error.ArtifactAlreadyInstalled, "The artifact is already installed.");

        string packageDirectory = AiRepositoryPathSafety.ManagedDirectoryPath(storage, "packages");
        // The partial name has no digest, while the final blob name includes it, so each digest
        // gets its own blob path.
        string partialFile = AiRepositoryPathSafety.ManagedFilePath(storage, "packages", "partials", $"{request.Artifact.Identity.PackageId}-{request.Artifact.Identity.PackageVersion}.partial");
        string finalFile = AiRepositoryPathSafety.ManagedFilePath(storage, "packages", $"{request.Artifact.Identity.PackageId}-{request.Artifact.Identity.PackageVersion}-{request.Artifact.PackageSha256}.zip");
        // A new GUID per call gives each install its own staging folder, so parallel or leftover
        // attempts do not collide.
        string stagingDirectory = Path.Combine(storage.StagingPath, Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(packageDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(partialFile)!);
            Directory.CreateDirectory(stagingDirectory);
            // An existing install or blob is never overwritten. The IOException maps to
            // StorageFailure.
            if (File.Exists(finalFile))
                throw new IOException("A package blob already exists for this artifact digest.");

            // The byte count from the downloader is wrapped into an install progress report
            // labelled Downloading, with the expected package size as the total.
            var download = await downloader.DownloadAsync(request.Artifact.PackagePath, partialFile, request.Artifact.PackageSizeBytes, new Progress<long>(value => progress?.Report(new AiArtifactInstallProgress("Downloading", value, request.Artifact.PackageSizeBytes))), cancellationToken).ConfigureAwait(false);
            if (!download.Success)
            {
                // The downloader's own failure is passed back unchanged after the partial file is
                // removed.
                TryDelete(partialFile);
                return new AiArtifactInstallResult(null, download.Failure!);
            }
            // File.Move without the overwrite flag throws IOException if the blob appeared
            // meanwhile, which the catch turns into StorageFailure.
            File.Move(partialFile, finalFile);

            // The buffer is one byte larger than the cap, so a stream that yields more than its
            // declared Length is still caught: 2,097,153 bytes read means too large.
            byte[] manifestBytes = new byte[MaximumManifestBytes + 1];
            int manifestRead = 0;
            using (var manifestInput = File.OpenRead(finalFile))
            using (var archive = new ZipArchive(manifestInput, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                // Keys are normalized paths, so "a\b" and "a/b", or "dir/" and "dir", collide and
                // the package is rejected as ambiguous.
                Dictionary<string, ZipArchiveEntry> initialEntries = [];
                // The count is checked before any entry is examined, so huge archives are rejected
                // without iterating them.
                if (archive.Entries.Count > MaximumEntries)
                    return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Too many ZIP entries.");
                foreach (var entry in archive.Entries)
                {
                    string? normalized = NormalizeArchivePath(entry.FullName);
                    if (normalized == null || !initialEntries.TryAdd(normalized, entry))
                        return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Unsafe or ambiguous entry.");
                    if (IsLink(entry))
                        return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Links are forbidden.");
                }
                // The manifest must sit at the archive root under the exact key package.json, and
                // its declared uncompressed length is checked before it is opened.
                if (!initialEntries.TryGetValue("package.json", out var manifestEntry) || manifestEntry.Length > MaximumManifestBytes)
                    return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Invalid package manifest.");
                await using (var stream = manifestEntry.Open())
                {
                    // A single read may return fewer bytes than asked, so reading continues until
                    // the buffer is full or the stream ends.
                    while (manifestRead < manifestBytes.Length)
                    {
                        int count = await stream.ReadAsync(manifestBytes.AsMemory(manifestRead, manifestBytes.Length - manifestRead), cancellationToken).ConfigureAwait(false);
                        if (count == 0) break;
                        manifestRead += count;
                    }
                }
            }

            if (manifestRead > MaximumManifestBytes)
                return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Package manifest is too large.");
            // The range copy keeps only the bytes actually read, and these same bytes are parsed,
            // hashed and later written to staging.
            byte[] manifestData = manifestBytes[..manifestRead];
            var parsed = parser.ParsePackageManifest(manifestData);
            var manifest = parsed.Value;
            // The manifest must describe exactly the requested artifact, package version included.
            if (parsed.Failure != null || manifest == null || manifest.Identity != request.Artifact.Identity || manifest.Files.Count > MaximumEntries)
                return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Invalid or incoherent package manifest.");
            // The target folder is keyed by category, identity and package digest; an existing one
            // raises IOException and so StorageFailure.
            string targetDirectory = storage.ArtifactPath(manifest.InstallCategory, manifest.Identity, request.Artifact.PackageSha256);
            if (Directory.Exists(targetDirectory))
                throw new IOException("A target installation already exists for this artifact identity.");
            var dependencyFailure = ValidateDependencies(request, manifest);
            if (dependencyFailure != null) return new AiArtifactInstallResult(null, dependencyFailure);

            // Two declared paths that normalize to the same key make the manifest ambiguous. The
            // InvalidDataException is turned into PackageManifestInvalid by the catch below. Each
            // declared file keeps its normalized path, which is the one matched, extracted and
            // recorded below.
            var normalizedFiles = manifest.Files.Select(x => x with { Path = NormalizeManifestPath(x.Path) }).ToList();
            if (normalizedFiles.DistinctBy(x => x.Path, StringComparer.Ordinal).Count() != normalizedFiles.Count)
                throw new InvalidDataException("Ambiguous declared path.");
            var declared = normalizedFiles.ToDictionary(x => x.Path, StringComparer.Ordinal);
            // Safety is checked on the normalized paths, the same form used for matching and
            // extraction.
            if (declared.Any(x => !AiRepositoryPathSafety.IsSafeRelativePath(x.Key)))
                return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Unsafe declared path.");
            if (!ValidateExportsAndLicense(manifest, declared))
                return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Invalid or incoherent export or license declaration.");

            using (var input = File.OpenRead(finalFile))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                // The null-forgiving operator relies on the first pass over the same blob, which
                // already rejected unsafe and duplicate names, so ToDictionary cannot fail here.
                var entries = archive.Entries.ToDictionary(x => NormalizeArchivePath(x.FullName)!, x => x, StringComparer.Ordinal);
                // The two key sets must be equal, so package.json and every directory entry must
                // also be declared in the manifest's file list.
                if (entries.Keys.Except(declared.Keys, StringComparer.Ordinal).Any() || declared.Keys.Except(entries.Keys, StringComparer.Ordinal).Any())
                    return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Declared files and physical content do not match exactly.");
                // package.json is skipped because the manifest cannot hold its own digest;
                // directories are skipped because they have no content.
                foreach (var item in entries.Where(x => !IsDirectory(x.Value) && !x.Key.Equals("package.json", StringComparison.OrdinalIgnoreCase)))
                {
                    var file = declared[item.Key];
                    // Entry Length is the uncompressed size, so the declared size must match the
                    // bytes the file will occupy after extraction.
                    if (file.SizeBytes != item.Value.Length) return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Declared file size mismatch.");
                    if (file.SizeBytes == 0)
                    {
                        // A zero-byte file is checked against the digest of empty input without
                        // opening the entry.
                        if (!string.Equals(Convert.ToHexString(SHA256.HashData([])), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Declared file digest mismatch.");
                        continue;
                    }
                    await using var stream = item.Value.Open();
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1024 * 1024];
                    long total = 0;
                    while (total < file.SizeBytes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each read is bounded by the bytes still declared: for 2.5 MiB the reads
                        // ask for 1 MiB, 1 MiB and then 0.5 MiB, and the Min keeps the int cast in
                        // range.
                        int count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, file.SizeBytes - total)), cancellationToken).ConfigureAwait(false);
                        // A stream ending before the declared size means the entry is shorter than
                        // it claims.
                        if (count == 0) return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Truncated declared file.");
                        sha.AppendData(buffer, 0, count);
                        total += count;
                    }
                    // Digests are compared as hex without regard to case, since
                    // Convert.ToHexString yields uppercase and manifests may use lowercase.
                    if (total != file.SizeBytes || !string.Equals(Convert.ToHexString(sha.GetHashAndReset()), file.Sha256, StringComparison.OrdinalIgnoreCase))
                        return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Declared file digest mismatch.");
                }
            }

            // Collects directory entries so the receipt can leave them out of its file list.
            List<AiPackageFile> directories = [];
            foreach (var file in declared.Values)
            {
                // SafeDestination throws InvalidDataException if the path would leave the staging
                // folder, which ends as PackageManifestInvalid.
                string destination = SafeDestination(stagingDirectory, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The blob is reopened for every declared file; Single relies on the earlier
                // checks that each normalized path appears exactly once.
                using var input = File.OpenRead(finalFile);
                using var archive = new ZipArchive(input, ZipArchiveMode.Read);
                var entry = archive.Entries.Single(x => NormalizeArchivePath(x.FullName) == file.Path);
                // A directory entry carries no content, so it becomes a folder, not an empty file.
                if (IsDirectory(entry)) { Directory.CreateDirectory(destination); directories.Add(file); continue; }
                using var source = entry.Open();
                // CreateNew refuses to replace an existing file and raises IOException instead.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            string manifestFile = Path.Combine(stagingDirectory, "package.json");
            // This replaces the package.json copy extracted above with the exact bytes that were
            // parsed and hashed into PackageManifestHash.
            await File.WriteAllBytesAsync(manifestFile, manifestData, cancellationToken).ConfigureAwait(false);
            // Identity, digest and size come from the request, while the category comes from the
            // manifest, which was already checked to match the requested identity.
            var receipt = new AiInstalledArtifactReceiptV2
            {
                ReceiptId = Guid.NewGuid().ToString("N"),
                RepositoryId = request.Catalog.RepositoryId,
                PackageId = request.Artifact.Identity.PackageId,
                PackageVersion = request.Artifact.Identity.PackageVersion,
                Platform = request.Artifact.Identity.Platform,
                Architecture = request.Artifact.Identity.Architecture,
                PackageSha256 = request.Artifact.PackageSha256,
                PackageSizeBytes = request.Artifact.PackageSizeBytes,
                InstallCategory = manifest.InstallCategory,
                InstallationPath = targetDirectory,
                PackageManifestHash = AiRepositoryPathSafety.Sha256Hex(manifestData),
                InstalledAtUtc = DateTimeOffset.UtcNow,
                SourceCatalogRevision = request.Catalog.CatalogRevision,
                SourceChannel = request.SourceChannel,
                SourceSnapshotRevision = request.SourceSnapshotRevision,
                // The inventory checks each listed file against a lowercase digest, so folders and
                // package.json, whose digest the manifest cannot hold, are not listed.
                Files = declared.Values.Except(directories).Where(x => !x.Path.Equals("package.json", StringComparison.OrdinalIgnoreCase)).Select(x => new AiInstalledFileReceipt(x.Path, x.SizeBytes, x.Sha256.ToLowerInvariant())).ToArray(),
                Exports = manifest.Exports.Select(x => new AiInstalledExportReceipt(x.ExportId, NormalizeManifestPath(x.Path), x.Type)).ToArray(),
            };
            // The inventory finds installs by this receipt name inside the category folder.
            await File.WriteAllTextAsync(Path.Combine(stagingDirectory, "installed.json"), JsonSerializer.Serialize(receipt, ReceiptJson), cancellationToken).ConfigureAwait(false);
            // The staging folder is moved whole, so the target appears with all files and the
            // receipt at once; its parent folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(targetDirectory)!);
            Directory.Move(stagingDirectory, targetDirectory);
            // The blob keeps its file name and ends up in the packages folder.
            File.Move(finalFile, Path.Combine(packageDirectory, Path.GetFileName(finalFile)));
            return new AiArtifactInstallResult(receipt, null);
        }
        catch (OperationCanceledException)
        {
            // Each catch clears both the staging folder and the blob before returning a coded
            // failure.
            TryDelete(stagingDirectory); TryDelete(finalFile);
            return Fail(AiRepositoryV2Error.Cancelled, "Installation cancelled.");
        }
        catch (HttpRequestException exception) when (exception.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // The filtered clause comes first, so 401 and 403 become an authorization failure and
            // any other HTTP error falls to the next clause.
            TryDelete(stagingDirectory); TryDelete(finalFile);
            return Fail(AiRepositoryV2Error.ArtifactAuthorizationFailed, "Artifact authorization failed.");
        }
        catch (HttpRequestException)
        {
            TryDelete(stagingDirectory); TryDelete(finalFile);
            return Fail(AiRepositoryV2Error.PackageDownloadFailed, "Artifact retrieval failed.");
        }
        catch (InvalidDataException)
        {
            TryDelete(stagingDirectory); TryDelete(finalFile);
            return Fail(AiRepositoryV2Error.PackageManifestInvalid, "Invalid artifact package.");
        }
        catch (IOException)
        {
            // This also receives the IOExceptions thrown on purpose above when a blob or target
            // already exists.
            TryDelete(stagingDirectory); TryDelete(finalFile);
            return Fail(AiRepositoryV2Error.StorageFailure, "Installation storage failed.");
        }
    }

    /// <summary>
    /// Returns the first failure found, or null when every dependency passes. A dependency needs at
    /// least one catalog release with its id and version that is not revoked, and some reusable
    /// inventory item whose identity and digest match one of those releases.
    /// </summary>
    private static AiRepositoryV2Failure? ValidateDependencies(AiArtifactInstallRequest request, AiArtifactPackageManifestV2 manifest)
    {
        foreach (var dependency in manifest.Dependencies)
        {
            var releases = request.Catalog.ArtifactReleases.Values.Where(x => x.Identity.PackageId == dependency.PackageId && x.Identity.PackageVersion == dependency.PackageVersion).ToArray();
            if (releases.Length == 0 || releases.All(x => request.Catalog.Lifecycle.ArtifactState(x.Identity) == AiLifecycleState.Revoked))
                return new AiRepositoryV2Failure(AiRepositoryV2Error.PackageManifestInvalid, "A technical package dependency is unavailable or revoked.");
            if (!request.Inventory.Any(item => item.IsReusable && releases.Any(release => release.Identity == item.Receipt.Identity && release.PackageSha256 == item.Receipt.PackageSha256)))
                return new AiRepositoryV2Failure(AiRepositoryV2Error.PackageManifestInvalid, "A technical package dependency is not installed and valid.");
        }
        return null;
    }

    /// <summary>
    /// The license file and every export path must be declared files, export ids must be unique,
    /// and a declared prompt instructor must name an export of type PromptInstructor.
    /// </summary>
    private static bool ValidateExportsAndLicense(AiArtifactPackageManifestV2 manifest, IReadOnlyDictionary<string, AiPackageFile> declared)
    {
        if (!declared.ContainsKey(NormalizeManifestPath(manifest.License.LicenseFile))) return false;
        if (manifest.Exports.Select(x => x.ExportId).Distinct(StringComparer.Ordinal).Count() != manifest.Exports.Count) return false;
        if (manifest.Exports.Any(x => !declared.ContainsKey(NormalizeManifestPath(x.Path)))) return false;
        return manifest.PromptInstructor == null || manifest.Exports.Any(x => x.ExportId == manifest.PromptInstructor.InstructionExportId && x.Type == AiPackageExportType.PromptInstructor);
    }
    /// <summary>
    /// Backslashes become slashes and slashes are trimmed from both ends, so "\models\a.bin\"
    /// becomes "models/a.bin".
    /// </summary>
    private static string NormalizeManifestPath(string path) => path.Replace('\\', '/').Trim('/');
    private static string? NormalizeArchivePath(string path)
    {
        // Only trailing slashes are removed here; a leading slash stays and is left to the safety
        // check, and an unsafe name yields null.
        string trimmed = path.Replace('\\', '/').TrimEnd('/');
        if (!AiRepositoryPathSafety.IsSafeRelativePath(trimmed)) return null;
        return trimmed;
    }
    /// <summary>
    /// Directory entries end with a slash, or have an empty Name once the folder part is removed.
    /// </summary>
    private static bool IsDirectory(ZipArchiveEntry entry) => entry.FullName.EndsWith("/", StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name);
    private static bool IsLink(ZipArchiveEntry entry)
    {
        // The upper 16 bits of the external attributes hold a Unix mode whose type bits are masked
        // with 0xF000, e.g. 0xA1FF0000 gives 0xA000, a symbolic link; 0x6000 is a block device and
        // 0x400 is the Windows reparse point flag.
        int unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
        return unixMode is 0x6000 or 0xA000 || (entry.ExternalAttributes & 0x400) != 0;
    }
    private static string SafeDestination(string root, string relative)
    {
        string destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Appending a separator to the root stops a sibling such as "abcd" from passing as inside
        // "abc".
        string safeRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Staging escape.");
        return destination;
    }
    /// <summary>
    /// Removes a folder tree or a single file and ignores IO and access errors, so cleanup never
    /// hides the original failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Builds a result with no receipt and a coded failure.
    /// </summary>
    private static AiArtifactInstallResult Fail(AiRepositoryV2Error code, string message) => new(null, new AiRepositoryV2Failure(code, message));
}

public sealed record AiProfileBindingBuildResult(
    NorraVio.WinUI.Models.Ai.Runtime.MachineAiConfiguration? CandidateConfiguration,
    NorraVio.WinUI.Models.Ai.Runtime.MachineAiExecutionProfileBinding? Binding,
    AiRepositoryV2Failure? Failure)
{
    public bool Success => CandidateConfiguration != null && Binding != null && Failure == null;
}

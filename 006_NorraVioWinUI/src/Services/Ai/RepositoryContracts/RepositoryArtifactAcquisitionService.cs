/*
 * Downloads the artifacts named by signed repository manifests, checks their size and SHA-256, and
 * installs them into a fixed per-package directory under a storage root. It also lists and
 * rechecks what is already installed. Acquisition first checks every artifact's metadata. It then
 * streams each artifact to a uniquely named part file, verifies it, and moves plain files or
 * extracts zip archives into a staging directory. Shared case-insensitive name sets reject
 * colliding paths during staging. After entry points are checked, a JSON receipt is written into
 * the stage and the whole stage is moved to the final path in one directory move; the inventory
 * and integrity methods later compare disk contents against that receipt.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using SoldeRen.Repository.Contracts.Serialization;
using NorraVio.WinUI.Services.FileSystem;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class RepositoryArtifactAcquisitionService : IRepositoryArtifactAcquisitionService
{
    private readonly HttpClient _http;
    private readonly string _root;
    /// <summary>
    /// Hashes downloaded part files and installed files during receipt checks. Zip entries and
    /// manifests are hashed with SHA-256 directly, so a replacement function does not change those
    /// values.
    /// </summary>
    private readonly Func<Stream, CancellationToken, Task<byte[]>> _hashAsync;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web){WriteIndented=true};
    private const int MaximumZipEntries = 100_000;
    /// <summary>
    /// Checked against bytes actually decompressed. The count starts from the sizes already staged
    /// by earlier artifacts of the same acquisition, so one limit covers the whole install.
    /// </summary>
    private const long MaximumZipUnpackedBytes = 12_884_901_888L;
    /// <summary>
    /// The root is resolved to a full path once, so final paths and the Destination prefix test
    /// share one absolute base.
    /// </summary>
    public RepositoryArtifactAcquisitionService(HttpClient httpClient,string root,Func<Stream,CancellationToken,Task<byte[]>>? hashAsync=null){_http=httpClient;_root=Path.GetFullPath(root);_hashAsync=hashAsync??((s,ct)=>SHA256.HashDataAsync(s,ct).AsTask());}
    public string StorageRoot => _root;
    /// <summary>
    /// Index 0 is the primary artifact. Later code uses that position to label progress, set
    /// IsPrimary and name the final directory. A null supporting list yields a one-element list.
    /// </summary>
    public static IReadOnlyList<ArtifactV1> InstallationArtifacts(RuntimeManifestV1 runtime)=>[runtime.Artifact,.. runtime.SupportingArtifacts??[]];
    public static bool ReceiptMatchesRuntime(RuntimeManifestV1 runtime,RepositoryArtifactReceipt receipt)
    {
        var expected=InstallationArtifacts(runtime);
        // A receipt with no artifact entries matches only when the runtime consists of the primary
        // artifact alone.
        if(receipt.Artifacts.Count==0)return expected.Count==1;
        // Otherwise entries must match by position: only index 0 is flagged primary, file name and
        // size are equal, and hashes are equal ignoring case. A receipt listing the supporting
        // artifacts in another order fails.
        return receipt.Artifacts.Count==expected.Count && expected.Select((artifact,index)=>receipt.Artifacts[index].IsPrimary==(index==0) && receipt.Artifacts[index].FileName==artifact.FileName && receipt.Artifacts[index].SizeBytes==artifact.SizeBytes && receipt.Artifacts[index].Sha256.Equals(artifact.Sha256,StringComparison.OrdinalIgnoreCase)).All(x=>x);
    }
    public Task<RepositoryArtifactAcquisitionResult> AcquireModelArtifactAsync(ValidatedRepositorySnapshot snapshot,ModelManifestV1 manifest,ArtifactV1 artifact,IProgress<RepositoryArtifactAcquisitionProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        // Membership uses reference equality, so the manifest and the artifact must be the very
        // instances held by the snapshot, not equal copies.
        if(!snapshot.ModelManifests.Any(x=>ReferenceEquals(x,manifest))||!manifest.Artifacts.Any(x=>ReferenceEquals(x,artifact)))return Task.FromResult(Fail(RepositoryArtifactAcquisitionError.InventoryFailure,"The model is not part of the validated repository snapshot."));
        // Models install one artifact with no version, so their path uses the unversioned segment,
        // and they have no entry points.
        return AcquireAsync(snapshot,manifest.PackageId,"model",null,CanonicalSha256(manifest),[artifact],[],progress,cancellationToken);
    }
    public Task<RepositoryArtifactAcquisitionResult> AcquireRuntimeAsync(ValidatedRepositorySnapshot snapshot,RuntimeManifestV1 manifest,IProgress<RepositoryArtifactAcquisitionProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        if(!snapshot.RuntimeManifests.Any(x=>ReferenceEquals(x,manifest)))return Task.FromResult(Fail(RepositoryArtifactAcquisitionError.InventoryFailure,"The runtime is not part of the validated repository snapshot."));
        // Runtimes install the primary and supporting artifacts and require each entry point value
        // to exist as a staged file.
        return AcquireAsync(snapshot,manifest.PackageId,"runtime",manifest.RuntimeVersion,CanonicalSha256(manifest),InstallationArtifacts(manifest),manifest.EntryPoints.Values.ToArray(),progress,cancellationToken);
    }
    public async Task<bool> IsReceiptIntactAsync(RepositoryArtifactReceipt receipt,CancellationToken cancellationToken=default)
    {
        // Any failure other than cancellation, including a recorded path that resolves outside the
        // installation, counts as not intact.
        try
        {
            foreach(var file in receipt.Files)
            {
                var path=Destination(receipt.InstallationPath,file.RelativePath);
                // Existence and length are checked before hashing, so a truncated file is rejected
                // without being read.
                if(!File.Exists(path) || new FileInfo(path).Length!=file.SizeBytes)return false;
                await using var input=File.OpenRead(path);
                var hash=Convert.ToHexString(await _hashAsync(input,cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
                // The ordinal comparison relies on receipts storing lower-case hashes, which both
                // the plain-file and the zip install paths write.
                if(!string.Equals(hash,file.Sha256,StringComparison.Ordinal))return false;
            }
            // A receipt listing no files is never intact.
            return receipt.Files.Count>0;
        }
        catch(OperationCanceledException){throw;}
        catch(Exception){return false;}
    }

    public async Task<IReadOnlyList<RepositoryArtifactInventoryItem>> GetInventoryAsync(bool verifyIntegrity=false,CancellationToken cancellationToken=default)
    {
        var result=new List<RepositoryArtifactInventoryItem>();
        // An I/O or access error stops the scan, but the items gathered up to that point are still
        // returned.
        try
        {
            // Only the models and runtimes subtrees are searched, at any depth, for receipt files.
            foreach(var segment in new[]{"models","runtimes"})
            {
                var path=Path.Combine(_root,segment);
                if(!Directory.Exists(path))continue;
                foreach(var receiptPath in Directory.EnumerateFiles(path,"installed.json",SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var receipt=await ReadReceiptAsync(Path.GetDirectoryName(receiptPath)!,cancellationToken).ConfigureAwait(false);
                    // Receipts that cannot be read, or whose recorded installation path differs
                    // from their folder, are skipped.
                    if(receipt is null)continue;
                    var presentComplete=ReceiptFilesPresent(receipt);
                    // Without verifyIntegrity only presence and size count. With it, hashing runs
                    // only for receipts that already pass the size check.
                    var valid=presentComplete && (!verifyIntegrity || await IsReceiptIntactAsync(receipt,cancellationToken).ConfigureAwait(false));
                    // The message separates present files with wrong contents from files that are
                    // missing or have the wrong size.
                    result.Add(new RepositoryArtifactInventoryItem(receipt,valid,valid?null:presentComplete?"Installed files do not match their receipt.":"One or more installed files are missing or have an unexpected size.",verifyIntegrity));
                }
            }
        }
        catch(OperationCanceledException){throw;}
        catch(IOException){}
        catch(UnauthorizedAccessException){}
        // Orders by package type, then by id, using ordinal comparison.
        return result.OrderBy(x=>x.Receipt.PackageType,StringComparer.Ordinal).ThenBy(x=>x.Receipt.PackageId,StringComparer.Ordinal).ToArray();
    }

    private static bool ReceiptFilesPresent(RepositoryArtifactReceipt receipt)
    {
        // Performs the same presence and size test as IsReceiptIntactAsync but without hashing. An
        // empty file list fails.
        if(receipt.Files.Count==0)return false;
        try
        {
            foreach(var file in receipt.Files)
            {
                var path=Destination(receipt.InstallationPath,file.RelativePath);
                if(!File.Exists(path) || new FileInfo(path).Length!=file.SizeBytes)return false;
            }
            return true;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private async Task<RepositoryArtifactAcquisitionResult> AcquireAsync(ValidatedRepositorySnapshot snapshot,string packageId,string packageType,string? packageVersion,string manifestSha256,IReadOnlyList<ArtifactV1> artifacts,IReadOnlyList<string> entryPoints,IProgress<RepositoryArtifactAcquisitionProgress>? progress,CancellationToken ct)
    {
        if(artifacts.Count==0)return Fail(RepositoryArtifactAcquisitionError.InventoryFailure,"The installation has no artifacts.");
        // Every artifact is checked before anything is downloaded, so one bad entry fails the
        // install without network traffic.
        foreach(var candidate in artifacts)
        {
            // Requires an absolute https URI without user info. Each redirect is held to the same
            // SafeUri test.
            if(candidate.Distribution is null || !Uri.TryCreate(candidate.Distribution.DownloadUri,UriKind.Absolute,out var uri)||!SafeUri(uri))return Fail(RepositoryArtifactAcquisitionError.InvalidDownloadUri,"A signed artifact download URI is not a safe HTTPS URI.");
            // The delivery format is compared by its lower-cased ToString text, so only the values
            // file and zip pass.
            var delivery=candidate.Distribution.DeliveryFormat.ToString().ToLowerInvariant();
            if(delivery is not ("file" or "zip"))return Fail(RepositoryArtifactAcquisitionError.InvalidDownloadUri,"A signed artifact delivery format is unsupported.");
            // A hash must be exactly 64 hex digits in either case.
            if(candidate.SizeBytes<0 || !IsSha256(candidate.Sha256))return Fail(RepositoryArtifactAcquisitionError.InventoryFailure,"Signed artifact integrity metadata is invalid.");
        }

        // A per-call GUID keeps part-file and stage names unique, so concurrent acquisitions never
        // share files.
        var operation=Guid.NewGuid().ToString("N");
        var downloadDirectory=Path.Combine(_root,"downloads");
        var parts=new List<string>();
        var stagingRoot=Path.Combine(_root,"staging");
        string? stage=null;
        // Set only while a zip is being extracted, so an IOException can be reported as an
        // extraction failure rather than a promotion failure.
        var extracting=false;
        // Handler order matters. The private size and collision exceptions derive from
        // IOException, so they must be caught before the general IOException case. Cancellation
        // becomes a Cancelled result only when ct itself was cancelled; other cancellations
        // propagate. InvalidDataException, which path and identity checks also raise, maps to the
        // unsafe-archive error.
        try
        {
            Directory.CreateDirectory(downloadDirectory);
            Directory.CreateDirectory(stagingRoot);
            for(var artifactIndex=0;artifactIndex<artifacts.Count;artifactIndex++)
            {
                var artifact=artifacts[artifactIndex];
                var artifactLabel=artifactIndex==0?"primary":"supporting";
                // Each part path is recorded before its download starts, so the finally block
                // removes it whatever happens.
                var part=Path.Combine(downloadDirectory,$"{operation}.{artifactIndex}.part");
                parts.Add(part);
                // Each stage is reported twice: once as a colon-tagged event code and once as
                // display text.
                progress?.Report(new RepositoryArtifactAcquisitionProgress("ArtifactDownloadStarted:"+artifactLabel,0,artifact.SizeBytes));
                progress?.Report(new RepositoryArtifactAcquisitionProgress("Downloading "+artifactLabel,0,artifact.SizeBytes));
                await DownloadAsync(new Uri(artifact.Distribution.DownloadUri),part,artifact.SizeBytes,progress,ct).ConfigureAwait(false);
                var actualSize=new FileInfo(part).Length;
                // The download loop already rejects an oversize body; this check catches a short
                // one.
                if(actualSize!=artifact.SizeBytes)return Fail(RepositoryArtifactAcquisitionError.SizeMismatch,"Downloaded "+artifactLabel+" artifact size differs from the signed manifest.");
                progress?.Report(new RepositoryArtifactAcquisitionProgress("ArtifactDownloadCompleted:"+artifactLabel,actualSize,artifact.SizeBytes));
                progress?.Report(new RepositoryArtifactAcquisitionProgress("ArtifactHashVerificationStarted:"+artifactLabel,actualSize,artifact.SizeBytes));
                progress?.Report(new RepositoryArtifactAcquisitionProgress("Verifying "+artifactLabel,actualSize,artifact.SizeBytes));
                await using(var input=File.OpenRead(part))
                {
                    var actual=Convert.ToHexString(await _hashAsync(input,ct).ConfigureAwait(false)).ToLowerInvariant();
                    if(!string.Equals(actual,artifact.Sha256,StringComparison.OrdinalIgnoreCase))return Fail(RepositoryArtifactAcquisitionError.HashMismatch,"Downloaded "+artifactLabel+" artifact SHA-256 differs from the signed manifest.");
                    progress?.Report(new RepositoryArtifactAcquisitionProgress("ArtifactHashVerified:"+artifactLabel,actualSize,artifact.SizeBytes));
                }
            }

            // Staging starts only after every artifact has been verified.
            stage=Path.Combine(stagingRoot,operation);
            Directory.CreateDirectory(stage);
            var files=new List<RepositoryArtifactInstalledFile>();
            // names holds files and directories holds folders, both case-insensitive. They are
            // shared across all artifacts, so a later artifact cannot reuse a path an earlier one
            // placed.
            var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var priorUnpackedBytes=0L;
            for(var index=0;index<artifacts.Count;index++)
            {
                var artifact=artifacts[index];
                var delivery=artifact.Distribution.DeliveryFormat.ToString().ToLowerInvariant();
                var part=parts[index];
                if(delivery=="file")
                {
                    var fileName=SafeFileName(artifact.FileName);
                    if(fileName is null)return Fail(RepositoryArtifactAcquisitionError.InvalidDownloadUri,"The signed artifact filename is unsafe.");
                    RegisterPath(fileName,names,directories);
                    // The verified part is moved, not copied. Size and hash come from the manifest
                    // because they were just verified against it.
                    File.Move(part,Destination(stage,fileName));
                    files.Add(new RepositoryArtifactInstalledFile(fileName,artifact.SizeBytes,artifact.Sha256.ToLowerInvariant()));
                }
                else
                {
                    extracting=true;
                    progress?.Report(new RepositoryArtifactAcquisitionProgress(index==0?"Extracting primary":"Extracting supporting",artifact.SizeBytes,artifact.SizeBytes));
                    files.AddRange(await ExtractZipAsync(part,stage,names,directories,priorUnpackedBytes,ct).ConfigureAwait(false));
                    // The running total includes plain files staged earlier. For example, a
                    // 100-byte file artifact followed by a zip starts the zip's expansion count at
                    // 100.
                    priorUnpackedBytes=files.Sum(x=>x.SizeBytes);
                    extracting=false;
                }
            }
            foreach(var entry in entryPoints)
            {
                var relative=SafeRelativePath(entry);
                // An entry point must be a registered file, exist on disk and not be a reparse
                // point, so folders and links fail.
                if(relative is null || !names.Contains(relative) || !File.Exists(Destination(stage,relative)) || (File.GetAttributes(Destination(stage,relative)) & FileAttributes.ReparsePoint)!=0)
                    return Fail(RepositoryArtifactAcquisitionError.MissingEntryPoint,"A required runtime entry point is missing from the installed package.");
            }

            progress?.Report(new RepositoryArtifactAcquisitionProgress("ExtractionCompleted",priorUnpackedBytes,priorUnpackedBytes));
            var primary=artifacts[0];
            // For example, a runtime with id x and no version goes to runtimes/x/unversioned/
            // followed by the first 12 characters of the primary hash as written in the manifest.
            var final=FinalPath(packageType,packageId,packageVersion,primary.Sha256);
            // Existing targets are never overwritten. One is reused only if its receipt has the
            // same manifest hash and still verifies, and the fresh stage is then discarded by the
            // finally block.
            if(Directory.Exists(final))
            {
                var existing=await ReadReceiptAsync(final,ct).ConfigureAwait(false);
                if(existing is not null && existing.ManifestSha256.Equals(manifestSha256,StringComparison.OrdinalIgnoreCase) && await IsReceiptIntactAsync(existing,ct).ConfigureAwait(false))
                    return new(existing,null);
                return Fail(RepositoryArtifactAcquisitionError.InstallPromotionFailure,"The immutable install target already exists but is not valid.");
            }

            // Actual and expected values are equal because size and hash were verified above.
            // SourceUri keeps only scheme, host, port and path, dropping query, fragment and user
            // info.
            var receipt=new RepositoryArtifactReceipt
            {
                PackageId=packageId,PackageType=packageType,PackageVersion=packageVersion,CatalogRevision=snapshot.Catalog.Revision,ManifestSha256=manifestSha256,
                InstalledAtUtc=DateTimeOffset.UtcNow,Role=primary.Role,FileName=primary.FileName,ExpectedSha256=primary.Sha256.ToLowerInvariant(),ActualSha256=primary.Sha256.ToLowerInvariant(),
                ExpectedSizeBytes=primary.SizeBytes,ActualSizeBytes=primary.SizeBytes,DeliveryFormat=primary.Distribution.DeliveryFormat.ToString().ToLowerInvariant(),InstallationPath=final,
                SourceUri=new Uri(primary.Distribution.DownloadUri).GetComponents(UriComponents.Scheme|UriComponents.Host|UriComponents.Port|UriComponents.Path,UriFormat.UriEscaped),
                EntryPoints=entryPoints.ToArray(),Files=files,
                Artifacts=artifacts.Select((item,artifactIndex)=>new RepositoryInstalledArtifact(item.Role,item.FileName,item.SizeBytes,item.Sha256.ToLowerInvariant(),artifactIndex==0)).ToArray()
            };
            // The receipt is written inside the stage so it reaches the final path in the same
            // move. RegisterPath reserves its name, so no artifact can replace it.
            await File.WriteAllBytesAsync(Path.Combine(stage,"installed.json"),JsonSerializer.SerializeToUtf8Bytes(receipt,Json),ct).ConfigureAwait(false);
            progress?.Report(new RepositoryArtifactAcquisitionProgress("ReceiptPrepared",files.Sum(x=>x.SizeBytes),files.Sum(x=>x.SizeBytes)));
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // This is the last cancellation point: once the move succeeds the install is complete.
            ct.ThrowIfCancellationRequested();
            Directory.Move(stage,final);
            // Clearing stage stops the finally block from deleting the promoted directory.
            stage=null;
            progress?.Report(new RepositoryArtifactAcquisitionProgress("PromotionCompleted",files.Sum(x=>x.SizeBytes),files.Sum(x=>x.SizeBytes)));
            progress?.Report(new RepositoryArtifactAcquisitionProgress("Completed",artifacts.Sum(x=>x.SizeBytes),artifacts.Sum(x=>x.SizeBytes)));
            return new(receipt,null);
        }
        catch(OperationCanceledException) when (ct.IsCancellationRequested){return Fail(RepositoryArtifactAcquisitionError.Cancelled,"Artifact installation was cancelled.");}
        catch(HttpRequestException){return Fail(RepositoryArtifactAcquisitionError.NetworkFailure,"An artifact download failed.");}
        catch(ArtifactSizeMismatchException){return Fail(RepositoryArtifactAcquisitionError.SizeMismatch,"Downloaded artifact size differs from the signed manifest.");}
        catch(ArchiveCollisionException){return Fail(RepositoryArtifactAcquisitionError.UnsafeArchive,"Runtime archives contain colliding paths.");}
        catch(InvalidDataException){return Fail(RepositoryArtifactAcquisitionError.UnsafeArchive,"The artifact archive contains an unsafe entry.");}
        catch(IOException){return extracting?Fail(RepositoryArtifactAcquisitionError.ExtractionFailure,"The verified artifact archive could not be extracted safely."):Fail(RepositoryArtifactAcquisitionError.InstallPromotionFailure,"The artifact could not be installed safely.");}
        catch(UnauthorizedAccessException){return Fail(RepositoryArtifactAcquisitionError.InstallPromotionFailure,"The artifact could not be installed safely.");}
        finally
        {
            // Moved parts no longer exist, so this removes only leftovers. Cleanup errors are
            // swallowed so they cannot replace the returned result.
            foreach(var part in parts)
                try{if(File.Exists(part))File.Delete(part);}catch{}
            try{if(stage is not null&&Directory.Exists(stage))Directory.Delete(stage,true);}catch{}
        }
    }

    private async Task DownloadAsync(Uri initialUri,string part,long expected,IProgress<RepositoryArtifactAcquisitionProgress>? progress,CancellationToken ct)
    {
        var uri=initialUri;
        // Makes at most six requests, so up to five redirects can be followed. A sixth redirect
        // ends the loop and throws.
        for(var redirect=0;redirect<=5;redirect++)
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,uri);
            // Authorization is cleared on every request, redirect targets included.
            request.Headers.Authorization=null;
            using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
            var status=(int)response.StatusCode;
            if(status is >=300 and <400)
            {
                var location=response.Headers.Location??throw new HttpRequestException("Artifact redirect is invalid.");
                // A relative Location header resolves against the current URI.
                var next=location.IsAbsoluteUri?location:new Uri(uri,location);
                if(!SafeUri(next))throw new HttpRequestException("Unsafe artifact redirect.");
                uri=next;
                continue;
            }
            // Redirect problems and unsuccessful statuses raise HttpRequestException, which
            // AcquireAsync reports as a network failure.
            if(!response.IsSuccessStatusCode)throw new HttpRequestException("Artifact response failed.");
            await using var source=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // CreateNew turns an existing part file into an IOException instead of appending to it
            // or overwriting it.
            await using var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous|FileOptions.SequentialScan);
            var buffer=new byte[81920];var size=0L;
            while(true)
            {
                var read=await source.ReadAsync(buffer,ct).ConfigureAwait(false);
                if(read==0)break;
                size+=read;
                // Checked before writing, so no more than the expected byte count ever reaches
                // disk.
                if(size>expected)throw new ArtifactSizeMismatchException();
                await output.WriteAsync(buffer.AsMemory(0,read),ct).ConfigureAwait(false);
                progress?.Report(new RepositoryArtifactAcquisitionProgress("Downloading",size,expected));
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            return;
        }
        throw new HttpRequestException("Artifact redirect limit exceeded.");
    }
    /// <summary>
    /// Both types derive from IOException, so AcquireAsync must catch them ahead of its general
    /// IOException handler.
    /// </summary>
    private sealed class ArtifactSizeMismatchException:IOException;
    private sealed class ArchiveCollisionException:IOException;
    private static async Task<IReadOnlyList<RepositoryArtifactInstalledFile>> ExtractZipAsync(string archivePath,string root,HashSet<string> names,HashSet<string> directories,long priorUnpackedBytes,CancellationToken ct)
    {
        using var archive=ZipFile.OpenRead(archivePath);
        // Empty archives and archives above the entry limit are rejected before anything is
        // written.
        if(archive.Entries.Count>MaximumZipEntries || archive.Entries.Count==0)throw new InvalidDataException("Unsafe archive count.");
        var result=new List<RepositoryArtifactInstalledFile>();
        var total=priorUnpackedBytes;
        foreach(var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var relative=SafeRelativePath(entry.FullName);
            // One entry with an unusable name or a link-type mode fails the whole archive.
            if(relative is null||IsLink(entry))throw new InvalidDataException("Unsafe archive entry.");
            // A directory entry is recognised by its raw trailing slash. It only registers the
            // folder and writes nothing.
            if(entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                RegisterDirectory(relative,names,directories);
                continue;
            }
            RegisterPath(relative,names,directories);
            var target=Destination(root,relative);Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input=entry.Open();
            await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous|FileOptions.SequentialScan);
            // Each entry is hashed while it is copied, so the recorded hash covers exactly the
            // bytes written.
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[81920];var size=0L;
            while(true)
            {
                var read=await input.ReadAsync(buffer,ct).ConfigureAwait(false);
                if(read==0)break;
                size+=read;total+=read;
                if(total>MaximumZipUnpackedBytes)throw new InvalidDataException("Archive expansion limit.");
                hash.AppendData(buffer,0,read);
                await output.WriteAsync(buffer.AsMemory(0,read),ct).ConfigureAwait(false);
            }
            result.Add(new RepositoryArtifactInstalledFile(relative,size,Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()));
        }
        return result;
    }
    private static void RegisterPath(string relative,HashSet<string> files,HashSet<string> directories)
    {
        // installed.json at the stage root is reserved for the receipt.
        if(string.Equals(relative,"installed.json",StringComparison.OrdinalIgnoreCase))throw new ArchiveCollisionException();
        // A file cannot reuse a name already taken by a file or a folder, compared
        // case-insensitively.
        if(files.Contains(relative)||directories.Contains(relative))throw new ArchiveCollisionException();
        RegisterParents(relative,files,directories);
        if(!files.Add(relative))throw new ArchiveCollisionException();
    }
    private static void RegisterDirectory(string relative,HashSet<string> files,HashSet<string> directories)
    {
        if(files.Contains(relative))throw new ArchiveCollisionException();
        // A folder may repeat only with identical casing. TryGetValue returns the stored spelling
        // for the ordinal comparison.
        if(directories.TryGetValue(relative,out var existing)&&!string.Equals(existing,relative,StringComparison.Ordinal))throw new ArchiveCollisionException();
        RegisterParents(relative,files,directories);
        directories.Add(relative);
    }
    private static void RegisterParents(string relative,HashSet<string> files,HashSet<string> directories)
    {
        // Walks every prefix ending at a '/'. For example, a/b/c.txt registers a and a/b, and
        // fails if either is already a file or was registered with different casing, such as Bin
        // after bin.
        for(var separator=relative.IndexOf('/');separator>=0;separator=relative.IndexOf('/',separator+1))
        {
            var parent=relative[..separator];
            if(files.Contains(parent))throw new ArchiveCollisionException();
            if(directories.TryGetValue(parent,out var existing)&&!string.Equals(existing,parent,StringComparison.Ordinal))throw new ArchiveCollisionException();
            directories.Add(parent);
        }
    }
    /// <summary>
    /// Hashes the canonical serialization so the value does not depend on formatting. Receipts
    /// store it, and reuse of an existing install compares against it.
    /// </summary>
    private static string CanonicalSha256<T>(T manifest)=>Convert.ToHexString(SHA256.HashData(CanonicalJson.SerializeToUtf8Bytes(manifest))).ToLowerInvariant();
    private string FinalPath(string type,string id,string? version,string hash)=>Path.Combine(_root,type=="runtime"?"runtimes":"models",SafeSegment(id),SafeSegment(version??"unversioned"),hash[..12]);
    private static string SafeSegment(string value){if(!SafeFileNamePolicy.IsSafeSegment(value))throw new InvalidDataException("Unsafe package identity.");return value;}
    /// <summary>
    /// A file name must equal its own Path.GetFileName, so any separator rejects it. It must then
    /// pass the relative-path rules.
    /// </summary>
    private static string? SafeFileName(string value)=>!string.IsNullOrWhiteSpace(value)&&Path.GetFileName(value)==value ? SafeRelativePath(value) : null;
    private static string? SafeRelativePath(string? value)
    {
        // Rejects empty, rooted, double-backslash-prefixed and absolute-URI values.
        if(string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.StartsWith("\\\\",StringComparison.Ordinal) || Uri.TryCreate(value,UriKind.Absolute,out _))return null;
        // For example, lib\x.dll becomes lib/x.dll. One trailing slash is then dropped so a
        // directory entry maps to its folder name.
        var path=value.Replace('\\','/');
        if(path.EndsWith('/'))path=path[..^1];
        // Every segment produced by the split must pass the segment policy.
        if(path.Length==0 || path.StartsWith('/') || path.Split('/').Any(x=>!SafeFileNamePolicy.IsSafeSegment(x)))return null;
        return path;
    }
    private static string Destination(string root,string relative)
    {
        // GetFullPath collapses dot segments before the prefix test.
        var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        // The appended separator stops a sibling such as root2 from matching root.
        var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path escapes root.");
        return full;
    }
    /// <summary>
    /// Takes the mode from the upper 16 bits of the external attributes. Only zero or the two
    /// listed values pass, and bit 1024 of the attributes must be clear.
    /// </summary>
    private static bool IsLink(ZipArchiveEntry entry){var mode=(entry.ExternalAttributes>>16)&0xF000;return !(mode is 0 or 0x4000 or 0x8000) || (entry.ExternalAttributes&1024)!=0;}
    private static bool SafeUri(Uri uri)=>uri.Scheme==Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && uri.IsAbsoluteUri;
    private static bool IsSha256(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    /// <summary>
    /// A failure carries no receipt, and a success carries no error.
    /// </summary>
    private static RepositoryArtifactAcquisitionResult Fail(RepositoryArtifactAcquisitionError code,string message)=>new(null,new(code,message));

    private static async Task<RepositoryArtifactReceipt?> ReadReceiptAsync(string install,CancellationToken ct)
    {
        try
        {
            var path=Path.Combine(install,"installed.json");
            var receipt=File.Exists(path) ? JsonSerializer.Deserialize<RepositoryArtifactReceipt>(await File.ReadAllBytesAsync(path,ct),Json) : null;
            // A receipt counts only if its recorded path resolves to the folder it was read from,
            // so a copied or moved receipt is ignored.
            return receipt is not null && string.Equals(Path.GetFullPath(receipt.InstallationPath),Path.GetFullPath(install),StringComparison.OrdinalIgnoreCase) ? receipt : null;
        }
        catch
        {
            // Any exception, including a parse failure, yields null.
            return null;
        }
    }
}

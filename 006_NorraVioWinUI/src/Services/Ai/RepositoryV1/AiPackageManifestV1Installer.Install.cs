/*
 * Installs or repairs a package from a zip archive, read from memory or from disk. It checks the
 * manifest's signature and parses it, requires the archive entries to match the files the manifest
 * declares, and then streams the needed files into a sibling staging folder while hashing them.
 * After payload verification, it swaps the staging folder into the install root. An existing root
 * is moved to a backup first and moved back if the swap does not finish. Every failure returns
 * only an error code and a fixed message.
 */
using System.IO.Compression; using System.Security.Cryptography; using NorraVio.WinUI.Models.Ai.RepositoryV1;
namespace NorraVio.WinUI.Services.Ai.RepositoryV1;
/// <summary>
/// The manifest is limited to 2,097,152 bytes and the archive to 100,000 entries.
/// </summary>
public sealed class AiPackageManifestV1Installer:IAiPackageManifestV1Installer{IAiPackageManifestV1Reader manifestReader; IAiPackageManifestV1IntegrityVerifier integrityVerifier; const long MaximumManifestBytes=2097152; const int MaximumArchiveEntries=100000;
public AiPackageManifestV1Installer(IAiPackageManifestV1Reader reader,IAiPackageManifestV1IntegrityVerifier integrity){manifestReader=reader;integrityVerifier=integrity;}
public async Task<AiPackageManifestV1InstallResult> InstallAsync(AiPackageManifestV1InstallRequest request,CancellationToken cancellationToken=default){
// ArchiveData wins over ArchivePath when both are set, and the memory stream over it is not
// writable.
try{ var z=request.ArchiveData is not null?new ZipArchive(new MemoryStream(request.ArchiveData,false),ZipArchiveMode.Read,false):ZipFile.OpenRead(request.ArchivePath!);
// Entries are keyed by their unchanged name with ordinal comparison, so one unsafe or repeated
// name rejects the whole archive before anything is extracted.
using(z){ var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.Ordinal); if(z.Entries.Count>MaximumArchiveEntries)return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package."); foreach(var e in z.Entries){var p=Normalize(e.FullName); if(p is null||entries.ContainsKey(p))return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package."); entries[p]=e;}
// The manifest is looked up by its exact root name, and its stated length is checked before it is
// buffered.
var manifestEntry=z.GetEntry("package.json"); if(manifestEntry is null||manifestEntry.Length>MaximumManifestBytes)return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package.");
var mf=new MemoryStream(); using(var ms=manifestEntry.Open())await ms.CopyToAsync(mf,cancellationToken).ConfigureAwait(false); var manifestBytes=mf.ToArray();
// The signature covers the raw manifest bytes and is checked before those bytes are parsed.
var signatureFailure=integrityVerifier.VerifyManifestSignature(manifestBytes,request.DetachedManifestSignature,request.SigningKeyId,request.SigningAlgorithm); if(signatureFailure is not null)return Fail(signatureFailure.Code,signatureFailure.SafeMessage);
var t=manifestReader.Read(manifestBytes); if(!t.Success)return Fail(t.Failure!.Code,t.Failure.SafeMessage);
var declared=new Dictionary<string,AiPackageFileV1>(StringComparer.Ordinal); foreach(var raw in t.Value!.Files){var p=Normalize(raw.Path); if(p is null||declared.ContainsKey(p))return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package."); declared[p]=raw;}
// RepairRuntime takes only declared files under "runtimes/" and RepairModel only those under
// "models/". Any other action takes every declared file except package.json. For example, with
// RepairModel and the declared files "models/a.bin" and "runtimes/x.dll", only "models/a.bin" is
// needed.
var need=request.Action==AiPackageManifestV1Action.RepairRuntime?declared.Keys.Where(k=>k.StartsWith("runtimes/",StringComparison.Ordinal)):request.Action==AiPackageManifestV1Action.RepairModel?declared.Keys.Where(k=>k.StartsWith("models/",StringComparison.Ordinal)):declared.Keys.Where(k=>!string.Equals(k,"package.json",StringComparison.OrdinalIgnoreCase));
// Each needed file must be present in the archive, and the archive may hold nothing besides
// declared files, package.json and signature.ed25519.
if(need.Any(k=>!entries.ContainsKey(k))||entries.Keys.Any(k=>!declared.ContainsKey(k)&&!string.Equals(k,"package.json",StringComparison.OrdinalIgnoreCase)&&!string.Equals(k,"signature.ed25519",StringComparison.OrdinalIgnoreCase)))return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package.");
// The staging and backup folders get random names beside the install root. A staging path that
// resolves inside the root is refused.
var root=Path.GetFullPath(request.InstallRoot); var old=Directory.Exists(request.InstallRoot); var staging=Path.Combine(Path.GetDirectoryName(request.InstallRoot)!,".package-stage-"+Guid.NewGuid().ToString("N")); var backup=Path.Combine(Path.GetDirectoryName(request.InstallRoot)!,".package-backup-"+Guid.NewGuid().ToString("N")); if(Path.GetFullPath(staging).StartsWith(root,StringComparison.OrdinalIgnoreCase))return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package."); var committed=false; Directory.CreateDirectory(staging); try{
// Each file is hashed and counted while it is copied. A SHA-256 hex mismatch, compared
// case-insensitively, or a byte count different from SizeBytes fails the install, and the finally
// block then deletes the staging folder.
foreach(var k in need){using var s=entries[k].Open(); var p=Path.Combine(staging,k.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(p)!); using var f=File.Create(p); using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer=new byte[81920]; long count=0; while(true){var read=await s.ReadAsync(buffer,cancellationToken).ConfigureAwait(false); if(read==0)break; count+=read; h.AppendData(buffer,0,read); await f.WriteAsync(buffer.AsMemory(0,read),cancellationToken).ConfigureAwait(false);} var actual=Convert.ToHexString(h.GetHashAndReset()); if(!string.Equals(actual,declared[k].Sha256,StringComparison.OrdinalIgnoreCase))return Fail(AiPackageManifestV1Error.PayloadHashMismatch,"The package failed local integrity verification."); if(count!=declared[k].SizeBytes)return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package.");}
// The verifier gets a copy of the manifest whose file list is cut down to the extracted paths,
// matched on the raw Path strings.
var needed=need.ToHashSet(StringComparer.Ordinal); var payload=await integrityVerifier.VerifyPayloadAsync(t.Value with{Files=t.Value.Files.Where(x=>needed.Contains(x.Path)).ToList()},staging,request.ExpectedPackageId,request.ExpectedPackageVersion,cancellationToken).ConfigureAwait(false); if(payload is not null)return Fail(payload.Code,payload.SafeMessage);
// committed becomes true only after staging has been moved into the install root, so the finally
// block restores the backup for any earlier failure.
File.WriteAllBytes(Path.Combine(staging,"installed-package.json"),manifestBytes); if(old&&request.Action==AiPackageManifestV1Action.Install)return Fail(AiPackageManifestV1Error.UnsafePath,"Install action requires a new package path."); if(old)Directory.Move(request.InstallRoot,backup); Directory.Move(staging,request.InstallRoot); committed=true; if(old&&Directory.Exists(backup))Directory.Delete(backup,true); return new(t.Value,null,null);}
catch(IOException){return Fail(AiPackageManifestV1Error.UnsafePath,"The requested package path is incomplete, rooted, relative or traverses outside the package.");}finally{ if(Directory.Exists(staging))Directory.Delete(staging,true); if(!committed&&old&&!Directory.Exists(request.InstallRoot)&&Directory.Exists(backup))Directory.Move(backup,request.InstallRoot);}}}
catch(IOException){return Fail(AiPackageManifestV1Error.PayloadHashMismatch,"The package failed local integrity verification.");}}
/// <summary>
/// A path that passes is returned unchanged. Blank names, directory entries ending in '/',
/// backslashes and unsafe paths give null.
/// </summary>
static string? Normalize(string path){if(string.IsNullOrWhiteSpace(path)||path.EndsWith('/')||path.Contains('\\')||!AiPackageManifestV1Path.IsSafe(path))return null;return path;}
static AiPackageManifestV1InstallResult Fail(AiPackageManifestV1Error code,string message)=>new(null,null,new(code,message));}
/// <summary>
/// Rooted paths, absolute URIs and any empty, "." or ".." segment are rejected. For example, "a//b"
/// splits into "a", "" and "b" and fails.
/// </summary>
static class AiPackageManifestV1Path{public static bool IsSafe(string path){if(Path.IsPathRooted(path)||Uri.TryCreate(path,UriKind.Absolute,out _))return false;return path.Split('/').All(p=>p.Length>0&&p!="."&&p!="..");}}

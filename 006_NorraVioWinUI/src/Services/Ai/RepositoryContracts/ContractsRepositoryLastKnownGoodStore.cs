/*
 * Keeps a last-known-good bundle of contract files on disk. Each revision lives in its own
 * directory under root/lkg/revisions, and root/lkg/active.json names the current one. CommitAsync
 * builds a bundle in a staging directory, moves it into place, then swaps the pointer file.
 * ReadActiveMetadataAsync follows the pointer and checks the bundle's metadata against it.
 * LoadAsync then reads the index and every file it lists. On the read paths, IO, access and JSON
 * failures return null rather than throwing.
 */
using System.Text.Json;
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsRepositoryLkgMetadata(long Revision, string CanonicalCatalogSha256, string BundleDirectory, DateTimeOffset CommittedAtUtc);

public sealed class ContractsRepositoryLastKnownGoodStore : IContractsRepositoryLastKnownGoodStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    public ContractsRepositoryLastKnownGoodStore(string root) { _root = Path.GetFullPath(root); }
    public async Task<ContractsRepositoryLkgMetadata?> ReadActiveMetadataAsync(CancellationToken ct)
    {
        try
        {
            var p = Path.Combine(_root, "lkg", "active.json");
            if(!File.Exists(p)) return null;
            var pointer = JsonSerializer.Deserialize<Pointer>(await File.ReadAllBytesAsync(p, ct), Json);
            if(pointer is null || !SafeName(pointer.BundleDirectory)) return null;
            var metadataPath = Path.Combine(Bundle(pointer.BundleDirectory), "metadata.json");
            if(!File.Exists(metadataPath)) return null;
            // Metadata is accepted only if its BundleDirectory matches the pointer, the revision
            // is not negative and the hash has 64 characters (the hex length of SHA-256).
            return JsonSerializer.Deserialize<ContractsRepositoryLkgMetadata>(await File.ReadAllBytesAsync(metadataPath, ct), Json) is { } m && m.BundleDirectory == pointer.BundleDirectory && m.Revision >= 0 && m.CanonicalCatalogSha256.Length == 64 ? m : null;
        }
        catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public async Task<(ContractsRepositoryLkgMetadata Metadata, ContractsRepositoryLkgBytes Bytes)?> LoadAsync(CancellationToken ct)
    {
        // The bundle name is checked again before Bundle turns it into a path.
        var metadata = await ReadActiveMetadataAsync(ct).ConfigureAwait(false); if(metadata is null || !SafeName(metadata.BundleDirectory)) return null;
        try
        {
            var d = Bundle(metadata.BundleDirectory);
            // Required throws IOException for any missing file, and the filter below catches it,
            // so an incomplete bundle yields null instead of partial bytes.
            var index = JsonSerializer.Deserialize<Index>(await Required(d, "index.json", ct), Json); if(index is null) return null;
            var models = await ReadAll(d, "models", index.Models, ct);
            var runtimes = await ReadAll(d, "runtimes", index.Runtimes, ct);
            return (metadata, new(await Required(d,"catalog.json",ct), await Required(d,"signature.json",ct), models, runtimes, await Required(d,"model-selection.json",ct), await Required(d,"prompt-instructors.json",ct)));
        }
        catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public async Task CommitAsync(ContractsRepositoryLkgMetadata metadata,ContractsRepositoryLkgBytes bytes,CancellationToken ct)
    {
        // For revision 42 and a hash beginning "abcdef012345", the name is
        // "r00000000000000000042-abcdef012345". D20 zero-padding makes names sort by revision. A
        // hash shorter than 12 characters makes the range slice throw.
        var name = $"r{metadata.Revision:D20}-{metadata.CanonicalCatalogSha256[..12]}"; var final=Bundle(name); Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // A bundle that already exists under this name is reused as is, and only the pointer is
        // rewritten.
        if(!Directory.Exists(final))
        {
            // Staging sits beside the final directory, with a dot prefix and a GUID, so parallel
            // commits don't collide.
            var stage = Bundle($".{name}.{Guid.NewGuid():N}.staging"); Directory.CreateDirectory(stage);
            try
            {
                await Write(stage,"catalog.json",bytes.Catalog,ct); await Write(stage,"signature.json",bytes.Signature,ct); await Write(stage,"model-selection.json",bytes.ModelSelection,ct); await Write(stage,"prompt-instructors.json",bytes.PromptInstructors,ct);
                await WriteAll(stage,"models",bytes.Models,ct); await WriteAll(stage,"runtimes",bytes.Runtimes,ct);
                await Write(stage,"index.json",JsonSerializer.SerializeToUtf8Bytes(new Index(bytes.Models.Keys.Order().ToArray(),bytes.Runtimes.Keys.Order().ToArray()),Json),ct);
                // BundleDirectory is overwritten with the computed name, so the equality check in
                // ReadActiveMetadataAsync holds for this bundle.
                await Write(stage,"metadata.json",JsonSerializer.SerializeToUtf8Bytes(metadata with{BundleDirectory=name},Json),ct);
                // The move happens only after every file is written, so the final directory never
                // appears half-filled.
                Directory.Move(stage,final);
            }
            catch { if(Directory.Exists(stage)) Directory.Delete(stage,true); throw; }
        }
        // The pointer is written to a uniquely named temp file first. File.Move with overwrite
        // then replaces active.json, so readers see either the old pointer or the new one.
        var active=Path.Combine(_root,"lkg","active.json"); Directory.CreateDirectory(Path.GetDirectoryName(active)!); var temp=active+"."+Guid.NewGuid().ToString("N")+".tmp";
        await File.WriteAllBytesAsync(temp,JsonSerializer.SerializeToUtf8Bytes(new Pointer(name),Json),ct); File.Move(temp,active,true);
    }
    /// <summary>
    /// The resolved path must stay under the revisions directory (case-insensitive prefix),
    /// otherwise IOException is thrown.
    /// </summary>
    private string Bundle(string name){ var p=Path.GetFullPath(Path.Combine(_root,"lkg","revisions",name)); string b=Path.GetFullPath(Path.Combine(_root,"lkg","revisions"))+Path.DirectorySeparatorChar; if(!p.StartsWith(b,StringComparison.OrdinalIgnoreCase)) throw new IOException(); return p; }
    /// <summary>
    /// Invalid file-name characters include path separators, so together with the ".." check a name
    /// can't address another directory.
    /// </summary>
    private static bool SafeName(string? x)=>!string.IsNullOrWhiteSpace(x)&&x.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!x.Contains("..",StringComparison.Ordinal);
    private static async Task<byte[]> Required(string d,string n,CancellationToken ct){var p=Path.Combine(d,n);return File.Exists(p)?await File.ReadAllBytesAsync(p,ct):throw new IOException("Incomplete LKG.");}
    private static Task Write(string d,string n,byte[] b,CancellationToken ct)=>File.WriteAllBytesAsync(Path.Combine(d,n),b,ct);
    /// <summary>
    /// Ids from the index are validated before use, and each id maps to folder/id.json.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string,byte[]>> ReadAll(string d,string folder,IEnumerable<string> ids,CancellationToken ct){var r=new Dictionary<string,byte[]>(StringComparer.Ordinal);foreach(var id in ids){if(!SafeName(id))throw new IOException();r.Add(id,await Required(Path.Combine(d,folder),id+".json",ct));}return r;}
    private static async Task WriteAll(string d,string folder,IReadOnlyDictionary<string,byte[]> values,CancellationToken ct){var p=Path.Combine(d,folder);Directory.CreateDirectory(p);foreach(var (id,value) in values){if(!SafeName(id))throw new IOException();await Write(p,id+".json",value,ct);}}
    private sealed record Pointer(string BundleDirectory);
    private sealed record Index(string[] Models,string[] Runtimes);
}

using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Decide dove archiviare una risorsa importata.
/// </summary>
public interface IImportedResourceStorageRouter
{
    /// <summary>
    /// Picks the storage target for a resource.
    /// </summary>
    ImportedResourceStorageTarget GetStorageTarget(ImportedResource resource);
}

using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Definisce l'interfaccia per un servizio di importazione risorse.
/// </summary>
public interface IResourceImportService
{
    /// <summary>
    /// Imports the resource described by the request and returns the imported resource.
    /// </summary>
    Task<ImportedResource> ImportAsync(
        ImportedResourceRequest request,
        CancellationToken cancellationToken = default);
}

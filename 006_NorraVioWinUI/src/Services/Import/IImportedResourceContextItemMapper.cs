using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Converte una risorsa importata in un item di contesto.
/// </summary>
public interface IImportedResourceContextItemMapper
{
    /// <summary>
    /// Builds a context item for the given add target.
    /// </summary>
    ContextItem Map(
        ImportedResource resource,
        ContextAddTarget target);
}

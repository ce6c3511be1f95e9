/*
 * One synchronous call maps an imported resource and its import request to a projection result.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IImportedActivityMaterialProjectionService
{
    ImportedActivityMaterialProjectionResult ProjectIfDetected(
        ImportedResource resource,
        ImportedResourceRequest request);
}

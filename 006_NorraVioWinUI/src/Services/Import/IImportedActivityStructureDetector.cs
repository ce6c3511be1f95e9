/*
 * Synchronously inspects one imported resource and returns a structure detection result.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IImportedActivityStructureDetector
{
    ImportedActivityStructureDetectionResult Detect(ImportedResource resource);
}

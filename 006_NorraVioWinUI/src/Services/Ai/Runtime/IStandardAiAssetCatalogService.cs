/*
 * Lists the standard AI asset definitions and also looks up a single definition by its id.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IStandardAiAssetCatalogService
{
    IReadOnlyList<StandardAiAssetDefinition> GetDefinitions();

    StandardAiAssetDefinition GetDefinition(StandardAiAssetId id);
}

/*
 * Returns either all asset manifest entries or a single entry looked up by standard asset id.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiAssetManifestService
{
    IReadOnlyList<AiAssetManifestEntry> GetManifestEntries();
    AiAssetManifestEntry GetManifestEntry(StandardAiAssetId assetId);
}

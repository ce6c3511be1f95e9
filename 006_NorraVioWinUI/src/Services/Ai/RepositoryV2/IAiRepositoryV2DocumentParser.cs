/*
 * Parses raw bytes into the three V2 document kinds, each wrapped in a V2 result: catalog, channel
 * snapshot and package manifest.
 */
using System;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryV2DocumentParser
{
    AiRepositoryV2Result<AiRepositoryCatalogV2> ParseCatalog(ReadOnlyMemory<byte> bytes);
    AiRepositoryV2Result<AiChannelSnapshotV2> ParseSnapshot(ReadOnlyMemory<byte> bytes);
    AiRepositoryV2Result<AiArtifactPackageManifestV2> ParsePackageManifest(ReadOnlyMemory<byte> bytes);
}

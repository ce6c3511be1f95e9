/*
 * Merges a catalog with its stable and beta channel snapshots into one normalized catalog,
 * carrying the catalog hash, mode, validation time and signing key id.
 */
using System;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryV2Merger
{
    AiRepositoryV2Result<NormalizedAiCatalog> Merge(
        AiRepositoryCatalogV2 catalog,
        string catalogHash,
        AiChannelSnapshotV2 stable,
        AiChannelSnapshotV2 beta,
        AiRepositoryMode mode,
        DateTimeOffset validatedAtUtc,
        string signingKeyId);
}

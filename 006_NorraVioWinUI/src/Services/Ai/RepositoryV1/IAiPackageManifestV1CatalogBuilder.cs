/*
 * Builds one V1 manifest catalog synchronously from any sequence of catalog candidates.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiPackageManifestV1CatalogBuilder
{
    AiPackageManifestV1Catalog Build(IEnumerable<AiPackageManifestV1CatalogCandidate> candidates);
}

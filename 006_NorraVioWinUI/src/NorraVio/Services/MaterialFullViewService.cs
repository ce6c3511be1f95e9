/*
 * Builds the full view of one material: the material record, its chunks and the ids of artifacts
 * that link to it as a Material source. A missing material throws InvalidOperationException before
 * chunks or links are read. The link list is reduced to distinct artifact ids, keeping the order
 * in which they first appear.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class MaterialFullViewService
{
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialChunkRepository _materialChunkRepository;
    private readonly ArtifactSourceLinkRepository _artifactSourceLinkRepository;

    public MaterialFullViewService(
        MaterialRepository materialRepository,
        MaterialChunkRepository materialChunkRepository,
        ArtifactSourceLinkRepository artifactSourceLinkRepository)
    {
        _materialRepository = materialRepository;
        _materialChunkRepository = materialChunkRepository;
        _artifactSourceLinkRepository = artifactSourceLinkRepository;
    }

    public MaterialFullView Get(string materialId)
    {
        Material? material = _materialRepository.GetById(materialId);
        if (material is null)
        {
            throw new InvalidOperationException($"Material not found: {materialId}");
        }

        var chunks = _materialChunkRepository.GetByMaterial(materialId);
        var sourceLinks = _artifactSourceLinkRepository
            .GetBySource(ArtifactSourceType.Material, materialId);

        var linkedArtifactIds = new List<string>();
        // Deduplication ignores case while keeping the first spelling seen; for example, links to
        // "A1", "a1" and "B2" yield ["A1", "B2"].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var link in sourceLinks)
        {
            if (seen.Add(link.ArtifactId))
            {
                linkedArtifactIds.Add(link.ArtifactId);
            }
        }

        return new MaterialFullView
        {
            Material = material,
            Chunks = chunks,
            LinkedArtifactIds = linkedArtifactIds
        };
    }
}

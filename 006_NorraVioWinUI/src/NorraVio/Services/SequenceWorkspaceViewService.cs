/*
 * Builds a sequence workspace view: the sequence, its artifacts, and one merged material list.
 * Materials come first from the sequence's classroom and then from the Material-type source links
 * of each artifact. Ids are deduplicated case-insensitively, so each material appears once, in
 * first-seen order. A missing sequence throws InvalidOperationException.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class SequenceWorkspaceViewService
{
    private readonly SequenceRepository _sequenceRepository;
    private readonly ArtifactRepository _artifactRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly ArtifactSourceLinkRepository _artifactSourceLinkRepository;

    public SequenceWorkspaceViewService(
        SequenceRepository sequenceRepository,
        ArtifactRepository artifactRepository,
        MaterialRepository materialRepository,
        ArtifactSourceLinkRepository artifactSourceLinkRepository)
    {
        _sequenceRepository = sequenceRepository;
        _artifactRepository = artifactRepository;
        _materialRepository = materialRepository;
        _artifactSourceLinkRepository = artifactSourceLinkRepository;
    }

    public SequenceWorkspaceView Get(
        string sequenceId,
        bool includeArchived = false)
    {
        Sequence? sequence = _sequenceRepository.GetById(sequenceId);
        if (sequence is null)
        {
            throw new InvalidOperationException($"Sequence not found: {sequenceId}");
        }

        var artifacts = _artifactRepository.GetBySequence(sequenceId, includeArchived);
        var directMaterials = new List<Material>();
        var seenMaterialIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Direct classroom materials: sequence -> classroom -> materials
        if (!string.IsNullOrWhiteSpace(sequence.ClassroomId))
        {
            // includeArchived reaches this classroom query, while the link-based lookups below
            // call GetById with no such flag.
            var classroomMaterials = _materialRepository
                .GetByClassroom(sequence.ClassroomId, includeArchived);

            foreach (var material in classroomMaterials)
            {
                if (seenMaterialIds.Add(material.Id))
                {
                    directMaterials.Add(material);
                }
            }
        }

        // Also include materials linked directly to sequence artifacts
        foreach (var artifact in artifacts)
        {
            // One link query runs per artifact and one material lookup per Material link, so the
            // cost grows with artifacts times links.
            var links = _artifactSourceLinkRepository.GetByArtifact(artifact.Id);

            foreach (var link in links)
            {
                if (link.SourceType != ArtifactSourceType.Material)
                {
                    continue;
                }

                var material = _materialRepository.GetById(link.SourceId);
                // Links to a material that no longer resolves are skipped silently, and a material
                // already taken from the classroom is not added twice.
                if (material is not null && seenMaterialIds.Add(material.Id))
                {
                    directMaterials.Add(material);
                }
            }
        }

        return new SequenceWorkspaceView
        {
            Sequence = sequence,
            Artifacts = artifacts,
            Materials = directMaterials
        };
    }
}

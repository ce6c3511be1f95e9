/*
 * Builds a classroom workspace view from the classroom record plus its sequences, artifacts and
 * materials. The classroom is looked up first, and a missing id throws InvalidOperationException.
 * The same includeArchived flag is passed to all three list queries.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class ClassroomWorkspaceViewService
{
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly ArtifactRepository _artifactRepository;
    private readonly MaterialRepository _materialRepository;

    public ClassroomWorkspaceViewService(
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        ArtifactRepository artifactRepository,
        MaterialRepository materialRepository)
    {
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _artifactRepository = artifactRepository;
        _materialRepository = materialRepository;
    }

    public ClassroomWorkspaceView Get(
        string classroomId,
        bool includeArchived = false)
    {
        Classroom? classroom = _classroomRepository.GetById(classroomId);
        if (classroom is null)
        {
            throw new InvalidOperationException($"Classroom not found: {classroomId}");
        }

        // The lists are queried only after the classroom is confirmed to exist, so a bad id costs
        // a single lookup.
        return new ClassroomWorkspaceView
        {
            Classroom = classroom,
            Sequences = _sequenceRepository.GetByClassroom(classroomId, includeArchived),
            Artifacts = _artifactRepository.GetByClassroom(classroomId, includeArchived),
            Materials = _materialRepository.GetByClassroom(classroomId, includeArchived)
        };
    }
}

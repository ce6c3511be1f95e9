/*
 * Builds the home screen for a user profile: a last classroom, a last sequence, and up to
 * recentLimit artifacts and materials from that classroom. Ids stored on the profile are
 * preferred. The fallbacks are the first classroom returned for the user and then the first
 * sequence returned for that classroom. A missing profile throws InvalidOperationException.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class WorkspaceHomeService
{
    private readonly UserProfileRepository _userProfileRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly ArtifactRepository _artifactRepository;
    private readonly MaterialRepository _materialRepository;

    public WorkspaceHomeService(
        UserProfileRepository userProfileRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        ArtifactRepository artifactRepository,
        MaterialRepository materialRepository)
    {
        _userProfileRepository = userProfileRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _artifactRepository = artifactRepository;
        _materialRepository = materialRepository;
    }

    public WorkspaceHomeView Get(
        string userProfileId,
        int recentLimit = 5)
    {
        UserProfile? profile = _userProfileRepository.GetById(userProfileId);
        if (profile is null)
        {
            throw new InvalidOperationException($"User profile not found: {userProfileId}");
        }

        Classroom? lastClassroom = null;
        Sequence? lastSequence = null;

        if (!string.IsNullOrWhiteSpace(profile.LastClassroomId))
        {
            // A stale LastClassroomId that no longer resolves falls through to the fallback below
            // instead of failing.
            lastClassroom = _classroomRepository.GetById(profile.LastClassroomId);
        }

        if (lastClassroom is null)
        {
            var userClassrooms = _classroomRepository.GetByUser(userProfileId, false);
            if (userClassrooms.Count > 0)
            {
                lastClassroom = userClassrooms[0];
            }
        }

        // The stored sequence is used even if it belongs to a classroom other than lastClassroom.
        // A sequence is picked from lastClassroom only when the stored one is absent.
        if (!string.IsNullOrWhiteSpace(profile.LastSequenceId))
        {
            lastSequence = _sequenceRepository.GetById(profile.LastSequenceId);
        }

        // With no classroom, the sequence stays null unless the profile's own LastSequenceId
        // resolved.
        if (lastSequence is null && lastClassroom is not null)
        {
            var sequences = _sequenceRepository.GetByClassroom(lastClassroom.Id, false);
            if (sequences.Count > 0)
            {
                lastSequence = sequences[0];
            }
        }

        var recentArtifacts = new List<Artifact>();
        var recentMaterials = new List<Material>();

        // Example: with recentLimit 5, 8 artifacts and 2 materials give 5 artifacts and 2
        // materials. A limit of 0 or below gives empty lists, and so does having no classroom.
        if (lastClassroom is not null)
        {
            var artifacts = _artifactRepository.GetByClassroom(lastClassroom.Id, false);
            recentArtifacts = artifacts.Take(recentLimit).ToList();

            var materials = _materialRepository.GetByClassroom(lastClassroom.Id, false);
            recentMaterials = materials.Take(recentLimit).ToList();
        }

        return new WorkspaceHomeView
        {
            LastClassroom = lastClassroom,
            LastSequence = lastSequence,
            RecentArtifacts = recentArtifacts,
            RecentMaterials = recentMaterials
        };
    }
}

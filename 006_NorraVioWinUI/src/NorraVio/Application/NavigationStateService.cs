/*
 * Keeps one mutable selection of subject, classroom, sequence, artifact and material ids, and each
 * setter returns a fresh snapshot of it. Clearing a higher level cascades downward: a null
 * classroom clears sequence, artifact and material, while a null sequence clears only the
 * artifact.
 */
using NorraVio.ReadModels;

namespace NorraVio.Application;

public sealed class NavigationStateService
{
    /// <summary>
    /// Never handed out directly; GetState builds a new object, so edits to a returned snapshot do
    /// not change this state.
    /// </summary>
    private readonly NavigationState _state = new();

    public NavigationState GetState()
    {
        return new NavigationState
        {
            CurrentSubjectId = _state.CurrentSubjectId,
            CurrentClassroomId = _state.CurrentClassroomId,
            CurrentSequenceId = _state.CurrentSequenceId,
            CurrentArtifactId = _state.CurrentArtifactId,
            CurrentMaterialId = _state.CurrentMaterialId
        };
    }

    public NavigationState SetCurrentSubject(string? subjectId)
    {
        _state.CurrentSubjectId = subjectId;
        return GetState();
    }

    public NavigationState SetCurrentClassroom(string? classroomId)
    {
        // Setting a non-null classroom keeps the existing sequence, artifact and material ids,
        // even if they were chosen under another classroom.
        _state.CurrentClassroomId = classroomId;

        // When the classroom is cleared, clear lower-level selections
        if (classroomId is null)
        {
            _state.CurrentSequenceId = null;
            _state.CurrentArtifactId = null;
            _state.CurrentMaterialId = null;
        }

        return GetState();
    }

    public NavigationState SetCurrentSequence(string? sequenceId)
    {
        _state.CurrentSequenceId = sequenceId;

        // Clearing the sequence leaves the material id set, unlike clearing the classroom.
        if (sequenceId is null)
        {
            _state.CurrentArtifactId = null;
        }

        return GetState();
    }

    public NavigationState SetCurrentArtifact(string? artifactId)
    {
        _state.CurrentArtifactId = artifactId;
        return GetState();
    }

    public NavigationState SetCurrentMaterial(string? materialId)
    {
        _state.CurrentMaterialId = materialId;
        return GetState();
    }

    public NavigationState ClearCurrentArtifact()
    {
        _state.CurrentArtifactId = null;
        return GetState();
    }

    public NavigationState ClearCurrentMaterial()
    {
        _state.CurrentMaterialId = null;
        return GetState();
    }

    public NavigationState Reset()
    {
        _state.CurrentSubjectId = null;
        _state.CurrentClassroomId = null;
        _state.CurrentSequenceId = null;
        _state.CurrentArtifactId = null;
        _state.CurrentMaterialId = null;
        return GetState();
    }
}

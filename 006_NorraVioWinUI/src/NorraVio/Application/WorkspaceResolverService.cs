/*
 * Loads a home, classroom or sequence view from the matching view service, then rewrites the
 * shared navigation state to match what was loaded, and returns both together. The view is fetched
 * first, so when a lookup throws because the profile, classroom or sequence is missing, the
 * navigation state is left untouched. The returned state is a snapshot taken after all setter
 * calls.
 */
using NorraVio.Services;
using NorraVio.ReadModels;

namespace NorraVio.Application;

public sealed class WorkspaceResolverService
{
    private readonly NavigationStateService _navigationStateService;
    private readonly WorkspaceHomeService _workspaceHomeService;
    private readonly ClassroomWorkspaceViewService _classroomWorkspaceViewService;
    private readonly SequenceWorkspaceViewService _sequenceWorkspaceViewService;

    public WorkspaceResolverService(
        NavigationStateService navigationStateService,
        WorkspaceHomeService workspaceHomeService,
        ClassroomWorkspaceViewService classroomWorkspaceViewService,
        SequenceWorkspaceViewService sequenceWorkspaceViewService)
    {
        _navigationStateService = navigationStateService;
        _workspaceHomeService = workspaceHomeService;
        _classroomWorkspaceViewService = classroomWorkspaceViewService;
        _sequenceWorkspaceViewService = sequenceWorkspaceViewService;
    }

    public ResolvedHomeContext ResolveHomeContext(
        string userProfileId,
        int recentLimit = 5)
    {
        var homeView = _workspaceHomeService.Get(userProfileId, recentLimit);

        // Align navigation state with resolved recent context
        if (homeView.LastClassroom is not null)
        {
            // Artifact and material ids are not touched in this branch, so they keep whatever was
            // selected before. In the else branch, SetCurrentClassroom(null) already clears
            // sequence, artifact and material before the sequence is set below.
            _navigationStateService.SetCurrentClassroom(homeView.LastClassroom.Id);
            _navigationStateService.SetCurrentSubject(homeView.LastClassroom.SubjectId);
        }
        else
        {
            _navigationStateService.SetCurrentClassroom(null);
            _navigationStateService.SetCurrentSubject(null);
        }

        if (homeView.LastSequence is not null)
        {
            _navigationStateService.SetCurrentSequence(homeView.LastSequence.Id);
        }
        else
        {
            _navigationStateService.SetCurrentSequence(null);
        }

        var navigationState = _navigationStateService.GetState();

        return new ResolvedHomeContext
        {
            HomeView = homeView,
            NavigationState = navigationState
        };
    }

    public ResolvedClassroomContext ResolveClassroomContext(
        string classroomId,
        bool includeArchived = false)
    {
        var classroomView = _classroomWorkspaceViewService.Get(
            classroomId,
            includeArchived);

        // Entering a classroom resets everything below it. Setting the sequence to null also
        // clears the artifact. The material is cleared explicitly because no setter cascades to it
        // from the sequence.
        _navigationStateService.SetCurrentClassroom(classroomView.Classroom.Id);
        _navigationStateService.SetCurrentSubject(classroomView.Classroom.SubjectId);
        _navigationStateService.SetCurrentSequence(null);
        _navigationStateService.ClearCurrentArtifact();
        _navigationStateService.ClearCurrentMaterial();

        var navigationState = _navigationStateService.GetState();

        return new ResolvedClassroomContext
        {
            ClassroomView = classroomView,
            NavigationState = navigationState
        };
    }

    public ResolvedSequenceContext ResolveSequenceContext(
        string sequenceId,
        bool includeArchived = false)
    {
        var sequenceView = _sequenceWorkspaceViewService.Get(
            sequenceId,
            includeArchived);

        // A sequence without a classroom id leaves the current classroom as it was, so a classroom
        // from an earlier navigation can remain alongside this sequence.
        if (!string.IsNullOrWhiteSpace(sequenceView.Sequence.ClassroomId))
        {
            _navigationStateService.SetCurrentClassroom(sequenceView.Sequence.ClassroomId);
        }

        // The subject comes from the sequence itself; a null SubjectId clears the current subject.
        _navigationStateService.SetCurrentSubject(sequenceView.Sequence.SubjectId);
        _navigationStateService.SetCurrentSequence(sequenceView.Sequence.Id);
        _navigationStateService.ClearCurrentArtifact();
        _navigationStateService.ClearCurrentMaterial();

        var navigationState = _navigationStateService.GetState();

        return new ResolvedSequenceContext
        {
            SequenceView = sequenceView,
            NavigationState = navigationState
        };
    }
}

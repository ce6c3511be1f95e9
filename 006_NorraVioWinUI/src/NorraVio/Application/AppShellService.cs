/*
 * Forwards home, classroom and sequence requests to the workspace resolver with their arguments
 * unchanged. Each call therefore also rewrites the shared navigation state as part of resolving.
 */
using NorraVio.ReadModels;

namespace NorraVio.Application;

public sealed class AppShellService
{
    private readonly WorkspaceResolverService _workspaceResolverService;

    public AppShellService(WorkspaceResolverService workspaceResolverService)
    {
        _workspaceResolverService = workspaceResolverService;
    }

    /// <summary>
    /// The default of 5 matches the resolver's own default, so omitting it at either layer gives
    /// the same list length.
    /// </summary>
    public ResolvedHomeContext GetHomeScreen(
        string userProfileId,
        int recentLimit = 5)
    {
        return _workspaceResolverService.ResolveHomeContext(
            userProfileId,
            recentLimit);
    }

    public ResolvedClassroomContext OpenClassroom(
        string classroomId,
        bool includeArchived = false)
    {
        return _workspaceResolverService.ResolveClassroomContext(
            classroomId,
            includeArchived);
    }

    public ResolvedSequenceContext OpenSequence(
        string sequenceId,
        bool includeArchived = false)
    {
        return _workspaceResolverService.ResolveSequenceContext(
            sequenceId,
            includeArchived);
    }
}

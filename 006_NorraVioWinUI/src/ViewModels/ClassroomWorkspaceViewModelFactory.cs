/*
 * Builds a ClassroomWorkspaceViewModel for a classroom id, handing the one injected workspace
 * facade to every instance it creates.
 */
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class ClassroomWorkspaceViewModelFactory
{
    private readonly IWorkspaceFacade _workspaceFacade;

    public ClassroomWorkspaceViewModelFactory(IWorkspaceFacade workspaceFacade) =>
        _workspaceFacade = workspaceFacade;

    public ClassroomWorkspaceViewModel Create(string classroomId) =>
        new(_workspaceFacade, classroomId);
}

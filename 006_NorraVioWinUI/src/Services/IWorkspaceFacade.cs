/*
 * Loads a classroom workspace as a ClassroomWorkspaceDto by classroom id, asynchronously.
 */
namespace NorraVio.WinUI.Services;

public interface IWorkspaceFacade
{
    Task<ClassroomWorkspaceDto> GetClassroomWorkspaceAsync(string classroomId);
}

/*
 * Loads a worksheet as a WorksheetDto by its artifact id, asynchronously.
 */
namespace NorraVio.WinUI.Services;

public interface IWorksheetFacade
{
    Task<WorksheetDto> GetWorksheetAsync(string artifactId);
}

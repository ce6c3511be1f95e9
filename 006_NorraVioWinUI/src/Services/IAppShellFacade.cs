/*
 * Declares one asynchronous call that returns the home screen data as a HomeScreenDto.
 */
namespace NorraVio.WinUI.Services;

public interface IAppShellFacade
{
    Task<HomeScreenDto> GetHomeScreenAsync();
}

/*
 * Launches a URI asynchronously and returns a Boolean success result.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IExternalUriLauncher
{
    Task<bool> LaunchAsync(Uri uri);
}

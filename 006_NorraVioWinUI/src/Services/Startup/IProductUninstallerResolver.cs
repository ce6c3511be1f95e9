/*
 * Declares a resolver that returns the installed uninstaller as a string, or null.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IProductUninstallerResolver
{
    string? ResolveInstalledUninstaller();
}

/*
 * Sets a window's title bar and taskbar icon from an .ico file under the app base directory, does
 * nothing when the file is absent, and swallows any error from setting it.
 */
using System.IO;
using Microsoft.UI.Xaml;

namespace NorraVio.WinUI.Services;

public static class SoldeRenWindowBranding
{
    public static void Apply(Window window)
    {
        var absoluteIcon = Path.Combine(AppContext.BaseDirectory, "Assets", "ico", "NorraVio_Icon.ico");
        if (!File.Exists(absoluteIcon))
        {
            return;
        }

        try
        {
            window.AppWindow.SetIcon(absoluteIcon);
        }
        catch (Exception)
        {
            // Title/taskbar branding must never affect the interactive application state.
        }
    }
}

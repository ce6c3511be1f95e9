/*
 * Sizes a secondary window to a share of its display's work area, with a minimum preferred size,
 * and centers it there.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace NorraVio.WinUI.Services;

public static class SecondaryWorkWindowSizing
{
    public static void Apply(Window window, bool documentHeavy = false, int? maximumWidth = null)
    {
        var workArea = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // An empty work area leaves the window unchanged.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        var targetFraction = documentHeavy ? 0.88 : 0.83;
        var preferredWidth = documentHeavy ? 900 : 880;
        var preferredHeight = documentHeavy ? 700 : 650;
        // For a 1920-wide area, 1920 × 0.83 rounds to 1594, which is above the 880 floor. For a
        // 1000-wide area, 830 is raised to 880. The result is always capped at the work area
        // width, and maximumWidth can then go below the floor.
        var width = Math.Min(workArea.Width, Math.Max(preferredWidth, (int)Math.Round(workArea.Width * targetFraction)));
        if (maximumWidth is not null)
        {
            width = Math.Min(width, maximumWidth.Value);
        }

        var height = Math.Min(workArea.Height, Math.Max(preferredHeight, (int)Math.Round(workArea.Height * targetFraction)));
        // Integer division centers the window, dropping any odd leftover pixel.
        var left = workArea.X + ((workArea.Width - width) / 2);
        var top = workArea.Y + ((workArea.Height - height) / 2);

        window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(left, top, width, height));
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
        }
    }
}

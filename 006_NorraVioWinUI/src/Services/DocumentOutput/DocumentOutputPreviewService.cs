/*
 * Opens a preview window for the non-null packages given and holds a reference to each open window
 * until it closes. If no packages remain after filtering, no window opens.
 */
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentOutputPreviewService
{
    private readonly List<DocumentOutputPreviewWindow> _openWindows = [];

    public Task ShowPreviewAsync(
        IReadOnlyList<DocumentOutputPackage> packages,
        string windowTitle)
    {
        var validPackages = packages
            .Where(package => package is not null)
            .ToList();

        if (validPackages.Count == 0)
        {
            return Task.CompletedTask;
        }

        var window = new DocumentOutputPreviewWindow(validPackages, windowTitle, false);
        _openWindows.Add(window);
        // Removing the window on close drops the list's hold on it once it is gone.
        window.Closed += (_, _) => _openWindows.Remove(window);
        window.Activate();

        return Task.CompletedTask;
    }
}

/*
 * Shows a single-file open picker, filtered to the given extensions and owned by a WinUI window,
 * and returns the chosen path, or null when nothing is picked.
 */
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Window-owned file selection.
/// </summary>
public static class WindowFilePickerService
{
    public static async Task<string?> PickFileAsync(Window owner, params string[] extensions)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(extensions);
        var picker = new FileOpenPicker();
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        // A desktop WinUI picker must be bound to its owner's window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }
}

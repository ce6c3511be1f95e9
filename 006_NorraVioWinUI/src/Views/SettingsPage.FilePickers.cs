/*
 * Code-behind helpers for the settings page that turn setting labels into runtime values, open
 * saved paths in the shell, and show file or folder pickers tied to a live window. BrowsePathAsync
 * asks PickFileFromActiveSettingsWindowAsync for a path. That method uses the active settings
 * window as owner when one is set, otherwise PickFileAsync. A chosen path is then assigned, marked
 * manual and persisted. The InitializePicker overloads first resolve a live window handle through
 * TryGetLiveWindowHandle and IsWindow, and only then bind the picker with InitializeWithWindow.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using NorraVio.WinUI.ViewModels;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using WinRT.Interop;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Large outranks Medium whatever the order, so ["medium","LARGE"] gives 8192; an empty array
    /// or no match gives 2048.
    /// </summary>
    private static int ToContextSize(string[] values) =>
        values.Any(value => string.Equals(value, "Large", StringComparison.OrdinalIgnoreCase)) ? 8192 :
        values.Any(value => string.Equals(value, "Medium", StringComparison.OrdinalIgnoreCase)) ? 4096 : 2048;

    /// <summary>
    /// Power outranks Fast, so ("Fast","Power") gives "FineOcr"; any other input, or none, gives
    /// "Standard".
    /// </summary>
    private static string ToVisionDetailLevel(params string[] values) =>
        values.Any(value => string.Equals(value, "Power", StringComparison.OrdinalIgnoreCase)) ? "FineOcr" :
        values.Any(value => string.Equals(value, "Fast", StringComparison.OrdinalIgnoreCase)) ? "Fast" : "Standard";

    /// <summary>
    /// Comparison is case-insensitive; null or unrecognized values fall through to "Balanced".
    /// </summary>
    private static string ToWhisperPreset(string value) =>
        string.Equals(value, "Fast", StringComparison.OrdinalIgnoreCase) ? "Fast / lower accuracy" :
        string.Equals(value, "Accurate", StringComparison.OrdinalIgnoreCase) ? "Accurate / slower" : "Balanced";

    /// <summary>
    /// Matches the full display labels, not keywords; any other text, including "Auto", yields
    /// "Auto".
    /// </summary>
    private static string ToWhisperGpuMode(string value) =>
        string.Equals(value, "GPU if available", StringComparison.OrdinalIgnoreCase) ? "GPU" :
        string.Equals(value, "CPU safe mode", StringComparison.OrdinalIgnoreCase) ? "CPU" : "Auto";

    private static string PipelineDisplayName(AiPipelineKind kind) => kind switch
    {
        AiPipelineKind.ImageVision => "Image/Vision Model",
        AiPipelineKind.AudioSpeech => "Audio/Speech Model",
        _ => "Pipeline"
    };

    private void OpenExistingPath(string path, string missingMessage)
    {
        // Accepts either an existing file or an existing directory; otherwise only the given
        // message is shown and no process starts.
        if (string.IsNullOrWhiteSpace(path) || (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path)))
        {
            ViewModel.SetStatus(missingMessage);
            return;
        }

        try
        {
            // UseShellExecute hands the path to the shell, which opens it with its associated
            // application.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
            ViewModel.SetStatus($"Opened {path}");
        }
        catch
        {
            // Every exception from starting the process is turned into a status message instead of
            // being thrown.
            ViewModel.SetStatus($"Could not open {path}");
        }
    }

    private static async Task<string?> PickFileForWindowAsync(Window owner, params string[] extensions)
    {
        return await WindowFilePickerService.PickFileAsync(owner, extensions);
    }

    private async Task<string?> PickFileFromActiveSettingsWindowAsync(params string[] extensions)
    {
        try
        {
            // With no active settings window, the page's own PickFileAsync is used instead.
            return _activeSettingsPickerOwner is null
                ? await PickFileAsync(extensions)
                : await PickFileForWindowAsync(_activeSettingsPickerOwner, extensions);
        }
        catch
        {
            // A failure becomes a status message and null, so BrowsePathAsync treats it like a
            // cancelled pick.
            ViewModel.SetStatus("Could not open the file picker for this settings window.");
            return null;
        }
    }

    private async Task BrowsePathAsync(
        string pathKey,
        IReadOnlyList<string> fileTypeFilters,
        Action<string?> assignPath,
        Action<LocalPathSource> assignSource,
        Func<Task>? afterAssign = null)
    {
        try
        {
            var path = await PickFileFromActiveSettingsWindowAsync(fileTypeFilters.ToArray());
            // Null means cancel or failure; nothing is assigned or saved.
            if (path is null)
            {
                return;
            }

            // Path, source and manual flag are all set before persisting, so the saved draft holds
            // the new choice.
            assignPath(path);
            assignSource(LocalPathSource.ManualOverride);
            ViewModel.MarkAdvancedPathManual(pathKey);
            await ViewModel.PersistMachineAiDraftAsync();
            ViewModel.SetStatus($"Selected: {System.IO.Path.GetFileName(path)}");

            // The callback runs only after persistence; its exceptions are reported by the catch
            // below.
            if (afterAssign is not null)
            {
                await afterAssign();
            }
        }
        catch (Exception)
        {
            ViewModel.SetStatus("Selected file could not be assigned to this settings field.");
        }
    }

    private static async Task<string?> PickFolderForWindowAsync(Window? owner)
    {
        // A null owner uses the parameterless PickFolderAsync overload.
        return owner is null ? await PickFolderAsync() : await PickFolderAsync(owner);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    private static bool InitializePicker(object picker)
    {
        // No fallback here, since the owner is already App.CurrentWindow.
        return InitializePicker(picker, App.CurrentWindow, allowCurrentWindowFallback: false);
    }

    private static bool InitializePicker(object picker, Window? owner)
    {
        return InitializePicker(picker, owner, allowCurrentWindowFallback: true);
    }

    private static bool InitializePicker(object picker, Window? owner, bool allowCurrentWindowFallback)
    {
        // Tries the given owner first; if that fails and fallback is allowed, the second call
        // overwrites handle with App.CurrentWindow's.
        if (!TryGetLiveWindowHandle(owner, out var handle)
            && (!allowCurrentWindowFallback || !TryGetLiveWindowHandle(App.CurrentWindow, out handle)))
        {
            return false;
        }

        try
        {
            InitializeWithWindow.Initialize(picker, handle);
            return true;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x80070578))
        {
            return false;
        }
    }

    private static bool TryGetLiveWindowHandle(Window? owner, out nint handle)
    {
        // Starts at 0, so a null owner returns false with a zero handle.
        handle = 0;
        if (owner is null)
        {
            return false;
        }

        try
        {
            handle = WindowNative.GetWindowHandle(owner);
            // A nonzero handle still fails when IsWindow reports that the window no longer exists.
            return handle != 0 && IsWindow(handle);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }
}

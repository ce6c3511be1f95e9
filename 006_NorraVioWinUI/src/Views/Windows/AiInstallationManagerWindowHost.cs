/*
 * Keeps a single AiInstallationManagerWindow cached and brings it forward on request. Show reuses
 * the cached window while its IsOpen is true, otherwise creates one, applies any supplied
 * callbacks and activates it. NotifyClosed clears the cache for the matching window, so the next
 * Show builds a new one.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views.Windows;

public static class AiInstallationManagerWindowHost
{
    private static AiInstallationManagerWindow? _window;

    public static void Show(
        AiPipelineKind? requestedPipeline = null,
        Func<string, Task>? setupCompleted = null,
        Action? otherSetupRequested = null)
    {
        // A missing or closed window is replaced, while an open one is reused, so repeated calls
        // don't stack windows.
        if (_window is not { IsOpen: true })
        {
            _window = new AiInstallationManagerWindow();
        }

        // A null argument keeps the callback assigned earlier instead of clearing it.
        if (setupCompleted is not null)
        {
            _window.SetupCompleted = setupCompleted;
        }

        if (otherSetupRequested is not null)
        {
            _window.OtherSetupRequested = otherSetupRequested;
        }
        else if (_window.OtherSetupRequested is null)
        {
            _window.OtherSetupRequested = OpenManualTextSetupThroughSettings;
        }

        try
        {
            _window.Activate();
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x800710DD))
        {
            // For this HResult, the cached window is dropped and Show runs again, creating a new
            // window with the same arguments.
            _window = null;
            Show(requestedPipeline, setupCompleted, otherSetupRequested);
        }
    }

    private static void OpenManualTextSetupThroughSettings()
    {
        App.Services.GetRequiredService<IPipelineSetupRequestService>().Request(
            new PipelineSetupRequest(AiPipelineKind.LargeLanguageModel, PipelineSetupDestination.ManualSetup));
        App.Services.GetRequiredService<ShellNavigationService>().NavigateTo("settings", true);
    }

    internal static void NotifyClosed(AiInstallationManagerWindow window)
    {
        // The reference check stops a late close of an older window from discarding a newer cached
        // one.
        if (ReferenceEquals(_window, window))
        {
            _window = null;
        }
    }

    /// <summary>
    /// Closing the V1 window changes no state here.
    /// </summary>
    internal static void NotifyClosed(AiInstallationManagerV1Window window)
    {
    }
}

/*
 * Handles the model library part of the settings page. Its click handlers pick, create, open or
 * rescan the local model folder, and most then rebuild the card area. Changes go through ViewModel
 * first, and RefreshModelLibraryPanelAsync runs only after that await completes. The rebuild
 * clears the host panel, adds two fresh stacks and hands them to ModuleManagementContent with
 * diagnosticsScanSummary, the field the refresh handler sets. The assistant handlers open the
 * matching settings window or the hardware check dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using LlmModuleKind = NorraVio.WinUI.Models.Ai.Runtime.AiModuleKind;
using RuntimeLlmModuleKind = NorraVio.WinUI.Services.Ai.Runtime.EldeNorModuleKind;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using WinRT.Interop;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Any module other than Text or Vision falls through to the audio settings window.
    /// </summary>
    private async Task ShowLlmSetupAssistantFollowUpSettingsAsync(RuntimeLlmModuleKind module)
    {
        // Text maps to the large language model window and Vision to the vision window.
        if (module == RuntimeLlmModuleKind.Text)
        {
            await ShowLargeLanguageModelSettingsWindowAsync();
        }
        else if (module == RuntimeLlmModuleKind.Vision)
        {
            await ShowVisionSettingsWindowAsync();
        }
        else
        {
            await ShowAudioSettingsWindowAsync();
        }
    }

    private async void LlmSetupAssistantSettings_Click(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) resumes on the captured UI context, which an async void click
        // handler needs for any later UI work.
        await OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync()).ConfigureAwait(true);
    }

    private async void LlmSetupAssistantApplyHardwareRecommendation_Click(object sender, RoutedEventArgs e)
    {
        await ShowHardwareCheckDialogAsync().ConfigureAwait(true);
    }

    private async void ModelLibraryChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        string? folder = await PickFolderAsync();
        // A null folder leaves both the setting and the panel untouched.
        if (folder is not null)
        {
            await ViewModel.SetModelLibraryFolderAsync(folder).ConfigureAwait(true);
            // The rebuild runs only after the new folder has been stored, so it follows the
            // change.
            await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Rebuilds the model library area from a fresh scan with the same library card and module
    /// cards that module management shows.
    /// </summary>
    private async Task RefreshModelLibraryPanelAsync()
    {
        // A null host panel makes the whole refresh a no-op.
        if (ModelLibraryCardsPanel is null)
        {
            return;
        }

        var library = new StackPanel { Spacing = 12 };
        var cards = new StackPanel { Spacing = 12 };
        // Clearing first keeps repeated refreshes from stacking duplicate cards.
        ModelLibraryCardsPanel.Children.Clear();
        ModelLibraryCardsPanel.Children.Add(library);
        ModelLibraryCardsPanel.Children.Add(cards);
        // The summary passed here is whatever was last stored, so refreshes from other handlers
        // reuse the previous scan's summary.
        await new ModuleManagementContent { page = this, libraryPanel = library, cardsPanel = cards, lastScanSummary = diagnosticsScanSummary }.RebuildAsync();
    }

    private static void LogModelLibraryEvent(string eventName, string detail = "", int queryCount = 1)
    {
        try
        {
            // Any exception from the log is swallowed, so a logging failure never breaks a click
            // handler.
            AppPerformanceLog.Record(eventName, detail, queryCount);
        }
        catch
        {
            // Diagnostics only.
        }
    }

    private async void ModelLibraryOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace path and a path missing on disk both fall through to the message
        // dialog.
        if (!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder) && Directory.Exists(ViewModel.LlamaCppModelFolder))
        {
            OpenExistingPath(ViewModel.LlamaCppModelFolder, "The local model folder does not exist yet.");
        }
        else
        {
            await ShowMessageDialogAsync("Local Model Folder", "The local model folder does not exist yet.");
        }
    }

    private async void ModelLibraryCreateFoldersHere_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CreateMissingModelLibraryFoldersAsync().ConfigureAwait(true);
        await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
    }

    private async void ModelLibraryRefresh_Click(object sender, RoutedEventArgs e)
    {
        LogModelLibraryEvent("ModelLibraryRefreshScanClicked", "");
        // The summary is stored first, so the rebuilt library area shows this scan's result.
        diagnosticsScanSummary = BuildModelLibraryScanSummary();
        // The counts are logged after the summary is built, so they describe the same scan.
        LogModelLibraryEvent("ModelLibraryRefreshScanCompleted", BuildModelLibraryCountDiagnostics());
        await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
    }
}

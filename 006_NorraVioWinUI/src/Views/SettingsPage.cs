/*
 * Connects the settings page's controls to the shared ViewModel, which holds the settings state
 * and does the saving, relocating, scanning and testing; the page itself only shows dialogs, opens
 * file and folder pickers, fills the clipboard and launches helper windows. Most handlers follow
 * one pattern: get input from a picker or dialog, return quietly on a null or blank result, then
 * make a single ViewModel call. Changes to database storage always pass through
 * ConfirmDatabaseMoveAsync before RelocateDatabaseAsync, and cancelling reloads the ViewModel so
 * the scope selector shows the stored value again. The vault-transfer helpers ask for a transfer
 * password and an export note and report input errors in a separate dialog.
 */
using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Full settings page for application-wide backup, AI, startup, and evaluation preferences.
/// </summary>
public sealed partial class SettingsPage : Page
{
    // Applies to destructive database transfer and recovery actions. Read-only backup verification has a separate unlock.
    private async Task<bool> EnsureVaultTransferUnlockedAsync(string purpose)
        => await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>()
            .EnsureUnlockedAsync(XamlRoot, purpose);

    // Returns null when the user cancels.
    private async Task<(string Password, string ExportNote)?> PromptTransferPasswordAsync(
        string title,
        bool confirmationRequired)
    {
        // The password is read from PasswordBox.Password only after the dialog closes, so nothing
        // is validated while the user is typing.
        var passwordBox = new PasswordBox { Header = "Transfer password" };
        // The box exists only when confirmation is required; its null value later decides whether
        // the match check at the end runs at all.
        var confirmationBox = confirmationRequired ? new PasswordBox { Header = "Confirm password" } : null;
        // The export note is returned exactly as typed, and it may be empty; this method applies
        // no checks to it.
        var exportNoteBox = new TextBox
        {
            Header = "Plain-text export note, such as roster/administrator contact information",
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Height = 120,
            PlaceholderText = "Shown without unlocking a roster protected by this transfer."
        };
        var panel = new StackPanel { Spacing = 10 };
        // The explanatory paragraph appears only on the prompt that does not ask for confirmation,
        // so the confirming variant shows just the input fields.
        if (!confirmationRequired)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "This protects restoration on another computer without this Windows account, or after the administrator or computer-lifecycle recovery path. It does not replace a private backup destination.",
                Opacity = .75,
                TextWrapping = TextWrapping.Wrap
            });
        }
        // The panel order is the optional explanation, the password, the optional confirmation,
        // then the export note.
        panel.Children.Add(passwordBox);
        if (confirmationBox is not null) panel.Children.Add(confirmationBox);
        panel.Children.Add(exportNoteBox);
        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Every result other than Primary returns null, including Cancel and closing the dialog
        // without a button. Callers therefore treat that null as a cancel.
        if ((await dialog.ShowAsync()) != ContentDialogResult.Primary) return null;
        // A password that is empty or only whitespace is rejected. The error dialog opens after
        // the prompt has closed, and the method still returns null, so callers see the same
        // outcome as a cancel.
        if (string.IsNullOrWhiteSpace(passwordBox.Password))
        {
            await ShowVaultTransferMessageAsync(title, "Enter a transfer password.");
            return null;
        }
        // The comparison is ordinal, so case and exact characters count: "Secret" and "secret" do
        // not match and the transfer is refused.
        if (confirmationBox is not null && !string.Equals(passwordBox.Password, confirmationBox.Password, StringComparison.Ordinal))
        {
            await ShowVaultTransferMessageAsync(title, "Password confirmation does not match.");
            return null;
        }
        // The password is returned untrimmed, so leading or trailing spaces become part of the
        // transfer password.
        return (passwordBox.Password, exportNoteBox.Text);
    }

    private async Task ShowVaultTransferMessageAsync(string title, string message)
    {
        // XamlRoot ties the dialog to this page's visual tree; it has only the one OK button, so
        // ShowAsync just waits until the user dismisses it.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The theme is applied only after SaveAsync finishes, so ApplyThemePreference reads the
    /// PreferredTheme value that has just been saved.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SaveAsync();
        App.ApplyThemePreference(ViewModel.PreferredTheme);
    }

    private void RestoreDefaults_Click(object sender, RoutedEventArgs e) => ViewModel.RestoreDefaults();

    private async void TestEldeNorConnection_Click(object sender, RoutedEventArgs e) => await ViewModel.TestEldeNorConnectionAsync();

    private async void RefreshEldeNorModels_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshEldeNorModelsAsync();

    private void ApplySelectedAiModel_Click(object sender, RoutedEventArgs e) => ViewModel.ApplySelectedAiModel();

    private void RestoreEldeNorDefaults_Click(object sender, RoutedEventArgs e) => ViewModel.RestoreEldeNorDefaults();

    /// <summary>
    /// Changing the mode here only posts a status message; nothing is stored until Save runs
    /// SaveAsync.
    /// </summary>
    private void PipelineMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ViewModel.SetStatus("Pipeline mode changed. Click Save to apply.");

    private void PipelineProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Combo boxes raise SelectionChanged when ItemsSource is rebound. Ignore those
        // programmatic clears; user picks always carry a non-null selected item.
        if (!ViewModel.PreferencesLoaded) return;

        // The card comes from the combo box's DataContext inside the item template. A null or
        // non-string selection fails the pattern match and changes nothing.
        if ((sender as FrameworkElement)?.DataContext is AiPipelineCardViewModel card
            && (sender as ComboBox)?.SelectedItem is string provider)
        {
            ViewModel.SetPipelineConcreteProvider(card, provider);
        }
    }

    private async void PipelineSettings_Click(object sender, RoutedEventArgs e) => await ShowAiSettingsAsync();

    private void PipelineSetupAssistant_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext has to be a pipeline card; if it is not, the click is ignored.
        if ((sender as FrameworkElement)?.DataContext is not AiPipelineCardViewModel card)
        {
            return;
        }

        if (card.Kind == AiPipelineKind.LlmTextGeneration)
        {
            ShowLlmSetupAssistantWindow();
            return;
        }

        if (card.Kind == AiPipelineKind.AudioSpeech)
        {
            ShowAudioSetupAssistantWindow();
            return;
        }

        if (card.Kind == AiPipelineKind.ImageVision)
        {
            ShowVisionSetupAssistantWindow();
            return;
        }

        // The three creative kinds share one async assistant. The returned task is discarded, so
        // this handler returns at once, and any kind not tested above does nothing.
        if (card.Kind is AiPipelineKind.ImageGeneration or AiPipelineKind.VideoGeneration or AiPipelineKind.SpeechGeneration)
        {
            _ = ShowCreativeSetupAssistantAsync(card.Kind);
        }
    }

    private async void OpenModuleManagement_Click(object sender, RoutedEventArgs e)
        => await ShowModuleManagementDialogAsync();

    private async void ChangeStandardModelFolder_Click(object sender, RoutedEventArgs e)
    {
        // PickFolderAsync returns null when the user cancels, and in that case the model library
        // folder stays as it was.
        var folder = await PickFolderAsync();
        if (folder is not null)
        {
            await ViewModel.SetModelLibraryFolderAsync(folder);
        }
    }

    /// <summary>
    /// The message is the text to show when the configured Standard model folder cannot be opened.
    /// </summary>
    private void OpenStandardModelFolder_Click(object sender, RoutedEventArgs e)
        => OpenExistingPath(ViewModel.LlamaCppModelFolder, "The selected Standard model folder does not exist.");

    private async void CreateStandardModelFolders_Click(object sender, RoutedEventArgs e)
        => await ViewModel.CreateMissingModelLibraryFoldersAsync();

    private void LocalModelSetup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LocalModelSettingsCardViewModel card)
        {
            return;
        }

        // Text generation opens the text AI setup window with fresh detection (preserveDetection
        // false); every other kind is turned into a module kind and goes to that module's
        // assistant.
        if (card.Kind == AiPipelineKind.LlmTextGeneration)
        {
            ShowTextAiSetupWindow(preserveDetection: false);
            return;
        }

        OpenSetupAssistantForModule(ToModuleKind(card.Kind));
    }

    private async void LocalModelAdvanced_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds an AiPipelineKind member name as text; for example, a Tag of "ImageVision"
        // parses to AiPipelineKind.ImageVision. Enum.Parse throws if the text is not a member
        // name.
        if (sender is FrameworkElement { Tag: { } tag } && tag.ToString() is string kindText)
        {
            var kind = Enum.Parse<AiPipelineKind>(kindText);
            // The machine AI draft is persisted first, so the module dialog for that kind opens
            // only after the pending edits have been written.
            await ViewModel.PersistMachineAiDraftAsync();
            await ShowModuleManagementDialogAsync(kind);
        }
    }

    private async void OpenInstallationManager_Click(object sender, RoutedEventArgs e)
        => await OpenInstallationManagerFromShellAsync();

    private async void ChangeDatabaseLocation_Click(object sender, RoutedEventArgs e)
    {
        var folder = await PickFolderAsync();
        // Because of short-circuit evaluation, the confirmation dialog appears only when a folder
        // was actually picked; a blank result skips both the confirmation and the move.
        if (!string.IsNullOrWhiteSpace(folder) && await ConfirmDatabaseMoveAsync(folder))
        {
            await ViewModel.RelocateDatabaseAsync(TeachingDatabaseStorageScope.Custom, folder);
        }
    }

    private async void DatabaseStorageScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the event while the storage UI is not ready yet, while a relocation is running, or
        // when AddedItems is empty, as happens when a selection is only removed.
        if (!_databaseStorageUiReady || ViewModel.IsDatabaseRelocating || e.AddedItems.Count == 0)
        {
            return;
        }

        // The selected item's display text chooses the scope; for example, "All users on this
        // computer" maps to SharedMachine. Any label that is not in the switch falls back to
        // Personal.
        var label = e.AddedItems[0]?.ToString();
        if (label is null)
        {
            return;
        }

        var scope = label switch
        {
            "Only me" => TeachingDatabaseStorageScope.Personal,
            "All users on this computer" => TeachingDatabaseStorageScope.SharedMachine,
            "Custom location" => TeachingDatabaseStorageScope.Custom,
            _ => TeachingDatabaseStorageScope.Personal
        };

        // A custom scope needs a folder from the picker before it can be confirmed and moved.
        if (scope == TeachingDatabaseStorageScope.Custom)
        {
            var folder = await PickFolderAsync();
            if (string.IsNullOrWhiteSpace(folder))
            {
                // The scope selection control is intentionally one-way; reload restores the service's truth
                // if a user opens the picker and cancels without moving the database.
                await ViewModel.LoadAsync();
                return;
            }
            if (await ConfirmDatabaseMoveAsync(folder))
            {
                // The custom relocation passes both the scope and the chosen folder; the other
                // scopes below pass only the scope.
                await ViewModel.RelocateDatabaseAsync(scope, folder);
            }
            return;
        }
        // For the built-in scopes, the confirmation shows a friendly location name instead of a
        // path.
        var locationName = scope == TeachingDatabaseStorageScope.Personal
            ? "your personal NorraVio location"
            : "the shared NorraVio location";
        // If the move is declined, LoadAsync runs again so the selector returns to the scope that
        // is still in effect.
        if (!await ConfirmDatabaseMoveAsync(locationName))
        {
            await ViewModel.LoadAsync();
            return;
        }
        await ViewModel.RelocateDatabaseAsync(scope);
    }

    private async void ChangeBackupRepository_Click(object sender, RoutedEventArgs e)
    {
        var folder = await PickFolderAsync();
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }
        try
        {
            // Before saving, the provider selection is overwritten with the provider currently
            // configured, so any pending provider choice is replaced by it.
            ViewModel.SelectedCloudBackupProvider = ViewModel.CloudBackupProvider;
            // The cloud folder is passed only while cloud backup is enabled; otherwise null goes
            // in with the new repository folder.
            ViewModel.SaveBackupSettings(
                folder,
                ViewModel.CloudBackupEnabled ? ViewModel.CloudBackupFolder : null);
            ViewModel.SetStatus("Backup repository updated. Existing validated backups were copied safely.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            // Only IO, access, invalid-data and invalid-operation exceptions are caught and shown
            // as status text; any other exception leaves the handler.
            ViewModel.SetStatus(ex.Message);
        }
    }

    private async void ConfigureCloudBackup_Click(object sender, RoutedEventArgs e)
    {
        // The comparison is an exact ordinal match with "Off"; in that case an explanation is
        // shown and nothing is saved.
        if (string.Equals(ViewModel.SelectedCloudBackupProvider, "Off", StringComparison.Ordinal))
        {
            await ShowMessageDialogAsync(
                "Cloud Backup",
                "Choose a synchronized-folder provider, then select its local folder. NorraVio does not sign in to or upload through provider APIs.");
            return;
        }

        // A folder selected in the detected-folders list is used directly. The picker opens only
        // when the list has no selection or the selection is not a CloudSyncProviderRoot.
        var folder = DetectedCloudFoldersList.SelectedItem is CloudSyncProviderRoot provider
            ? provider.Path
            : await PickFolderAsync();
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }
        try
        {
            // The current repository path is passed unchanged, so only the cloud destination
            // folder changes.
            ViewModel.SaveBackupSettings(ViewModel.BackupRepositoryPath, folder);
            ViewModel.SetStatus("Cloud backup is configured for the selected synchronized folder.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            ViewModel.SetStatus(ex.Message);
        }
    }

    private void CheckCloudBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        // The status is refreshed before it is read. Only the exact value "Available" counts as
        // available, and any other value gives the unavailable message.
        ViewModel.RefreshCloudDestinationStatus();
        ViewModel.SetStatus(ViewModel.CloudDestinationStatus == "Available"
            ? "Cloud backup folder is available."
            : "Cloud backup folder is not currently available. Local backups remain available.");
    }

    private async void BackUpNow_Click(object sender, RoutedEventArgs e) => await ViewModel.BackUpNowAsync();

    private async void OpenAiSettings_Click(object sender, RoutedEventArgs e)
    {
        // Paths inherited from the Standard folder are applied before the AI settings window
        // opens.
        await ViewModel.ApplyStandardFolderInheritedPathsAsync();
        ShowAiSettingsWindow();
    }

    public async Task OpenInstallationManagerFromShellAsync()
    {
        // The ViewModel method is passed as a delegate so the installation manager can reload the
        // text AI configuration; the third argument lets it open the text AI setup window.
        Func<string, Task> reloadTextAvailability = ViewModel.ReloadTextAiConfigurationAsync;
        AiInstallationManagerWindowHost.Show(null, reloadTextAvailability, () => ShowTextAiSetupWindow(preserveDetection: false));
        // The local model rescan runs once Show returns, and is tagged with the
        // ReturnedFromInstallationManager reason.
        await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager);
    }

    private async void CheckForApplicationUpdates_Click(object sender, RoutedEventArgs e)
        => await ViewModel.CheckForApplicationUpdatesAsync();

    private void CopySettingsDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // The text consists of newline-separated key=value lines built from the model folder, the
        // per-type model counts, the scan status and the hardware recommendation.
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(
            $"StandardModelFolder={ViewModel.LlamaCppModelFolder}\n" +
            $"TextModels={ViewModel.LocalTextModelCount}\n" +
            $"VisionModels={ViewModel.LocalVisionModelCount}\n" +
            $"VisionProjectors={ViewModel.LocalVisionProjectorCount}\n" +
            $"WhisperModels={ViewModel.LocalWhisperModelCount}\n" +
            $"CreativeModels={ViewModel.LocalCreativeModelCount}\n" +
            $"ScanStatus={ViewModel.LocalModelScanStatusText}\n" +
            $"HardwareRecommendation={ViewModel.HardwareRecommendationText}");
        // Setting the package replaces whatever the clipboard held before.
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ViewModel.SetStatus("Settings diagnostics copied to clipboard.");
    }

    private async void ManualRefreshLocalModelScan_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ManualDiagnosticsRefresh);

    private async void OpenSupportFolder_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is written before the folder is opened, so the folder opens with the
        // snapshot that was just produced.
        await ViewModel.WriteSupportConfigurationSnapshotAsync();
        OpenExistingPath(await ViewModel.GetSupportFolderPathAsync(), "The support folder could not be opened.");
    }

    private async void CopySupportConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(await ViewModel.GetSupportConfigurationClipboardTextAsync());
        // The text is awaited from the ViewModel before the package is put on the clipboard.
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ViewModel.SetStatus("Support configuration copied to clipboard.");
    }

    private async void RegenerateSupportConfiguration_Click(object sender, RoutedEventArgs e)
        => await ViewModel.WriteSupportConfigurationSnapshotAsync();

    private async void RunHardwareCheck_Click(object sender, RoutedEventArgs e)
        => await ShowHardwareCheckDialogAsync();

    private async void TestLlamaCppRuntime_Click(object sender, RoutedEventArgs e)
        => await ViewModel.TestLlamaCppRuntimeAsync();

    private async void TestLlamaCppCompletion_Click(object sender, RoutedEventArgs e)
        => await ViewModel.TestLlamaCppCompletionAsync();

    private async void TestLlamaCppAudioRuntime_Click(object sender, RoutedEventArgs e)
        => await ViewModel.TestAudioRuntimeAsync();

    private void CopyAudioDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(ViewModel.GetAudioDiagnosticsClipboardText());
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ViewModel.SetStatus("Audio diagnostics copied to clipboard.");
    }

    private void CopyVisionDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // The pairing check uses the configured vision model and projector paths. Its State goes
        // into the clipboard text and is also logged below.
        var pairing = CheckVisionProjectorPairing(
            ViewModel.LlamaCppVisionModelPath,
            ViewModel.LlamaCppMmprojPath);
        // The text is a list of key=value fields separated by semicolons. Path.GetFileName puts
        // only file names into it, not full paths. The existence flags are checked against the
        // file system when the handler runs, and the logging flags at the end are fixed literal
        // text.
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(
            "VisionSetupDiagnostics; " +
            $"ModelFolderConfigured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}; " +
            $"VisionFolderExists={Directory.Exists(GetVisionModelFolderPath())}; " +
            $"VisionModelFileName={Path.GetFileName(ViewModel.LlamaCppVisionModelPath)}; " +
            $"VisionModelExists={File.Exists(ViewModel.LlamaCppVisionModelPath)}; " +
            $"MmprojFileName={Path.GetFileName(ViewModel.LlamaCppMmprojPath)}; " +
            $"MmprojExists={File.Exists(ViewModel.LlamaCppMmprojPath)}; " +
            $"PairingState={pairing.State}; " +
            $"DetailLevel={ViewModel.LlamaCppVisionDetailLevel}; " +
            $"DescriptionPreset={ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId}; " +
            $"OcrPreset={ViewModel.LlamaCppDefaultOcrVisionProfileId}; " +
            $"AllowUnverifiedPairing={ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing}; " +
            "rawImagesLogged=false; ocrTranscriptLogged=false; promptsLogged=false; " +
            "rawModelOutputLogged=false; studentDataLogged=false");
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // The same pairing state is recorded as a vision setup assistant event.
        ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantPairingState", "State=" + pairing.State);
        ViewModel.SetStatus("Vision diagnostics copied to clipboard.");
    }

    private void CopyWhisperProbeCommand_Click(object sender, RoutedEventArgs e)
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(ViewModel.GetWhisperProbeCommandClipboardText());
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ViewModel.SetStatus("Whisper probe command copied to clipboard.");
    }

    private void ClearSavedAudioRuntimeVerification_Click(object sender, RoutedEventArgs e)
        => ViewModel.ClearSavedAudioRuntimeVerification();

    private void OpenLocalRuntimeStoreFolder_Click(object sender, RoutedEventArgs e)
        => OpenExistingPath(ViewModel.GetLocalRuntimeStoreFolderPath(), "The local runtime store folder could not be opened.");

    private async void StartLlamaCppRuntime_Click(object sender, RoutedEventArgs e)
        => await ViewModel.StartLlamaCppDefaultAsync();

    private async void StopLlamaCppRuntime_Click(object sender, RoutedEventArgs e)
        => await ViewModel.StopLlamaCppRuntimeAsync();

    private async void RestartLlamaCppRuntime_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RestartLlamaCppRuntimeAsync();

    private async void RefreshLlamaCppRuntimeStatus_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RefreshLlamaCppRuntimeStatusAsync();

    private async void RefreshLlamaCppDevices_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RefreshLlamaCppDevicesAsync();

    private void OpenLlamaCppLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenExistingPath(
            ViewModel.GetLlamaCppLogsFolderPath(),
            "No runtime log has been written yet. Enable Runtime logging or run a request that fails/times out.");
    }

    private void OpenLlamaCppRuntimeLog_Click(object sender, RoutedEventArgs e)
    {
        OpenExistingPath(
            ViewModel.GetLlamaCppRuntimeLogPath(),
            "No runtime log has been written yet. Enable Runtime logging or run a request that fails/times out.");
    }

    private void OpenLlamaCppRequestLog_Click(object sender, RoutedEventArgs e)
    {
        OpenExistingPath(
            ViewModel.GetLlamaCppRequestLogPath(),
            "No request metadata log has been written yet. Enable Request metadata logging and run a request.");
    }

    private void OpenLlamaCppOcrDiagnosticsLog_Click(object sender, RoutedEventArgs e)
    {
        OpenExistingPath(
            ViewModel.GetLlamaCppOcrDiagnosticsLogPath(),
            "No OCR diagnostics log has been written yet. Run a controlled llama.cpp OCR or vision request.");
    }

    private void OpenLlamaCppAudioDiagnosticsLog_Click(object sender, RoutedEventArgs e)
    {
        OpenExistingPath(
            ViewModel.GetLlamaCppAudioDiagnosticsLogPath(),
            "No audio diagnostics log has been written yet. Enable Audio diagnostics metadata logging and run Test audio runtime.");
    }

    private void OpenAudioProcessTraceLog_Click(object sender, RoutedEventArgs e)
    {
        // EnsureLogFile runs before the trace log path is looked up and opened.
        AudioProcessTraceLogger.EnsureLogFile();
        OpenExistingPath(
            ViewModel.GetAudioProcessTraceLogPath(),
            "No audio process trace log has been written yet. Click Process in the audio dialog to create one.");
    }

    private async void BrowseLlamaCppExecutable_Click(object sender, RoutedEventArgs e)
    {
        // BrowsePathAsync takes the property name, the allowed extensions and two setters, one for
        // the path and one for the path's source; unlike the audio model handlers below, it
        // records where the path came from.
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppExecutablePath),
            new[] { ".exe" },
            path => ViewModel.LlamaCppExecutablePath = path,
            source => ViewModel.LlamaCppExecutablePathSource = source);
    }

    private void LocalModelVerify_Click(object sender, RoutedEventArgs e) => ShowTextAiSetupWindow(preserveDetection: true);

    private async void BrowseManualTextRuntime_Click(object sender, RoutedEventArgs e)
    {
        // The picker is opened from the settings window that is currently active. A cancel returns
        // null and leaves the manual runtime path unchanged.
        var file = await PickFileFromActiveSettingsWindowAsync(new[] { ".exe" });
        if (file is not null) ViewModel.ManualTextRuntimePath = file;
    }

    private async void BrowseManualTextModel_Click(object sender, RoutedEventArgs e)
    {
        // Only .gguf files can be picked for the manual text model.
        var file = await PickFileFromActiveSettingsWindowAsync(new[] { ".gguf" });
        if (file is not null) ViewModel.ManualTextModelPath = file;
    }

    private async void VerifyAndUseManualTextAi_Click(object sender, RoutedEventArgs e)
        => await ViewModel.VerifyAndUseManualTextAiAsync();

    private async void BrowseLlamaCppLightModel_Click(object sender, RoutedEventArgs e)
    {
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppLightModelPath),
            new[] { ".gguf" },
            path => ViewModel.LlamaCppLightModelPath = path,
            source => ViewModel.LlamaCppLightModelPathSource = source);
    }

    private async void BrowseLlamaCppDefaultModel_Click(object sender, RoutedEventArgs e)
    {
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppDefaultModelPath),
            new[] { ".gguf" },
            path => ViewModel.LlamaCppDefaultModelPath = path,
            source => ViewModel.LlamaCppDefaultModelPathSource = source);
    }

    private async void BrowseLlamaCppPerformanceModel_Click(object sender, RoutedEventArgs e)
    {
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppPerformanceModelPath),
            new[] { ".gguf" },
            path => ViewModel.LlamaCppPerformanceModelPath = path,
            source => ViewModel.LlamaCppPerformanceModelPathSource = source);
    }

    private async void BrowseLlamaCppVisionModel_Click(object sender, RoutedEventArgs e)
    {
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppVisionModelPath),
            new[] { ".gguf" },
            path => ViewModel.LlamaCppVisionModelPath = path,
            source => ViewModel.LlamaCppVisionModelPathSource = source);
    }

    private async void BrowseLlamaCppMmproj_Click(object sender, RoutedEventArgs e)
    {
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppMmprojPath),
            new[] { ".gguf" },
            path => ViewModel.LlamaCppMmprojPath = path,
            source => ViewModel.LlamaCppMmprojPathSource = source);
    }

    private async void BrowseLlamaCppAudioModel_Click(object sender, RoutedEventArgs e)
    {
        // PickFileAsync sets only the path; no source property is updated for the audio model.
        var file = await PickFileAsync(new[] { ".gguf" });
        if (file is not null)
        {
            ViewModel.LlamaCppAudioModelPath = file;
        }
    }

    private async void BrowseLlamaCppAudioAdapter_Click(object sender, RoutedEventArgs e)
    {
        // Same as above: a cancel leaves the adapter path unchanged, and only the path is set.
        var file = await PickFileAsync(new[] { ".gguf" });
        if (file is not null)
        {
            ViewModel.LlamaCppAudioAdapterPath = file;
        }
    }

    private async void BrowseLlamaCppAudioMtmdCli_Click(object sender, RoutedEventArgs e)
    {
        // Only an .exe file can be chosen for the audio command-line executable.
        var file = await PickFileAsync(new[] { ".exe" });
        if (file is not null)
        {
            ViewModel.LlamaCppAudioMtmdCliExecutablePath = file;
        }
    }

    private async void BrowseLlamaCppWhisperExecutable_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same source-tracking browse helper as the other llama.cpp executables.
        await BrowsePathAsync(
            nameof(SettingsViewModel.LlamaCppWhisperExecutablePath),
            new[] { ".exe" },
            path => ViewModel.LlamaCppWhisperExecutablePath = path,
            source => ViewModel.LlamaCppWhisperExecutablePathSource = source);
    }

    private async void BrowseLlamaCppWhisperModel_Click(object sender, RoutedEventArgs e)
    {
        // Whisper models may be .gguf or .bin files. The path goes through TrySetWhisperModelPath
        // marked as a manual override, and this handler ignores that call's result.
        var file = await PickFileAsync(new[] { ".gguf", ".bin" });
        if (file is not null)
        {
            ViewModel.TrySetWhisperModelPath(file, LocalPathSource.ManualOverride);
        }
    }
}

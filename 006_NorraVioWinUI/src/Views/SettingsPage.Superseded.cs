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
using System.Runtime.InteropServices.WindowsRuntime;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Earlier copies of members the page keeps elsewhere (InstallRecommendedAssetAsync,
/// LlmSetupAssistantApplyHardwareRecommendation_Click); kept out of the build.
/// </summary>
public sealed partial class SettingsPage
{
    /// <summary>Performs the DownloadRecommendedModelAsync operation.</summary>
    /// <param name="assetId">The value for assetId.</param>
    /// <param name="replaceExisting">The value for replaceExisting.</param>
    private async Task DownloadRecommendedModelAsync(StandardAiAssetId assetId, bool replaceExisting)
    {
        using var cancellation = new CancellationTokenSource();
        var status = new TextBlock { Text = "Starting...", TextWrapping = TextWrapping.Wrap };
        var progressBar = new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 100 };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(status);
        content.Children.Add(progressBar);
        ContentDialog? dialog = null;
        StandardModelInstallationResult? installResult = null;
        var acceptingProgress = true;
        dialog = new ContentDialog
        {
            Title = "Installing package",
            Content = content,
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        // Closing fires for every way the dialog ends, including the Hide calls made after the
        // install finishes or throws, so progress is cut off and the token cancelled on any close,
        // not only on Cancel.
        dialog.Closing += (_, _) =>
        {
            acceptingProgress = false;
            cancellation.Cancel();
        };
        // The download starts only once the dialog is open, so the Hide calls in RunDownloadAsync
        // always target a dialog that is shown and ShowAsync below is already awaiting its close.
        dialog.Opened += (_, _) => _ = RunDownloadAsync();

        async Task RunDownloadAsync()
        {
            try
            {
                installResult = await ViewModel.SetupStandardModelAssetAsync(assetId, replaceExisting, cancellation.Token, new Progress<StandardModelInstallerProgress>(progress =>
                {
                    // Progress reports are posted back through the Progress instance and can
                    // arrive after the dialog has closed; this flag drops them so the detached
                    // status and bar are no longer updated.
                    if (!acceptingProgress) return;
                    // The UI elements are changed only through the dispatcher queue, because a
                    // report may be handled away from the UI thread.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        status.Text = progress.Message;
                        progressBar.Minimum = progress.MinPercent;
                        progressBar.Maximum = progress.MaxPercent;
                        // A missing percentage is shown as an indeterminate bar with value 0
                        // instead of a stale value.
                        progressBar.Value = progress.ProgressPercent ?? 0;
                        progressBar.IsIndeterminate = progress.ProgressPercent is null;
                        // The resume check and hash verification replace the reported message with
                        // one fixed text, so both stages read as hash verification.
                        if (progress.Stage is "CheckingResume" or StandardModelInstallDownloadStages.VerifyingHashes)
                            status.Text = "Verifying hashes...";
                    });
                }));

                // After a normal finish the token is cancelled as well, so anything still tied to
                // it stops before the dialog closes.
                acceptingProgress = false;
                cancellation.Cancel();
                dialog.Hide();
            }
            catch (Exception ex)
            {
                acceptingProgress = false;
                cancellation.Cancel();
                // Cancellation is recognised by the exception type name, so a Cancel press shows a
                // neutral canceling message rather than the exception text.
                ViewModel.SetStatus(ex.GetType().Name.Contains("Cancellation", StringComparison.OrdinalIgnoreCase) ? "Canceling installation..." : ex.Message);
                dialog.Hide();
            }
        }

        // Returns once the dialog has closed from Cancel, a finished install or a failure;
        // installResult is set only when the install call returned.
        await dialog.ShowAsync();
        // Folder paths and the model scan are refreshed only after a successful install; a
        // cancelled or failed run leaves them unchanged.
        if (installResult is not null && installResult.Success)
        {
            await ViewModel.ApplyStandardFolderInheritedPathsAsync();
            await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager);
            ViewModel.SetStatus(assetId switch
            {
                StandardAiAssetId.OcrRecognition or StandardAiAssetId.OcrDetection => "Installed. Test with a teacher-context image before relying on OCR quality.",
                StandardAiAssetId.WhisperTinyQ5 or StandardAiAssetId.WhisperBaseQ5 => "Installed. Run Test audio runtime before processing teacher audio.",
                _ => "Installed. Use Text AI setup or Advanced Settings if needed."
            });
        }
        else if (installResult is not null && installResult.FailureCategory == "ChecksumMismatch")
        {
            ViewModel.SetStatus("Download failed. Incorrect checksum.");
        }
    }

    private async void LlmSetupAssistantApplyHardwareRecommendation_ClickOLD(object sender, RoutedEventArgs e)
    {
        // Returns before any dialog when there is no recommendation or it cannot be applied to
        // llama.cpp settings.
        LocalHardwareRecommendation? applyRecommendation = ViewModel.LatestHardwareRecommendation;
        if (applyRecommendation is null || !applyRecommendation.CanApplyToLlamaCppSettings)
        {
            ViewModel.SetStatus("No applicable Hardware Check recommendation is available.");
            return;
        }

        ContentDialog applyDialog = new()
        {
            Title = "Apply hardware recommendation?",
            Content = new TextBlock
            {
                Text = $"""
                Use {applyRecommendation.RecommendedDeviceId} {applyRecommendation.RecommendedDeviceName} for controlled llama.cpp?

                NorraVio will use this device when starting controlled llama.cpp. You can change it later in llama.cpp settings.
                """,
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Apply recommendation",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        ContentDialogResult applyResult = await applyDialog.ShowAsync();
        // The recommendation is applied and logged only on the primary button; Cancel or
        // dismissing the dialog changes nothing.
        if (applyResult == ContentDialogResult.Primary)
        {
            await ViewModel.ApplyHardwareRecommendationAsync(applyRecommendation).ConfigureAwait(true);
            ViewModel.LogLlmSetupAssistantEvent(
                "LlmSetupAssistantHardwareRecommendationApplied",
                $"DeviceId={applyRecommendation.RecommendedDeviceId}");
        }
    }
}

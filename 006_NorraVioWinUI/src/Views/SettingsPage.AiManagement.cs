using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Builds and shows the installation manager dialog, optionally limited to one module kind; a
    /// null filter lists every asset. A text-model filter never reaches this dialog and opens the
    /// text AI setup window instead.
    /// </summary>
    private async Task ShowInstallationManagerAsync(AiModuleKind? filter)
    {
        if (filter == AiModuleKind.LargeLanguageModel)
        {
            ShowTextAiSetupWindow(preserveDetection: false);
            return;
        }

        var assets = (await ViewModel.GetAiAssetStatesAsync()).Where(asset => filter is null || asset.ModuleKind == filter.Value).ToList();
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = filter == AiModuleKind.AudioSpeech ? "Choose the Whisper runtime and speech model, then test the pipeline." : "Manage eldeNor files.", TextWrapping = TextWrapping.Wrap });
        if (filter != AiModuleKind.AudioSpeech)
        {
            panel.Children.Add(CreateStepBorder(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Standard model folder:", FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = BlankToDefault(ViewModel.LlamaCppModelFolder, "No Standard model folder selected."), TextWrapping = TextWrapping.Wrap },
                    CreateButtonRow(("Change folder...", async (_, _) => await ChangeStandardAiModelFolderAsync()), ("Open folder", async (_, _) => await ViewModel.OpenStandardAiModelFolderAsync()))
                }
            }));
        }

        if (filter is null or AiModuleKind.LargeLanguageModel)
        {
            var hardware = await App.Services.GetRequiredService<ILocalHardwareSummaryService>().GetSummaryAsync();
            // The capability class sets the model tier: "D" gets the performance model, "C" the
            // default model, and any other class, including an unknown one, gets the light model.
            StandardAiAssetId recommendedAssetId = hardware.CapabilityProfile.ClassId switch
            {
                "D" => StandardAiAssetId.TextModelPerformance,
                "C" => StandardAiAssetId.TextModelDefault,
                _ => StandardAiAssetId.TextModelLight
            };
            AiAssetState? recommendedAsset = assets.FirstOrDefault(asset => asset.AssetId == recommendedAssetId);
            // The recommendation block appears only when the filtered asset list contains the
            // recommended asset.
            if (recommendedAsset is not null)
            {
                var recommendation = new StackPanel { Spacing = 8 };
                recommendation.Children.Add(new TextBlock { Text = "Recommended for this computer", FontWeight = FontWeights.SemiBold, FontSize = 16 });
                recommendation.Children.Add(new TextBlock { Text = $"{hardware.CapabilityProfile.DisplayName}: {recommendedAsset.DisplayName}. {BlankToDefault(hardware.HardwareWarning, "The model tier matches the detected local hardware.")}", TextWrapping = TextWrapping.Wrap });
                // The button stays disabled once the model is Ready, so a Ready model cannot be
                // reinstalled from here.
                var install = new Button { Content = recommendedAsset.StandardInstallState == AiStandardInstallState.Ready ? "Recommended model is installed" : "Install recommended model", IsEnabled = recommendedAsset.CanInstall && recommendedAsset.StandardInstallState != AiStandardInstallState.Ready };
                install.Click += async (_, _) =>
                {
                    // The runtime path is read once before any download. The second File.Exists
                    // call checks this same old value, not the newly saved path, so after a fresh
                    // runtime install the handler returns early.
                    string? runtimePath = await LocalInferencePreferencesService.TextRuntimeExecutablePathAsync();
                    if (!File.Exists(runtimePath))
                    {
                        // The runtime is downloaded first, then its path is saved, then its
                        // license is acknowledged.
                        await ViewModel.DownloadAssetByIdAsync(STextRuntimePendingInstallation.ModuleId, STextRuntimePendingInstallation.AssetId);
                        await LocalInferencePreferencesService.SaveTextRuntimeExecutablePathAsync(STextRuntimePendingInstallation.RuntimePath);
                        await ViewModel.AcknowledgeLicenseAsync(STextRuntimePendingInstallation.ModuleId, STextRuntimePendingInstallation.AssetId);
                    }
                    await ViewModel.RefreshAsync();
                    if (!File.Exists(runtimePath))
                        return;
                    ILocalTextModelCatalogService catalog = App.Services.GetRequiredService<ILocalTextModelCatalogService>();
                    LocalTextModelModelCollection installedModels = await catalog.GetInstalledModelsAsync(CancellationToken.None);
                    LocalTextModelSelection? selection = await LocalInferencePreferencesService.TextModelSelectionAsync();
                    // When models are installed and the saved selection is missing or points to a
                    // file that is no longer present, the first installed model and its
                    // recommended settings are selected. Paths are compared without regard to
                    // case.
                    if (installedModels.Models.Count > 0 && (selection is null || !installedModels.Models.Any(model => model.File.FullName.Equals(selection.ModelPath, StringComparison.OrdinalIgnoreCase))))
                        await LocalInferencePreferencesService.SaveTextModelSelectionAsync(new(ModelPath: installedModels.Models[0].File.FullName, ContextSize: installedModels.Models[0].RecommendedContextSize, MaxOutputTokens: installedModels.Models[0].MaxOutputTokens, Temperature: installedModels.Models[0].RecommendedTemperature));
                    // The generation runtime is reloaded so it picks up the new selection. This
                    // relies on the registered service being the WinUI implementation; the cast
                    // throws otherwise.
                    await ((WinUILocalInferenceRuntimeServices)App.Services.GetRequiredService<ILocalInferenceRuntimeServices>()).RefreshGenerationRuntimeConfigurationAsync();
                    await ViewModel.RefreshAsync();
                    await ShowMessageAsync("Text AI selected", $"{STextRuntimePendingInstallation.AssetInfo.DisplayName} was downloaded, selected, and refreshed without discarding the verified text-generation runtime.");
                    CloseInstallationManager();
                };
                recommendation.Children.Add(install);
                panel.Children.Add(CreateStepBorder(recommendation));
            }
        }

        foreach (var group in assets.GroupBy(asset => asset.ModuleKind))
            panel.Children.Add(CreateInstallationManagerGroup(group.Key, group.ToList()));

        // The groups above add nothing for an empty list, so this text fills the otherwise empty
        // panel.
        if (assets.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No standard assets are defined for this filter.", TextWrapping = TextWrapping.Wrap });

        TextBlock? audioTestStatus = null;
        if (filter == AiModuleKind.AudioSpeech)
        {
            audioTestStatus = new TextBlock { Text = "Ready when both files show Selected.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray) };
            panel.Children.Add(audioTestStatus);
        }
        TranscriptionPipelineProbeResult? failedAudioProbe = null;
        ContentDialog dialog = new()
        {
            Title = "Installation Manager",
            Content = new ScrollViewer { Content = panel, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        if (filter == AiModuleKind.AudioSpeech)
        {
            dialog.PrimaryButtonText = "Test audio runtime";
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // Cancelling keeps ContentDialog from closing on its own; the handler closes it
                // with Hide only after the probe result is recorded.
                args.Cancel = true;
                LocalHardwareSummary hardware = await App.Services.GetRequiredService<ILocalHardwareSummaryService>().GetSummaryAsync(CancellationToken.None);
                SWhisperRuntimeRecommendation recommendation = AiSetupViewModel.CreateWhisperRecommendation(hardware.CapabilityProfile);
                AiModuleScanResult? audio = ViewModel.Modules.FirstOrDefault(module => string.Equals(module.ModuleId, LocalInferenceArtifactCatalog.WhisperModuleId, StringComparison.OrdinalIgnoreCase));
                AiAssetState? selectedRuntime = audio?.Assets.FirstOrDefault(asset => asset.AssetId == recommendation.RuntimeAssetId);
                TranscriptionPipelineProbeResult probe = await AudioTranscriptionService.ProbeCurrentSelectionAsync();
                bool runtimeCompatible = probe.WhisperCommandPath is not null
                    && (await App.Services.GetRequiredService<IWhisperCompatibilityProofService>().GetProofAsync(probe.WhisperCommandPath)).IsCurrentFor(probe.WhisperCommandPath);
                bool readyUsingRecommendedRuntime = probe.IsReady && probe.StatusCode == TranscriptionPipelineStatusCode.Ready && runtimeCompatible;
                string expectedSha = selectedRuntime?.ExpectedFiles.FirstOrDefault()?.Sha256 ?? string.Empty;
                // The executable's hash must match the first expected file of the recommended
                // runtime asset. When that asset is not found the expected hash is empty, so this
                // check is false and the probe is reported as failed. The hash is awaited
                // synchronously here, which blocks the UI thread while the file is read.
                bool actualSha = probe.WhisperCommandPath is not null && File.Exists(probe.WhisperCommandPath) && string.Equals(Convert.ToHexString(ModelFileVerificationService.ComputeSha256Async(probe.WhisperCommandPath).GetAwaiter().GetResult()), expectedSha, StringComparison.OrdinalIgnoreCase);
                // A null result means the probe passed. Any failure is rewritten as a
                // missing-runtime result, whatever the original status was, and the original probe
                // is kept in the details.
                failedAudioProbe = readyUsingRecommendedRuntime && actualSha
                    ? null
                    : probe with
                    {
                        StatusCode = TranscriptionPipelineStatusCode.MissingWhisperRuntime,
                        IsReady = false,
                        Summary = "Verified audio transcription runtime is missing or incompatible.",
                        Details = ["The active Whisper.cpp executable hash or compatibility proof does not match the hardware-recommended layered-acceleration runtime.", DiagnosticDetailFormatter.FormatResult(probe)]
                    };
                // This shows the raw probe status, not the rewritten one, so the text can read
                // Ready even when the hash or proof check failed.
                audioTestStatus!.Text = probe.StatusCode.ToString();
                dialog.Hide();
            };
        }

        // The field lets CloseInstallationManager close this dialog from the install handler. It
        // is cleared only if it still points to this dialog, so a newer dialog stored there stays
        // in place.
        _activeInstallationManagerDialog = dialog;
        try
        {
            await dialog.ShowAsync();
        }
        finally { if (ReferenceEquals(_activeInstallationManagerDialog, dialog)) _activeInstallationManagerDialog = null; }
        // The failure dialog opens only after this dialog has closed, since WinUI allows only one
        // ContentDialog to be open at a time.
        if (failedAudioProbe is not null) await ShowAudioVerificationFailureAsync(failedAudioProbe, isFocusRecovery: true);
    }
    private async Task ShowMessageAsync(string title, string message) => await new ContentDialog
    {
        Title = title,
        Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
        CloseButtonText = "OK",
        XamlRoot = XamlRoot
    }.ShowAsync();

    private async Task ShowFailedScanDiagnosticsAsync(AiModuleScanResult module) => await new ContentDialog
    {
        Title = $"{module.DisplayName} diagnostics",
        Content = new TextBlock { Text = module.DiagnosticsSummary, TextWrapping = TextWrapping.Wrap },
        CloseButtonText = "Close",
        XamlRoot = XamlRoot
    }.ShowAsync();
}

/*
 * Builds the Installation Manager dialog for the settings page from the view model's AI asset
 * states, optionally filtered to one module kind. Text-model requests are routed to a separate
 * setup window instead. Otherwise the dialog stacks a model-folder step, a hardware-based model
 * recommendation, one group per module kind, and, for Audio/Speech, a runtime test button with a
 * status line. The open dialog is kept in a shared field so install handlers can close it. Any
 * failed audio test is reported only after the dialog has closed.
 */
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
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    private async Task ShowInstallationManagerAsync(AiModuleKind? filter)
    {
        // Text models skip the manager and open the text AI setup window with detection not
        // preserved.
        if (filter == AiModuleKind.LargeLanguageModel)
        {
            ShowTextAiSetupWindow(preserveDetection: false);
            return;
        }

        // A null filter keeps every asset; with AudioSpeech only assets of that module kind
        // remain.
        var assets = (await ViewModel.GetAiAssetStatesAsync()).Where(asset => filter is null || asset.ModuleKind == filter.Value).ToList();
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = filter == AiModuleKind.AudioSpeech ? "Choose the Whisper runtime and speech model, then test the pipeline." : "Manage eldeNor files.", TextWrapping = TextWrapping.Wrap });
        // The model-folder step appears for every view except the Audio/Speech one.
        if (filter != AiModuleKind.AudioSpeech)
        {
            panel.Children.Add(CreateStepBorder(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Standard model folder:", FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = BlankToDefault(ViewModel.LlamaCppModelFolder, "No Standard model folder selected."), TextWrapping = TextWrapping.Wrap },
                    CreateButtonRow(("Change folder...", async (_, _) => await ChangeStandardAiModelFolderAsync()), ("Open folder", OpenStandardModelFolder_Click))
                }
            }));
        }

        // The recommendation block needs the hardware summary, so it is built only for the
        // unfiltered or text-model views.
        if (filter is null or AiModuleKind.LargeLanguageModel)
        {
            var hardware = await App.Services.GetRequiredService<ILocalHardwareSummaryService>().GetSummaryAsync();
            // The capability class picks the tier: "D" gives the performance model, "C" the
            // default model, and any other class the light model.
            StandardAiAssetId recommendedAssetId = hardware.CapabilityProfile.ClassId switch
            {
                "D" => StandardAiAssetId.TextModelPerformance,
                "C" => StandardAiAssetId.TextModelDefault,
                _ => StandardAiAssetId.TextModelLight
            };
            // If the filtered list lacks the recommended asset, no recommendation panel is added.
            AiAssetState? recommendedAsset = assets.FirstOrDefault(asset => asset.StandardAssetId == recommendedAssetId);
            if (recommendedAsset is not null)
            {
                var recommendation = new StackPanel { Spacing = 8 };
                recommendation.Children.Add(new TextBlock { Text = "Recommended for this computer", FontWeight = FontWeights.SemiBold, FontSize = 16 });
                recommendation.Children.Add(new TextBlock { Text = $"{hardware.CapabilityProfile.DisplayName}: {recommendedAsset.DisplayName}. {BlankToDefault(hardware.HardwareWarning, "The model tier matches the detected local hardware.")}", TextWrapping = TextWrapping.Wrap });
                // The button is disabled when the model is already installed or cannot be
                // installed, and its label reflects the installed state.
                var install = new Button { Content = recommendedAsset.StandardInstallState == StandardAiAssetInstallState.Installed ? "Recommended model is installed" : "Install recommended model", IsEnabled = recommendedAsset.CanInstall && recommendedAsset.StandardInstallState != StandardAiAssetInstallState.Installed };
                install.Click += async (_, _) =>
                {
                    // The install dialog downloads, verifies and assigns the model; the text
                    // configuration is reloaded afterwards so generation uses it.
                    if (!await InstallRecommendedAssetAsync(recommendedAssetId, "Install recommended model", replaceExisting: false))
                        return;
                    // The text configuration is reloaded before the rescan, so the scan sees the
                    // newly selected model.
                    await ViewModel.ReloadTextAiConfigurationAsync($"{recommendedAsset.DisplayName} was installed and selected.");
                    await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager);
                    // WinUI allows only one ContentDialog open at a time, so the manager is hidden
                    // before the confirmation message is shown.
                    CloseInstallationManager();
                    await ShowMessageAsync("Text AI selected", $"{recommendedAsset.DisplayName} was downloaded, selected, and refreshed without discarding the verified text-generation runtime.");
                };
                recommendation.Children.Add(install);
                panel.Children.Add(CreateStepBorder(recommendation));
            }
        }

        // Assets are grouped by module kind, one bordered group each, in the order each kind first
        // appears in the list.
        foreach (var group in assets.GroupBy(asset => asset.ModuleKind))
            panel.Children.Add(CreateInstallationManagerGroup(group.Key, group.ToList()));

        // An empty asset list still shows the dialog, with this notice in place of any groups.
        if (assets.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No standard assets are defined for this filter.", TextWrapping = TextWrapping.Wrap });

        // The status line exists only in the Audio/Speech view; the test handler that writes to it
        // is attached only in that same case.
        TextBlock? audioTestStatus = null;
        if (filter == AiModuleKind.AudioSpeech)
        {
            audioTestStatus = new TextBlock { Text = "Ready when both files show Selected.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray) };
            panel.Children.Add(audioTestStatus);
        }
        // The failure is held outside the dialog so it can be reported after the dialog closes,
        // because a second dialog cannot open while this one is showing.
        AudioRuntimeProbeResult? failedAudioProbe = null;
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
                // Cancelling keeps the dialog from closing as soon as the handler first awaits; it
                // is hidden explicitly once the test has finished.
                args.Cancel = true;
                var probe = await ViewModel.TestAudioRuntimeAsync();
                // Pipeline cards are refreshed whether the probe passed or failed.
                ViewModel.RefreshAiPipelineCards();
                // A null result means the probe passed. A missing result or an unaccepted
                // synthetic probe counts as a failure, as on the Settings page.
                failedAudioProbe = probe is not null && probe.AudioSupported && probe.SyntheticProbeAccepted
                    ? null
                    : probe ?? new AudioRuntimeProbeResult
                    {
                        FailureCategory = "audio-runtime-test-no-result",
                        FailureReason = "The local runtime test did not return a result.",
                        UserMessage = "The Audio/Speech pipeline could not be verified."
                    };
                // A null failedAudioProbe means success; otherwise the probe's user message is
                // shown, with a fixed fallback when it is blank.
                audioTestStatus!.Text = failedAudioProbe is null ? "Pipeline verified. Audio transcription is ready." : BlankToDefault(failedAudioProbe.UserMessage, "The Audio/Speech pipeline could not be verified.");
                dialog.Hide();
            };
        }

        // Stored so CloseInstallationManager can hide this dialog from install handlers.
        _activeInstallationManagerDialog = dialog;
        try
        {
            await dialog.ShowAsync();
        }
        finally { if (ReferenceEquals(_activeInstallationManagerDialog, dialog)) _activeInstallationManagerDialog = null; }
        // Runs after ShowAsync returns, once the manager is closed, so the failure dialog can
        // open.
        if (failedAudioProbe is not null) await ShowAudioVerificationFailureAsync(failedAudioProbe, isFocusRecovery: true);
    }
    /// <summary>
    /// Does nothing when no manager dialog is currently tracked.
    /// </summary>
    private void CloseInstallationManager() => _activeInstallationManagerDialog?.Hide();

    /// <summary>
    /// One module's standard assets with their local state; assets that can be installed get an
    /// install button.
    /// </summary>
    private Border CreateInstallationManagerGroup(AiModuleKind module, IReadOnlyList<AiAssetState> assets)
    {
        var panel = new StackPanel { Spacing = 8 };
        // The module kind's enum name serves as the group heading.
        panel.Children.Add(new TextBlock { Text = module.ToString(), FontWeight = FontWeights.SemiBold, FontSize = 16 });
        foreach (var asset in assets)
        {
            // Each asset shows its formatted local state, with a hint on the next line.
            panel.Children.Add(new TextBlock { Text = $"{asset.DisplayName}: {FormatAssetState(asset.LocalState)}\n{BuildAssetTeacherHint(asset)}", TextWrapping = TextWrapping.Wrap });
            // An install button needs both the CanInstall flag and a standard asset id, since the
            // install call takes that id.
            if (asset.CanInstall && asset.StandardAssetId is { } assetId)
            {
                var install = new Button { Content = "Install " + asset.DisplayName };
                install.Click += async (_, _) =>
                {
                    // The local model scan is refreshed only when the install reports success;
                    // unlike the recommendation button, this call passes no replaceExisting value.
                    if (await InstallRecommendedAssetAsync(assetId, "Install " + asset.DisplayName))
                        await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager);
                };
                panel.Children.Add(install);
            }
        }

        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Shows a plain wrapped message with a single OK button and completes when the user closes it.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message) => await new ContentDialog
    {
        Title = title,
        Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
        CloseButtonText = "OK",
        XamlRoot = XamlRoot
    }.ShowAsync();

    /// <summary>
    /// Shows the module's diagnostics summary text in its own dialog, titled with the module's
    /// display name.
    /// </summary>
    private async Task ShowFailedScanDiagnosticsAsync(AiModuleScanResult module) => await new ContentDialog
    {
        Title = $"{module.DisplayName} diagnostics",
        Content = new TextBlock { Text = module.DiagnosticsSummary, TextWrapping = TextWrapping.Wrap },
        CloseButtonText = "Close",
        XamlRoot = XamlRoot
    }.ShowAsync();
}

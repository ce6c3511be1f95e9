/*
 * Two Settings dialogs are built in code here. One adds a local model file for an image, music or
 * speech pipeline: the user picks a file, it is copied into the pipeline's model folder, and the
 * view model rescans local models and refreshes the pipeline cards. Choosing automatic setup in
 * that dialog instead passes control to the installation manager. The other dialog awaits one
 * hardware summary from the view model and renders it as text blocks. It then wires action buttons
 * to a shared handler object that holds that summary, its recommendation, the dialog and the page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.InteropServices.WindowsRuntime;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Provides the user experience for Settings content.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>Performs the PrepareModelComponentAsync operation.</summary>
    /// <param name="kind">The value for kind.</param>
    private async Task PrepareModelComponentAsync(AiPipelineKind kind)
    {
        // Any other pipeline kind throws here, before any folder is created or dialog shown.
        var title = kind switch
        {
            AiPipelineKind.ImageGeneration => "Image Generation Local Manager",
            AiPipelineKind.Songwriting => "Music Generation Local Manager",
            AiPipelineKind.TextToSpeech => "Text-to-Speech Local Manager",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

        // Missing library folders are created before the model folder path is read, so the path
        // shown to the user exists at that point.
        await ViewModel.CreateMissingModelLibraryFoldersAsync();
        var modelFolder = ViewModel.GetCreativeModelFolder(kind);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Add a locally obtained Creative model file, or use automatic setup when the official package is published. Automatic download is not available yet.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = "Model folder: " + modelFolder,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        // A ContentDialog needs XamlRoot set to this page's root before ShowAsync can show it.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = "Add model file...",
            SecondaryButtonText = "Automatic setup",
            CloseButtonText = "Cancel"
        };

        var result = await dialog.ShowAsync();
        // Automatic setup leaves this flow entirely, and the pipeline kind is mapped to a module
        // kind for the installation manager.
        if (result == ContentDialogResult.Secondary)
        {
            await ShowInstallationManagerAsync(ToModuleKind(kind));
            return;
        }

        // Cancel, or any other non-primary result, returns without touching files.
        if (result != ContentDialogResult.Primary)
            return;

        // A null or blank path from the picker ends the flow with no status change.
        var sourcePath = await PickFileAsync(new[] { ".safetensors", ".ckpt", ".onnx", ".bin", ".gguf", ".pt", ".pth" });
        if (string.IsNullOrWhiteSpace(sourcePath))
            return;

        try
        {
            Directory.CreateDirectory(modelFolder);
            // The file keeps its own name, so picking C:\Downloads\x.gguf targets
            // modelFolder\x.gguf.
            var targetPath = Path.Combine(modelFolder, Path.GetFileName(sourcePath));
            // Full paths are compared case-insensitively, so picking a file already inside the
            // model folder skips the copy but still runs the rescan below.
            if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                ViewModel.SetStatus("The selected Creative model is already in the standard model folder.");
            }
            else if (File.Exists(targetPath))
            {
                // An existing file of the same name is never overwritten, and this branch returns
                // before the rescan.
                await ShowMessageDialogAsync(
                    "Creative model already exists",
                    "A file with the same name is already in the Creative model folder. Rename or remove it before adding this file.");
                return;
            }
            else
            {
                // File.Copy without overwrite throws if the target appeared after the check; the
                // catch below shows that message.
                File.Copy(sourcePath, targetPath);
                ViewModel.SetStatus("Creative model added to the standard model folder.");
            }


            // The rescan runs before the cards refresh, so the cards can reflect the newly added
            // file.
            await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromSetupAssistant);
            ViewModel.RefreshAiPipelineCards();
        }
        catch (Exception ex)
        {
            // Folder creation, copy and rescan failures all end up here as one message dialog
            // showing the exception text.
            await ShowMessageDialogAsync("Creative model could not be added", ex.Message);
        }
    }


    /// <summary>
    /// The click handler never reads sender or e, so the page and empty event args are passed only
    /// to satisfy its signature.
    /// </summary>
    private Task ShowHardwareCheckDialogAsync() => ShowHardwareCheckButton_Click(this, new RoutedEventArgs());

    /// <summary>Handles the ShowHardwareCheckButton_Click event.</summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event data.</param>
    private async Task ShowHardwareCheckButton_Click(object sender, RoutedEventArgs e)
    {
        // Every block in this dialog, and the handler object below, uses this single summary
        // snapshot; values that change while the dialog is open are not shown.
        var summary = await ViewModel.GetLocalHardwareSummaryAsync();
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Hardware Check is advisory. It uses recorded standardized success where available and otherwise conservative detection. It changes settings only after you click Apply recommendation; opening this dialog does not run a benchmark or download models.",
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(CreateTextBlock("Summary", $"CPU: {summary.CpuSummary}\nLocal AI provider: {summary.EldeNorProviderDisplay}\nCurrent llama.cpp device setting: {summary.CurrentLlamaDeviceSelectionDisplay}", selectable: true));

        var profile = summary.CapabilityProfile;
        content.Children.Add(CreateTextBlock(
            "Conservative capability profile",
            $"{profile.DisplayName}\nModel guidance: {profile.ModelTier}\nContext guidance: {profile.RecommendedContextSize} tokens\nVision: {profile.VisionGuidance}\nSpeech: {profile.WhisperProfile}\nEvidence: {profile.EvidenceSource}",
            selectable: true));

        if (!summary.LlamaCppExecutableConfigured)
            content.Children.Add(CreateTextBlock("Detection status", "Hardware Check cannot detect llama.cpp devices yet because llama-server is not configured. Configure controlled llama.cpp first.", selectable: true));

        // Any processing mode other than ControlledLlamaCppServer, compared case-insensitively,
        // adds the provider note.
        if (!string.Equals(ViewModel.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
            content.Children.Add(CreateTextBlock("Provider note", "Current LLM provider is LM Studio / Local HTTP API. Hardware Check can still show local device information, but llama.cpp device recommendations apply only when Controlled llama.cpp is selected.", selectable: true));

        // An empty GPU list gets one explanatory block; otherwise a heading is followed by one
        // block per device.
        if (summary.Gpus.Count == 0)
        {
            content.Children.Add(CreateTextBlock("Detected AI devices", "No GPU devices were reported by llama.cpp device detection.", selectable: true));
        }
        else
        {
            content.Children.Add(new TextBlock { Text = "Detected AI devices", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            foreach (var gpu in summary.Gpus)
            {
                var detail = $"{gpu.DisplayName}\nDevice: {gpu.DeviceId} | Backend: {gpu.BackendKind} | Class: {gpu.DeviceClass}\nMemory: {gpu.MemorySummary}";
                // The "best for llama" flag takes precedence, and the device's own reason is shown
                // only for devices without that flag.
                if (gpu.IsLikelyBestForLlama)
                    detail += "\nRecommendation: recommended for local LLM.";
                else if (!string.IsNullOrWhiteSpace(gpu.RecommendationReason))
                    detail += "\nRecommendation: " + gpu.RecommendationReason;
                content.Children.Add(CreateTextBlock("Device", detail, selectable: true));
            }
        }

        var recommendation = summary.Recommendation;
        // The warning is appended whether or not a recommendation exists, so a current issue still
        // shows beside the "looks reasonable" text.
        var recommendationText = recommendation.HasRecommendation
            ? $"Recommended llama.cpp device:\n{recommendation.RecommendedDeviceId} {recommendation.RecommendedDeviceName}\n\nReason:\n{recommendation.Reason}\n\nCurrent selection:\n{recommendation.CurrentSelectionDisplay}"
            : "No stronger eldeNor accelerator was detected.\nCurrent device selection looks reasonable.";
        if (!string.IsNullOrWhiteSpace(recommendation.Warning))
            recommendationText += "\n\nCurrent issue:\n" + recommendation.Warning;
        content.Children.Add(CreateTextBlock("Recommendation", recommendationText, selectable: true));

        if (!string.IsNullOrWhiteSpace(summary.HardwareWarning))
            content.Children.Add(CreateTextBlock("Hardware note", summary.HardwareWarning, selectable: true));

        // This note appears only when both an integrated and a discrete GPU are reported.
        if (summary.HasIntegratedGpu && summary.HasDiscreteGpu)
            content.Children.Add(CreateTextBlock("Dual-GPU known issue", "Auto tries compatible discrete GPUs before integrated GPUs and CPU. Check the runtime diagnostics to confirm the device used, including any fallback after a failed startup.", selectable: true));

        // A hardware warning containing "not available" appears a second time under the Detection
        // status heading.
        if (!string.IsNullOrWhiteSpace(summary.HardwareWarning) && summary.HardwareWarning.Contains("not available", StringComparison.OrdinalIgnoreCase))
            content.Children.Add(CreateTextBlock("Detection status", summary.HardwareWarning, selectable: true));

        // The content is wrapped in a scroll viewer capped at 560 pixels, so long device lists
        // scroll inside the dialog.
        var dialog = new ContentDialog
        {
            Title = "EldeNor Hardware Check",
            Content = new ScrollViewer { Content = content, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };

        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The button is disabled whenever the recommendation cannot be applied to the llama.cpp
        // settings.
        var applyRecommendationButton = new Button
        {
            Content = "Apply recommendation",
            IsEnabled = recommendation.CanApplyToLlamaCppSettings
        };
        // The dialog's buttons share one handler object that holds this dialog and the summary
        // read when it opened.
        var handlers = new HardwareCheckDialogHandlers { hardwareDialog = dialog, recommendation = recommendation, page = this, summary = summary };
        // All three buttons are subscribed to methods of the same handler instance, so each click
        // sees the same dialog and summary.
        applyRecommendationButton.Click += handlers.OnApplyRecommendationClick;
        actionsPanel.Children.Add(applyRecommendationButton);

        var openLlmSettingsButton = new Button { Content = "Open LLM settings" };
        openLlmSettingsButton.Click += handlers.OnOpenLlamaSettingsClick;
        actionsPanel.Children.Add(openLlmSettingsButton);

        var copyDiagnosticsButton = new Button { Content = "Copy diagnostics" };
        copyDiagnosticsButton.Click += handlers.OnCopyDiagnosticsClick;
        actionsPanel.Children.Add(copyDiagnosticsButton);
        // The action row is added after the recommendation blocks, so it sits inside the scrolling
        // content below them.
        content.Children.Add(actionsPanel);

        content.Children.Add(CreateTextBlock(
            "Startup test",
            "Coming later: start selected llama.cpp model and check /health. To test the selected model/device now, open llama.cpp settings and run the existing runtime test.",
            selectable: true));

        // The performance test panel is appended last, below the startup test text.
        content.Children.Add(CreateDisabledPerformanceTestPanel());

        // The method completes only when the dialog closes, and the close result is ignored.
        await dialog.ShowAsync();
    }
}

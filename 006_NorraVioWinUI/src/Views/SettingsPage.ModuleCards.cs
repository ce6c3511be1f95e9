/*
 * Builds the settings-page card that shows one AI module's scan result together with the states of
 * its assets. CreateModuleManagementCard stacks summary text, a file-state panel, a recommended
 * next step and a recommended-assets panel. It then adds a row of action buttons: four run the
 * async callbacks the caller passes in, and the module kind chooses any extra setup-assistant
 * buttons. The helper methods total or test counts across the asset list with Sum, Any and Where,
 * and the static helpers build multi-line text for each module kind. The file-state and next-step
 * helpers write model-library log events whenever they run, so each rebuild of a card logs again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Assembles the card from top to bottom. The module's CanOpenSettings, CanVerify and
    /// CanShowDiagnostics flags set whether the matching buttons are enabled. The kind-specific
    /// setup and hardware buttons are never disabled. Each button awaits its callback inside an
    /// async void click handler, so the card does not track when the callback finishes.
    /// </summary>
    private Border CreateModuleManagementCard(
        AiModuleScanResult module,
        IReadOnlyList<AiAssetState> assets,
        Func<Task> openSettings,
        Func<Task> verify,
        Func<Task> openFolder,
        Func<Task> showDiagnostics)
    {
        StackPanel panel = new() { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = module.DisplayName, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = module.ShortPurpose, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = $"Status: {module.StatusText}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // File counts and warnings sit directly under the status line, before the folder and the
        // configured, detected and verification summaries.
        panel.Children.Add(CreateModuleFileStatePanel(module, assets));

        panel.Children.Add(new TextBlock
        {
            Text = $"Expected folder: {module.ExpectedFolderDisplay}",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Configured:\n{module.ConfiguredSummary}",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Detected:\n{module.DetectedSummary}",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Verification:\n{module.VerificationSummary}",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        // The next-step text comes from BuildTeacherReadableNextStep, which can replace the
        // module's own RecommendedNextStep and logs an event every time a card is built.
        panel.Children.Add(new TextBlock
        {
            Text = $"Recommended next step:\n{BuildTeacherReadableNextStep(module, assets)}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateRecommendedAssetsPanel(module, assets));

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button openButton = new() { Content = "Open settings", IsEnabled = module.CanOpenSettings };
        openButton.Click += async (_, _) => await openSettings();
        actions.Children.Add(openButton);

        Button verifyButton = new() { Content = "Verify", IsEnabled = module.CanVerify };
        verifyButton.Click += async (_, _) => await verify();
        actions.Children.Add(verifyButton);

        // No per-module folder flag is checked here: the button is enabled for every module except
        // a planned one.
        Button folderButton = new() { Content = "Open folder", IsEnabled = !module.IsPlanned };
        folderButton.Click += async (_, _) => await openFolder();
        actions.Children.Add(folderButton);

        Button diagnosticsButton = new() { Content = "Show diagnostics", IsEnabled = module.CanShowDiagnostics };
        diagnosticsButton.Click += async (_, _) => await showDiagnostics();
        actions.Children.Add(diagnosticsButton);

        // Only the language-model, audio and vision kinds get extra buttons, and only the
        // language-model kind gets the hardware check. Every other kind keeps just the four common
        // actions.
        if (module.Kind == AiModuleKind.LargeLanguageModel)
        {
            Button llmSetupButton = new() { Content = "Run setup assistant" };
            llmSetupButton.Click += (_, _) => ShowLlmSetupAssistantWindow();
            actions.Children.Add(llmSetupButton);

            Button hardwareButton = new() { Content = "Run Hardware Check" };
            hardwareButton.Click += async (_, _) => await ShowHardwareCheckDialogAsync();
            actions.Children.Add(hardwareButton);
        }
        else if (module.Kind == AiModuleKind.AudioSpeech)
        {
            Button audioSetupButton = new() { Content = "Run setup assistant" };
            audioSetupButton.Click += (_, _) => ShowAudioSetupAssistantWindow();
            actions.Children.Add(audioSetupButton);
        }
        else if (module.Kind == AiModuleKind.ImageVision)
        {
            Button visionSetupButton = new() { Content = "Run setup assistant" };
            visionSetupButton.Click += (_, _) => ShowVisionSetupAssistantWindow();
            actions.Children.Add(visionSetupButton);
        }

        panel.Children.Add(actions);
        // The outer card uses 12 padding, while the nested assets panel uses 10, so the inner
        // border sits visibly inside the outer one.
        return new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = panel };
    }

    private Border CreateModuleFileStatePanel(AiModuleScanResult module, IReadOnlyList<AiAssetState> assets)
    {
        // These totals cover every asset of the module. For example, two assets with
        // DetectedFileCount 2 and 1 give detected = 3.
        int detected = assets.Sum(asset => asset.DetectedFileCount);
        int configured = assets.Sum(asset => asset.ConfiguredFileCount);
        int missing = assets.Sum(asset => asset.MissingConfiguredFileCount);
        int external = assets.Sum(asset => asset.ExternalConfiguredFileCount);

        StackPanel panel = new() { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = "Files",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // Vision and audio modules use their own row builders. Every other kind gets the generic
        // three-line count summary built from the totals above.
        string rows = module.Kind switch
        {
            AiModuleKind.ImageVision => BuildVisionFileStateRows(assets, module),
            AiModuleKind.AudioSpeech => BuildAudioFileStateRows(assets, module),
            _ => $"Detected in folder: {detected}\nConfigured: {configured}\nMissing configured files: {missing}"
        };

        // The vision and audio rows already end with a "Verification:" section, so only the
        // generic summary gets the module status appended. For example, "Detected in folder:
        // 3\nConfigured: 1\nMissing configured files: 0" becomes that text followed by a blank
        // line, "Verification:" and StatusText.
        if (!rows.Contains("Verification:", StringComparison.OrdinalIgnoreCase))
        {
            rows = $"{rows}\n\nVerification:\n{module.StatusText}";
        }

        panel.Children.Add(new TextBlock
        {
            Text = rows,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });

        // Adds a warning block for each affected asset and logs it. An asset that has both missing
        // and external configured files produces two blocks and two log events.
        foreach (AiAssetState asset in assets.Where(asset => asset.MissingConfiguredFileCount > 0 || asset.ExternalConfiguredFileCount > 0))
        {
            if (asset.MissingConfiguredFileCount > 0)
            {
                LogModelLibraryEvent("ModelLibraryConfiguredFileMissing", $"ModuleKind={asset.ModuleKind}; AssetKind={asset.AssetKind}; Count={asset.MissingConfiguredFileCount}");
                panel.Children.Add(CreateTextBlock("Configured file is missing", asset.MissingConfiguredFileSummary, true));
            }

            if (asset.ExternalConfiguredFileCount > 0)
            {
                LogModelLibraryEvent("ModelLibraryConfiguredFileOutsideRoot", $"ModuleKind={asset.ModuleKind}; AssetKind={asset.AssetKind}; Count={asset.ExternalConfiguredFileCount}");
                panel.Children.Add(CreateTextBlock("External custom path", asset.ExternalConfiguredFileSummary, true));
            }
        }

        if (external > 0 && assets.All(asset => asset.ExternalConfiguredFileCount == 0))
        {
            panel.Children.Add(CreateTextBlock("External custom path", "A configured file is outside the local model folder. That is allowed, but it will not appear as a managed folder file.", true));
        }

        // The file-state panel is framed by the shared step border rather than the card border
        // used below.
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// The vision rows report detected model and projector files separately, and they map the
    /// module status to a configured-pair label. ConfiguredNotVerified gives the hedged label,
    /// VerifiedLocally gives "configured", and any other status gives "not configured". The
    /// verification line is the same fixed text whatever the status.
    /// </summary>
    private static string BuildVisionFileStateRows(IReadOnlyList<AiAssetState> assets, AiModuleScanResult module)
    {
        int visionModels = assets.Where(asset => asset.AssetKind == AiAssetKind.VisionModel).Sum(asset => asset.DetectedFileCount);
        int projectors = assets.Where(asset => asset.AssetKind == AiAssetKind.VisionProjector).Sum(asset => asset.DetectedFileCount);
        string configured = module.Status == AiModuleStatus.ConfiguredNotVerified
            ? "configured, pairing/quality not verified here"
            : module.Status == AiModuleStatus.VerifiedLocally
                ? "configured"
                : "not configured";

        return $"Vision models detected: {visionModels}\nProjector candidates detected: {projectors}\nConfigured pair: {configured}\n\nVerification:\nOCR quality not verified";
    }

    private static string BuildAudioFileStateRows(IReadOnlyList<AiAssetState> assets, AiModuleScanResult module)
    {
        int whisperModels = assets.Where(asset => asset.AssetKind == AiAssetKind.WhisperModel).Sum(asset => asset.DetectedFileCount);
        // Answers "yes" only when some Whisper asset has at least one configured file and none
        // missing. A Whisper asset with ConfiguredFileCount 1 and MissingConfiguredFileCount 1
        // gives "no".
        bool configuredModel = assets.Any(asset => asset.AssetKind == AiAssetKind.WhisperModel && asset.ConfiguredFileCount > 0 && asset.MissingConfiguredFileCount == 0);
        return $"Whisper models detected: {whisperModels}\nConfigured model exists: {(configuredModel ? "yes" : "no")}\n\nVerification:\n{module.StatusText}";
    }

    /// <summary>
    /// The switch arms are tried in order and the first match wins. For audio, a Stale status is
    /// therefore reported even when files were detected but none configured. Any case without its
    /// own arm falls back to module.RecommendedNextStep.
    /// </summary>
    private string BuildTeacherReadableNextStep(AiModuleScanResult module, IReadOnlyList<AiAssetState> assets)
    {
        bool hasDetected = assets.Any(asset => asset.DetectedFileCount > 0);
        // An asset whose configured files are partly missing does not count as configured, so it
        // can trigger the "detected but not configured" advice.
        bool hasConfigured = assets.Any(asset => asset.ConfiguredFileCount > 0 && asset.MissingConfiguredFileCount == 0);
        bool hasMissing = assets.Any(asset => asset.MissingConfiguredFileCount > 0);

        string recommendation = module.Kind switch
        {
            AiModuleKind.LargeLanguageModel when hasDetected && !hasConfigured => "Detected GGUF files, but no text model is configured. Run LLM setup assistant.",
            AiModuleKind.ImageVision when hasDetected && !hasConfigured => "Vision files were detected, but a model/projector pair is not configured. Run Image/Vision setup assistant.",
            AiModuleKind.AudioSpeech when module.Status == AiModuleStatus.Stale => "Whisper model configured, but runtime verification is stale. Run Audio/Speech setup assistant or Test audio runtime.",
            AiModuleKind.AudioSpeech when hasDetected && !hasConfigured => "Whisper model files were detected. Run Audio/Speech setup assistant.",
            _ => module.RecommendedNextStep
        };

        // hasMissing only feeds this log entry; it does not affect which recommendation is chosen.
        LogModelLibraryEvent("ModelLibraryRecommendedNextStepShown", $"ModuleKind={module.Kind}; ModuleStatus={module.Status}; HasDetected={hasDetected}; HasConfigured={hasConfigured}; HasMissing={hasMissing}");
        return recommendation;
    }

    /// <summary>
    /// Lists each asset in its own bordered sub-panel with its status, folder, detected and
    /// configured summaries, plus a hint. Buttons appear only where the asset allows them. The
    /// closing package note is always appended, even when the list is empty.
    /// </summary>
    private Border CreateRecommendedAssetsPanel(AiModuleScanResult module, IReadOnlyList<AiAssetState> assets)
    {
        StackPanel panel = new() { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = "Recommended assets",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // An empty asset list shows a placeholder message instead of sub-panels.
        if (assets.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No recommended asset placeholders are defined for this module yet.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (AiAssetState asset in assets)
            {
                StackPanel assetPanel = new() { Spacing = 4 };
                assetPanel.Children.Add(new TextBlock
                {
                    Text = FormatRecommendedAssetName(asset),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                assetPanel.Children.Add(new TextBlock
                {
                    Text = $"Status: {FormatAssetState(asset.LocalState)}\nFolder: {asset.ExpectedFolderDisplay}\nDetected: {asset.DetectedFileSummary}\nConfigured: {asset.ConfiguredFileSummary}\nPackage downloads are verified before activation.\n\n{BuildAssetTeacherHint(asset)}",
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                });

                if (asset.CanOpenFolder || asset.CanRunSetupAssistant)
                {
                    // Buttons are first collected as label/handler pairs. Because the enclosing
                    // check requires at least one flag, the row is never built empty.
                    List<(string Label, RoutedEventHandler Handler)> assetButtons = new();
                    if (asset.CanOpenFolder)
                    {
                        // The lambda captures the foreach variable. C# gives each iteration its
                        // own copy, so each button opens its own asset's folder.
                        assetButtons.Add(("Open folder", (_, _) => OpenExistingPath(asset.ExpectedFolderPath, "The expected asset folder does not exist yet.")));
                    }

                    if (asset.CanRunSetupAssistant)
                    {
                        // The assistant is chosen by the module kind, not the asset kind, so every
                        // asset button on one card opens the same assistant.
                        assetButtons.Add(("Run setup assistant", (_, _) => OpenSetupAssistantForModule(module.Kind)));
                    }

                    assetPanel.Children.Add(CreateButtonRow(assetButtons.ToArray()));
                }

                panel.Children.Add(CreateStepBorder(assetPanel));
            }
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Managed packages are downloaded into a resumable cache, verified with SHA-256, and installed as versioned folders. Manually added files are never removed automatically.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = panel
        };
    }

    /// <summary>
    /// Gives fixed friendly names to the four known asset kinds. Any other kind falls back to the
    /// asset's own DisplayName.
    /// </summary>
    private static string FormatRecommendedAssetName(AiAssetState asset)
    {
        return asset.AssetKind switch
        {
            AiAssetKind.TextModel => "Local text model",
            AiAssetKind.VisionModel => "Vision model",
            AiAssetKind.VisionProjector => "Matching projector/mmproj",
            AiAssetKind.WhisperModel => "Whisper speech model",
            _ => asset.DisplayName
        };
    }
}

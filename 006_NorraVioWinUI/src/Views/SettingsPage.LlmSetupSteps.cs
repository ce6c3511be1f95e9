/*
 * Builds the step cards of the large-language-model setup assistant on the settings page, with
 * separate steps for the controlled llama.cpp path and the LM Studio / local HTTP API path. Each
 * Create…Step method fills a StackPanel with a header, inputs bound by ViewModel property name,
 * status texts and a button row, then wraps it through CreateStepBorder. Buttons call into the
 * ViewModel and log assistant events before and after tests and saves. Status and checklist texts
 * are plain strings read when the step is built, so they show the values of that moment until the
 * step is built again. Helper methods at the end scan the configured model folder for .gguf files
 * and derive display hints from file names.
 */
using System.Net.Http.Json;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SoldeRen.Repository.Contracts;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// LM Studio configuration step: each input is tied to a ViewModel property by its nameof
    /// string, so a rename there has to keep these arguments in step.
    /// </summary>
    private Border CreateLmStudioSetupStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("3. Configure provider - LM Studio / Local HTTP API"));
        panel.Children.Add(new TextBlock
        {
            Text = "LM Studio owns model loading and runtime choices. NorraVio will not auto-load LM Studio models or fall back to llama.cpp when LM Studio is selected.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(BoundTextBox("Server address", nameof(ViewModel.AiBaseUrl)));
        // The two numeric arguments are the lower and upper limits; double.NaN is passed as the
        // upper one wherever only a minimum is given.
        panel.Children.Add(BoundNumberBox("Timeout seconds", nameof(ViewModel.AiRequestTimeoutSeconds), 1, double.NaN));
        panel.Children.Add(BoundTextBox("Model name", nameof(ViewModel.AiModelName), "Leave empty to use first loaded LM Studio model"));
        panel.Children.Add(BoundComboBox("Available models", ViewModel.AvailableAiModels, nameof(ViewModel.SelectedAvailableAiModel)));
        panel.Children.Add(BoundNumberBox("Temperature", nameof(ViewModel.AiTemperature), 0, 2));
        panel.Children.Add(BoundNumberBox("Top-p", nameof(ViewModel.LocalHttpTopP), 0, 1));
        panel.Children.Add(BoundNumberBox("Repeat penalty", nameof(ViewModel.LocalHttpRepeatPenalty), 0, 2));
        // Seed and GPU offload layers take -1 as their lowest value, one below the zero floor of
        // the sampling inputs.
        panel.Children.Add(BoundNumberBox("Seed", nameof(ViewModel.LocalHttpSeed), -1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Material", nameof(ViewModel.AiMaxTokensMaterial), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Worksheet", nameof(ViewModel.AiMaxTokensWorksheet), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Lesson", nameof(ViewModel.AiMaxTokensLesson), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Context window", nameof(ViewModel.LocalHttpContextWindow), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("GPU offload layers", nameof(ViewModel.LocalHttpGpuOffloadLayers), -1, double.NaN));
        panel.Children.Add(BoundCheckBox("This local provider/model supports image understanding", nameof(ViewModel.LocalHttpApiSupportsImageUnderstanding)));
        // Each tuple pairs a button label with its click handler; handlers discard sender and
        // event arguments.
        panel.Children.Add(CreateButtonRow(
            ("Test connection", async (_, _) =>
            {
                // The start event is logged before the test and the completed event after it,
                // carrying the status text the test left in AiConnectionStatusText, shortened by
                // TrimForDiagnostics.
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLmStudioTestStarted");
                await ViewModel.TestEldeNorConnectionAsync();
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLmStudioTestCompleted", "Status=" + TrimForDiagnostics(ViewModel.AiConnectionStatusText));
            }),
            ("Refresh models", async (_, _) => await ViewModel.RefreshEldeNorModelsAsync()),
            ("Use selected model", (_, _) => ViewModel.ApplySelectedAiModel()),
            ("Open advanced settings", AsyncHandler(() => OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync()))))
            );
        // The status text is copied now, so a later test result does not change this card until
        // the step is rebuilt.
        panel.Children.Add(CreateStatusText("Connection status", ViewModel.AiConnectionStatusText));
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// llama.cpp device step: shows the current device id and a hardware recommendation read once
    /// while the step is built.
    /// </summary>
    private Border CreateLlmSetupDeviceStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("4. Device recommendation"));
        panel.Children.Add(CreateStatusText("Current llama.cpp device setting", ViewModel.LlamaCppSelectedDeviceId));
        var recommendationText = "Run Hardware Check to refresh the current recommendation.";
        // Kept outside the try so the Apply button's handler can reach it; it stays null when
        // reading the summary fails before assignment.
        LocalHardwareRecommendation? recommendation = null;
        try
        {
            // Waits synchronously for the hardware summary so the recommendation text exists
            // before the panel is assembled.
            var summary = ViewModel.GetLocalHardwareSummaryAsync().GetAwaiter().GetResult();
            recommendation = summary.Recommendation;
            ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantHardwareRecommendationShown", $"HasRecommendation={recommendation.HasRecommendation}; CanApply={recommendation.CanApplyToLlamaCppSettings}");
            // With a recommendation the text has three lines: device id and name, reason, warning;
            // otherwise a fixed message is shown.
            recommendationText = recommendation.HasRecommendation
                ? $"{recommendation.RecommendedDeviceId} {recommendation.RecommendedDeviceName}\n{recommendation.Reason}\n{recommendation.Warning}"
                : "No stronger eldeNor device recommendation is available.";
        }
        catch
        {
            // Any exception falls back to this text. If it is raised after the summary was read,
            // recommendation keeps its value and Apply can still use it.
            recommendationText = "Hardware recommendation is not available yet.";
        }

        panel.Children.Add(CreateStatusText("Hardware recommendation", recommendationText));
        panel.Children.Add(new TextBlock
        {
            Text = "Known issue: On some dual-GPU laptops, Auto may choose the integrated GPU.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateButtonRow(
            ("Run Hardware Check", async (_, _) => await ShowHardwareCheckDialogAsync()),
            ("Apply recommendation", (_, _) =>
            {
                // Acts only when a recommendation exists and reports that it can be applied to
                // llama.cpp settings; a null recommendation or a false flag makes the click do
                // nothing.
                if (recommendation?.CanApplyToLlamaCppSettings is true)
                {
                    // The returned task is discarded, so the applied event below is logged right
                    // after the apply starts, without waiting for it to finish.
                    _ = ViewModel.ApplyHardwareRecommendationAsync(recommendation);
                    ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantHardwareRecommendationApplied", $"Device={recommendation.RecommendedDeviceId}");
                }
            }),
            ("Open advanced settings", AsyncHandler(() => OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync()))))
            );
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Replaces the device step on the LM Studio path, which has no device choice here.
    /// </summary>
    private Border CreateLmStudioDeviceSkipStep()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(CreateStepHeader("4. Device recommendation"));
        panel.Children.Add(new TextBlock
        {
            Text = "Device recommendation is skipped because LM Studio manages model runtime outside NorraVio.",
            TextWrapping = TextWrapping.Wrap
        });
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Final step for controlled llama.cpp: a checklist of configured paths and the current device,
    /// plus save, runtime test and log buttons.
    /// </summary>
    private Border CreateControlledLlamaTestStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("5. Test and save"));
        // Paths are passed through ConfiguredFileText or ConfiguredFolderText, while the device id
        // is printed as is.
        panel.Children.Add(CreateStatusText("Checklist", $"Provider: Controlled llama.cpp\nllama-server executable: {ConfiguredFileText(ViewModel.LlamaCppExecutablePath)}\nDefault model: {ConfiguredFileText(ViewModel.LlamaCppDefaultModelPath)}\nLight model: {ConfiguredFileText(ViewModel.LlamaCppLightModelPath)}\nDevice: {ViewModel.LlamaCppSelectedDeviceId}\nModel library: {ConfiguredFolderText(ViewModel.LlamaCppModelFolder)}"));
        panel.Children.Add(CreateButtonRow(
            ("Save", async (_, _) =>
            {
                // SaveAsync is awaited first, so the pipeline cards are refreshed and the save is
                // logged only after saving completes.
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantSaved", "Step=TestAndSave; Provider=ControlledLlamaCppServer");
            }),
            ("Test controlled llama.cpp", async (_, _) =>
            {
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLlamaTestStarted");
                // The runtime test reports into the same AiConnectionStatusText the LM Studio test
                // uses, which is why that field is logged here too.
                await ViewModel.TestLlamaCppRuntimeAsync();
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLlamaTestCompleted", "Status=" + TrimForDiagnostics(ViewModel.AiConnectionStatusText));
            }),
            ("Open logs", (_, _) => OpenExistingPath(ViewModel.GetLlamaCppLogsFolderPath(), "No runtime log has been written yet.")))
            );
        // Status copied at build time, like the other status cards.
        panel.Children.Add(CreateStatusText("Runtime status", ViewModel.AiConnectionStatusText));
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Final step for LM Studio; unlike the llama.cpp version it shows no live status card.
    /// </summary>
    private Border CreateLmStudioTestStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("5. Test and save"));
        // The checklist reports only whether endpoint and model name are present, not their
        // values; a whitespace-only value counts as missing.
        panel.Children.Add(CreateStatusText("Checklist", $"Provider: LM Studio / Local HTTP API\nEndpoint: {(string.IsNullOrWhiteSpace(ViewModel.AiBaseUrl) ? "missing" : "configured")}\nConnection: {BlankToDefault(ViewModel.AiConnectionStatusText, "not tested")}\nModel: {(string.IsNullOrWhiteSpace(ViewModel.AiModelName) ? "not selected" : "selected")}"));
        panel.Children.Add(CreateButtonRow(
            ("Save", async (_, _) =>
            {
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                // Logs the provider as LocalHttpApi so saves from the two paths can be told apart.
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantSaved", "Step=TestAndSave; Provider=LocalHttpApi");
            }),
            ("Test connection", async (_, _) =>
            {
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLmStudioTestStarted");
                await ViewModel.TestEldeNorConnectionAsync();
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantLmStudioTestCompleted", "Status=" + TrimForDiagnostics(ViewModel.AiConnectionStatusText));
            }),
            ("Refresh models", async (_, _) => await ViewModel.RefreshEldeNorModelsAsync()))
            );
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Summary card for controlled llama.cpp; the verification line is fixed text, while the status
    /// line comes from ControlledLlamaSetupStatus.
    /// </summary>
    private Border CreateControlledLlamaSummaryStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("6. Summary"));
        // Model paths are passed through FileNameOrNotConfigured and the model folder falls back
        // to "not configured" when blank.
        panel.Children.Add(CreateStatusText("Setup summary", $"Capability:\nLarge Language Model\n\nProvider:\nControlled llama.cpp\n\nConfigured files:\nLight model: {FileNameOrNotConfigured(ViewModel.LlamaCppLightModelPath)}\nDefault model: {FileNameOrNotConfigured(ViewModel.LlamaCppDefaultModelPath)}\nPerformance model: {FileNameOrNotConfigured(ViewModel.LlamaCppPerformanceModelPath)}\n\nRuntime/settings:\nDevice: {ViewModel.LlamaCppSelectedDeviceId}\nModel library: {BlankToDefault(ViewModel.LlamaCppModelFolder, "not configured")}\n\nVerification:\nConfigured, runtime test recommended\n\nStatus:\n{ControlledLlamaSetupStatus()}\n\nNext step:\nRun a controlled llama.cpp test or generate a small material."));
        panel.Children.Add(CreateButtonRow(("Open advanced settings", AsyncHandler(() => OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync())))));
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Summary card for LM Studio; verification shows the last connection status or a prompt to
    /// test, and the status comes from BuildLlmSetupStatus.
    /// </summary>
    private Border CreateLmStudioSummaryStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("6. Summary"));
        panel.Children.Add(CreateStatusText("Setup summary", $"Capability:\nLarge Language Model\n\nProvider:\nLM Studio / Local HTTP API\n\nConfigured files:\nLM Studio manages local model files outside this assistant.\n\nRuntime/settings:\nEndpoint: {BlankToDefault(ViewModel.AiBaseUrl, "not configured")}\nModel: {BlankToDefault(ViewModel.AiModelName, "not selected")}\n\nVerification:\n{BlankToDefault(ViewModel.AiConnectionStatusText, "Connection test recommended.")}\n\nStatus:\n{BuildLlmSetupStatus()}\n\nNext step:\nRun Test connection or generate a small material."));
        panel.Children.Add(CreateButtonRow(("Open advanced settings", AsyncHandler(() => OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync())))));
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Checks files on disk, not saved settings: the executable must exist and at least one of the
    /// light, default or performance model files must exist.
    /// </summary>
    private string ControlledLlamaSetupStatus()
    {
        if (!File.Exists(ViewModel.LlamaCppExecutablePath))
        {
            return "Installed, not configured";
        }

        // For example, with the executable present but no model file found, this branch returns
        // the same text as a missing executable; a single existing model file is enough to pass.
        if (!File.Exists(ViewModel.LlamaCppLightModelPath) && !File.Exists(ViewModel.LlamaCppDefaultModelPath) && !File.Exists(ViewModel.LlamaCppPerformanceModelPath))
        {
            return "Installed, not configured";
        }

        // Reaching here never means a test ran; verification is left to the test buttons.
        return "Configured, not verified";
    }
    private static TextBlock CreateStepHeader(string text)
        => new() { Text = text, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shared frame for steps, status texts and choice cards; no BorderBrush is set here, so choice
    /// cards set their own.
    /// </summary>
    private static Border CreateStepBorder(UIElement child)
        => new() { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = child };
    /// <summary>
    /// Title and body stacked inside a bordered frame; the body wraps so long multi-line checklists
    /// fit.
    /// </summary>
    private static Border CreateStatusText(string title, string body)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        return CreateStepBorder(panel);
    }
    /// <summary>
    /// Convenience overload for a card that is not marked as selected.
    /// </summary>
    private static Border CreateProviderChoiceCard(string title, string body, Func<Task> apply)
        => CreateProviderChoiceCard(title, body, false, apply);
    /// <summary>
    /// Card used to pick a provider: a two-column header puts the title in the star column and,
    /// when selected, a "Selected" badge in the auto column.
    /// </summary>
    private static Border CreateProviderChoiceCard(string title, string body, bool selected, Func<Task> apply)
    {
        var panel = new StackPanel { Spacing = 8 };
        var headerGrid = new Grid { ColumnSpacing = 8 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.Children.Add(new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (selected)
        {
            var badge = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Honeydew),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = "Selected", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
            };
            // Places the badge in the second, auto-width column so it stays at the right edge next
            // to the title.
            Grid.SetColumn(badge, 1);
            headerGrid.Children.Add(badge);
        }
        panel.Children.Add(headerGrid);
        panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        var border = CreateStepBorder(panel);
        // Selected cards get a forest green border and others light gray, so the choice is visible
        // even without the badge.
        border.BorderBrush = selected
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.ForestGreen)
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray);
        // Tapping anywhere on the card awaits the supplied apply delegate; the card adds no other
        // check of its own.
        border.Tapped += async (_, _) => await apply();
        return border;
    }

    /// <summary>
    /// Lists .gguf files directly inside the "llm" subfolder of the model folder, sorted by name
    /// ignoring case, each with size text and size, quant and profile hints guessed from the file
    /// name.
    /// </summary>
    private IReadOnlyList<DetectedLlmModel> GetDetectedLlmModels()
    {
        try
        {
            var folder = string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)
                ? string.Empty
                : Path.Combine(ViewModel.LlamaCppModelFolder, "llm");
            // A blank model folder or a missing llm subfolder yields an empty list rather than an
            // error.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return [];
            }

            return Directory
                .EnumerateFiles(folder, "*.gguf", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .Select(info => new DetectedLlmModel(info.FullName, info.Name, FormatFileSize(info.Length), DetectLlmSizeHint(info.Name), DetectQuantHint(info.Name), SuggestLlmProfile(info.Name)))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only I/O, access, argument and not-supported errors are turned into an empty list;
            // any other exception propagates to the caller.
            return Array.Empty<DetectedLlmModel>();
        }
    }

    /// <summary>
    /// Both folder helpers return an empty string when no model folder is set, which callers treat
    /// as "no folder".
    /// </summary>
    private string GetVisionModelFolderPath()
    {
        if (!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder))
        {
            return Path.Combine(ViewModel.LlamaCppModelFolder, "vision");
        }

        return string.Empty;
    }

    private string GetLlmModelFolderPath()
    {
        if (!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder))
        {
            return Path.Combine(ViewModel.LlamaCppModelFolder, "llm");
        }

        return string.Empty;
    }

    /// <summary>
    /// Searches the vision and llm subfolders recursively, so projector files kept beside language
    /// models are found too.
    /// </summary>
    private IReadOnlyList<DetectedVisionFile> GetDetectedVisionModels()
    {
        try
        {
            return new[] { GetVisionModelFolderPath(), GetLlmModelFolderPath() }
                .Where(folder => !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.gguf", SearchOption.AllDirectories))
                .Select(path => new FileInfo(path))
                .DistinctBy(info => info.FullName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .Select(info => new DetectedVisionFile(
                    info.FullName,
                    info.Name,
                    FormatFileSize(info.Length),
                    DetectVisionFamilyHint(info.Name),
                    DetectVisionSizeHint(info.Name),
                    DetectVisionQuantHint(info.Name),
                    IsVisionProjectorCandidate(info.Name)))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Array.Empty<DetectedVisionFile>();
        }
    }

    /// <summary>
    /// Assigns the picked .gguf path to the vision model setting; a null pick leaves the current
    /// value untouched.
    /// </summary>
    private async Task BrowseVisionModelFromSetupAsync()
    {
        var selected = await PickFileAsync(".gguf");
        if (selected is not null)
        {
            ViewModel.LlamaCppVisionModelPath = selected;
        }
    }

    /// <summary>
    /// Same flow as the vision model browse, but writes the mmproj path.
    /// </summary>
    private async Task BrowseVisionProjectorFromSetupAsync()
    {
        var selected = await PickFileAsync(".gguf");
        if (selected is not null)
        {
            ViewModel.LlamaCppMmprojPath = selected;
        }
    }

    /// <summary>
    /// Marks a file as a likely projector when its name contains mmproj, projector, vision or
    /// multimodal, ignoring case; for example "model-mmproj-f16.gguf" matches, and so does any
    /// vision model whose name contains "vision".
    /// </summary>
    private static bool IsVisionProjectorCandidate(string fileName)
        => fileName.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("projector", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("vision", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("multimodal", StringComparison.OrdinalIgnoreCase);
}

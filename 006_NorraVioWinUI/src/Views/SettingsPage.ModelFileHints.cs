/*
 * Builds display hints and settings panels for local model configuration. Most helpers inspect a
 * model file name with ordered, case-insensitive substring checks and return the first matching
 * label, so the order of the checks decides ambiguous names. CheckVisionProjectorPairing
 * normalizes the model and projector names, compares their detected family and size, then counts
 * shared signals. Its result is a status label, a pass flag and a user-facing message. The panel
 * builders assemble StackPanels of controls bound by property name to ViewModel, with buttons
 * wired to async handlers.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    private static string DetectVisionFamilyHint(string fileName)
    {
        if (fileName.Contains("gemma", StringComparison.OrdinalIgnoreCase)) return "Gemma";
        if (fileName.Contains("qwen", StringComparison.OrdinalIgnoreCase)) return "Qwen";
        if (fileName.Contains("llava", StringComparison.OrdinalIgnoreCase)) return "LLaVA";
        return "unknown family";
    }

    /// <summary>
    /// Sizes are checked from largest to smallest because smaller tokens can sit inside larger
    /// ones. "gemma-3-27b" contains "7B", but the first check catches it and returns "26B/larger"
    /// rather than "4B/medium".
    /// </summary>
    private static string DetectVisionSizeHint(string fileName)
    {
        if (fileName.Contains("26B", StringComparison.OrdinalIgnoreCase) || fileName.Contains("27B", StringComparison.OrdinalIgnoreCase)) return "26B/larger";
        if (fileName.Contains("12B", StringComparison.OrdinalIgnoreCase)) return "12B";
        if (fileName.Contains("4B", StringComparison.OrdinalIgnoreCase) || fileName.Contains("E4B", StringComparison.OrdinalIgnoreCase) || fileName.Contains("7B", StringComparison.OrdinalIgnoreCase) || fileName.Contains("8B", StringComparison.OrdinalIgnoreCase)) return "4B/medium";
        return "unknown size";
    }

    private static string DetectVisionQuantHint(string fileName)
    {
        // QAT wins over precision tokens. A name containing both "QAT" and "F16" reports "QAT".
        // Names with neither fall through to the general quant hint.
        if (fileName.Contains("QAT", StringComparison.OrdinalIgnoreCase)) return "QAT";
        if (fileName.Contains("BF16", StringComparison.OrdinalIgnoreCase) || fileName.Contains("F16", StringComparison.OrdinalIgnoreCase) || fileName.Contains("FP16", StringComparison.OrdinalIgnoreCase)) return "BF16/F16";
        return DetectQuantHint(fileName);
    }

    /// <summary>
    /// Combines the size and quant hints. "gemma-3-12b-it-qat" gives 12B and QAT, so "OCR
    /// candidate". A 4B name, or one with no recognizable size, gives "image description". 12B
    /// without QAT, or 26B and larger, gives "unknown".
    /// </summary>
    private static string SuggestVisionModelUse(string fileName)
    {
        var size = DetectVisionSizeHint(fileName);
        var quant = DetectVisionQuantHint(fileName);
        if (size == "12B" && quant == "QAT") return "OCR candidate";
        return size == "4B/medium" || size == "unknown size" ? "image description" : "unknown";
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: missing paths, family mismatch, size
    /// mismatch, then too few shared signals. The boolean is true only for "likely match".
    /// </summary>
    private static VisionPairingDisplay CheckVisionProjectorPairing(string modelPath, string projectorPath)
    {
        // Both paths must name existing files. Otherwise only "uncertain" is reported, because a
        // mismatch cannot be established.
        if (string.IsNullOrWhiteSpace(modelPath) ||
            string.IsNullOrWhiteSpace(projectorPath) ||
            !System.IO.File.Exists(modelPath) ||
            !System.IO.File.Exists(projectorPath))
        {
            return new VisionPairingDisplay(
                "uncertain",
                false,
                "NorraVio cannot confidently verify that this projector matches the selected model. Select an existing vision GGUF and matching mmproj from the same model package if possible.");
        }

        // Extensions are dropped and names are normalized before any comparison, so
        // "mmproj-gemma_3-12B" and "gemma-3-12b-Q4" compare as "-gemma-3-12b" and
        // "gemma-3-12b-q4".
        var modelName = NormalizeVisionModelFamilyName(System.IO.Path.GetFileNameWithoutExtension(modelPath));
        var projectorName = NormalizeVisionModelFamilyName(System.IO.Path.GetFileNameWithoutExtension(projectorPath));
        var modelFamily = DetectVisionPairingFamily(modelName);
        var projectorFamily = DetectVisionPairingFamily(projectorName);
        var modelSize = DetectVisionPairingSize(modelName);
        var projectorSize = DetectVisionPairingSize(projectorName);

        // A family conflict is reported only when both names yield a family. An unrecognized
        // family on either side skips this check and leaves the decision to the signal count
        // below.
        if (!string.IsNullOrWhiteSpace(modelFamily) &&
            !string.IsNullOrWhiteSpace(projectorFamily) &&
            !string.Equals(modelFamily, projectorFamily, StringComparison.OrdinalIgnoreCase))
        {
            return new VisionPairingDisplay(
                "mismatch",
                false,
                "The selected vision projector could not be verified for this model. Please select a matching mmproj file.");
        }

        // The same rule applies to size. "12b" against "4b" is a mismatch, but a name with no size
        // token does not fail here.
        if (!string.IsNullOrWhiteSpace(modelSize) &&
            !string.IsNullOrWhiteSpace(projectorSize) &&
            !string.Equals(modelSize, projectorSize, StringComparison.OrdinalIgnoreCase))
        {
            return new VisionPairingDisplay(
                "mismatch",
                false,
                "The selected vision projector could not be verified for this model. Please select a matching mmproj file.");
        }

        // Counts candidates present as substrings in both names: the detected family, the detected
        // size, "it" and "qat". Empty family or size values are filtered out first. Tracing
        // "gemma-3-12b-it-qat-q4-0" against "-gemma-3-12b-it-qat-f16" finds all four, giving 4.
        var matchingSignals = new[] { modelFamily, modelSize, "it", "qat" }
            .Where(signal => !string.IsNullOrWhiteSpace(signal))
            .Count(signal =>
                projectorName.Contains(signal, StringComparison.OrdinalIgnoreCase) &&
                modelName.Contains(signal, StringComparison.OrdinalIgnoreCase));

        // Two shared signals are required. When neither family nor size was detected, only "it"
        // and "qat" remain, so both must appear in both names.
        if (matchingSignals < 2)
        {
            return new VisionPairingDisplay(
                "uncertain",
                false,
                "NorraVio cannot confidently verify that this projector matches the selected model. Use a matching mmproj from the same model package if possible.");
        }

        return new VisionPairingDisplay(
            "likely match",
            true,
            "The selected model and projector look like a plausible pair based on filename family, size, and tuning signals.");
    }

    /// <summary>
    /// Null becomes empty. "mmproj" is removed so the projector prefix does not affect matching.
    /// Underscores become hyphens so "gemma_3" and "gemma-3" are treated alike. Lowercasing keeps
    /// the later substring checks consistent.
    /// </summary>
    private static string NormalizeVisionModelFamilyName(string value)
    {
        return (value ?? string.Empty)
            .Replace("mmproj", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", "-", StringComparison.Ordinal)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Returns an empty string when nothing matches, which the caller treats as "no family known"
    /// rather than as a mismatch. Gemma 4 is tested before Gemma 3, and each accepts both
    /// hyphenated and joined spellings.
    /// </summary>
    private static string DetectVisionPairingFamily(string value)
    {
        if (value.Contains("gemma-4", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("gemma4", StringComparison.OrdinalIgnoreCase))
        {
            return "gemma-4";
        }

        if (value.Contains("gemma-3", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("gemma3", StringComparison.OrdinalIgnoreCase))
        {
            return "gemma-3";
        }

        if (value.Contains("llama", StringComparison.OrdinalIgnoreCase))
        {
            return "llama";
        }

        if (value.Contains("qwen", StringComparison.OrdinalIgnoreCase))
        {
            return "qwen";
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes the first number followed by optional whitespace and "b", for example "12b" or "1.5
    /// b". Spaces are removed and the value is lowercased, so "1.5 B" and "1.5b" compare equal. A
    /// digit followed by "-" does not match, so in "gemma-3-12b" the result is "12b".
    /// </summary>
    private static string DetectVisionPairingSize(string value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            value ?? string.Empty,
            @"(?<size>\d+(?:\.\d+)?\s*b)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["size"].Value.Replace(" ", string.Empty).ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// Checks go from large to small so contained tokens resolve upward. "27B" also contains "7B"
    /// and "12B" contains "2B", but both reach "12B/larger" first.
    /// </summary>
    private static string DetectLlmSizeHint(string fileName)
    {
        if (fileName.Contains("12B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("27B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("70B", StringComparison.OrdinalIgnoreCase))
        {
            return "12B/larger";
        }

        if (fileName.Contains("E4B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("4B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("7B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("8B", StringComparison.OrdinalIgnoreCase))
        {
            return "E4B/medium";
        }

        if (fileName.Contains("E2B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("2B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("3B", StringComparison.OrdinalIgnoreCase))
        {
            return "E2B/small";
        }

        return "unknown size";
    }

    /// <summary>
    /// A null path leaves the current executable path unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task BrowseWhisperExecutableFromSetupAsync()
    {
        var path = await PickFileAsync(".exe");
        if (path is not null)
        {
            ViewModel.LlamaCppWhisperExecutablePath = path;
        }
    }

    /// <summary>
    /// Accepts both .gguf and .bin files. The chosen path goes through TrySetWhisperModelPath
    /// tagged as a manual override, not through a direct property set.
    /// </summary>
    private async System.Threading.Tasks.Task BrowseWhisperModelFromSetupAsync()
    {
        var path = await PickFileAsync(".gguf", ".bin");
        if (path is not null)
        {
            ViewModel.TrySetWhisperModelPath(path, NorraVio.Models.LocalPathSource.ManualOverride);
        }
    }

    /// <summary>
    /// Blank or nonexistent paths give "missing". The filtered exceptions give "unknown" instead of
    /// escaping into the UI. One case is a file deleted between the Exists check and reading its
    /// length, which raises an IOException. Other exception types still propagate.
    /// </summary>
    private static string FileSizeForPath(string path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path)
                ? FormatFileSize(new System.IO.FileInfo(path).Length)
                : "missing";
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// The first matching word wins, so a name containing both "base" and "large" reports "base".
    /// </summary>
    private static string DetectWhisperSizeHint(string fileName)
    {
        if (fileName.Contains("tiny", StringComparison.OrdinalIgnoreCase)) return "tiny";
        if (fileName.Contains("base", StringComparison.OrdinalIgnoreCase)) return "base";
        if (fileName.Contains("small", StringComparison.OrdinalIgnoreCase)) return "small";
        if (fileName.Contains("medium", StringComparison.OrdinalIgnoreCase)) return "medium";
        if (fileName.Contains("large", StringComparison.OrdinalIgnoreCase)) return "large";
        return "unknown size";
    }

    /// <summary>
    /// Only q5, q8 and fp16 are recognized. Names such as "q4_0" report "unknown quant".
    /// </summary>
    private static string DetectWhisperQuantHint(string fileName)
    {
        if (fileName.Contains("q5", StringComparison.OrdinalIgnoreCase)) return "q5";
        if (fileName.Contains("q8", StringComparison.OrdinalIgnoreCase)) return "q8";
        if (fileName.Contains("fp16", StringComparison.OrdinalIgnoreCase)) return "fp16";
        return "unknown quant";
    }

    /// <summary>
    /// Derives the profile from the size hint alone. For example, "ggml-large-v3" gives "large" and
    /// then "Accurate / slower". Unknown sizes map to "unknown".
    /// </summary>
    private static string SuggestWhisperProfile(string fileName)
    {
        var size = DetectWhisperSizeHint(fileName);
        return size switch
        {
            "tiny" or "base" or "small" => "Fast / lower accuracy",
            "medium" => "Balanced",
            "large" => "Accurate / slower",
            _ => "unknown",
        };
    }

    /// <summary>
    /// QAT takes priority over Q-level tokens. "Q4_K_M" or "q8_0" gives "quantized", and the exact
    /// level is not reported.
    /// </summary>
    private static string DetectQuantHint(string fileName)
    {
        if (fileName.Contains("QAT", StringComparison.OrdinalIgnoreCase)) return "QAT";
        if (fileName.Contains("Q4", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("Q5", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("Q6", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("Q8", StringComparison.OrdinalIgnoreCase)) return "quantized";
        return "unknown quant";
    }

    /// <summary>
    /// Matches on the prefix of the size label, so "12B/larger" becomes "Performance", "E2B/small"
    /// becomes "Light" and "E4B/medium" becomes "Default". "unknown size" falls through to
    /// "unknown".
    /// </summary>
    private static string SuggestLlmProfile(string fileName)
    {
        var size = DetectLlmSizeHint(fileName);
        return size.StartsWith("12B", StringComparison.OrdinalIgnoreCase)
            ? "Performance"
            : size.StartsWith("E2B", StringComparison.OrdinalIgnoreCase)
                ? "Light"
                : size.StartsWith("E4B", StringComparison.OrdinalIgnoreCase)
                    ? "Default"
                    : "unknown";
    }

    /// <summary>
    /// Uses binary units with at most one decimal. 5,000,000,000 bytes is about 4.66 GiB, shown as
    /// "4.7 GiB". 1,572,864 bytes shows as "1.5 MiB". Anything under 1 MiB is shown as a plain byte
    /// count.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return $"{bytes / 1024d / 1024d / 1024d:0.#} GiB";
        }

        if (bytes >= 1024L * 1024L)
        {
            return $"{bytes / 1024d / 1024d:0.#} MiB";
        }

        return $"{bytes} bytes";
    }

    /// <summary>
    /// Reports existence only. A path that exists but cannot be read still shows "configured".
    /// </summary>
    private static string ConfiguredFileText(string path) => string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path) ? "missing" : "configured";

    private static string ConfiguredFolderText(string path) => string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path) ? "missing" : "configured";

    /// <summary>
    /// Shows only the file name and does not check that the file exists.
    /// </summary>
    private static string FileNameOrNotConfigured(string path) => string.IsNullOrWhiteSpace(path) ? "not configured" : System.IO.Path.GetFileName(path);

    /// <summary>
    /// Whitespace-only values count as blank. A non-blank value is returned as given, without
    /// trimming.
    /// </summary>
    private static string BlankToDefault(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Trims only the chosen value. Returns an empty string when every value is null or whitespace,
    /// or when no values are passed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Line breaks become spaces so the result fits on one line. Text over 120 characters keeps its
    /// first 120 plus "...", so a 200-character message becomes 123 characters.
    /// </summary>
    private static string TrimForDiagnostics(string value)
    {
        var normalized = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length <= 120 ? normalized : normalized[..120] + "...";
    }

    private StackPanel CreateLmStudioSettingsPanel()
    {
        var panel = CreateSettingsPanel("LLM service — Advanced", "OpenAI-compatible API settings for LM Studio, Ollama or your own service.");

        // The button disables itself while verification runs so repeated clicks cannot start
        // overlapping checks.
        var verifyEndpoint = new Button { Content = "Verify & Use connection" };
        verifyEndpoint.Click += async (_, _) =>
        {
            verifyEndpoint.IsEnabled = false;
            try
            {
                // Verifies the current base URL and model name through the setup service taken
                // from the app's service container.
                var result = await App.Services.GetRequiredService<TextAiSetupService>().VerifyAndUseEndpointAsync(
                    ViewModel.AiBaseUrl,
                    ViewModel.AiModelName);
                // The text AI configuration is reloaded only on success. The status text below is
                // set on both success and failure so the user sees the service's message.
                if (result.Success)
                {
                    await ViewModel.ReloadTextAiConfigurationAsync(result.Message);
                }
                ViewModel.AiConnectionStatusText = result.Message;
            }
            finally
            {
                // Re-enabled in finally so the button becomes usable again even when verification
                // or the reload throws.
                verifyEndpoint.IsEnabled = true;
            }
        };
        panel.Children.Add(verifyEndpoint);

        AddSettingsSectionHeader(panel, "Server");
        panel.Children.Add(BoundTextBox("LM Studio server address", "AiBaseUrl", ""));
        panel.Children.Add(BoundNumberBox("Timeout seconds", "AiRequestTimeoutSeconds", 1, double.NaN));
        panel.Children.Add(BoundCheckBox("Allow only local HTTP API endpoints", "AllowOnlyEldeNorEndpoints"));

        AddSettingsSectionHeader(panel, "Model");
        panel.Children.Add(BoundTextBox("Model name", "AiModelName", "Leave empty to use first loaded LM Studio model"));
        panel.Children.Add(BoundComboBox("Available models", ViewModel.AvailableAiModels, "SelectedAvailableAiModel"));
        panel.Children.Add(CreateButtonRow(
            ("Test Connection", TestEldeNorConnection_Click),
            ("Refresh Models", RefreshEldeNorModels_Click),
            ("Use Selected Model", ApplySelectedAiModel_Click)));

        AddSettingsSectionHeader(panel, "Generation");
        panel.Children.Add(BoundNumberBox("Temperature", "AiTemperature", 0, 2));
        panel.Children.Add(BoundNumberBox("Top P", "LocalHttpTopP", 0, 1));
        panel.Children.Add(BoundNumberBox("Repeat penalty (0 server default)", "LocalHttpRepeatPenalty", 0, 2));
        panel.Children.Add(BoundNumberBox("Seed (-1 random)", "LocalHttpSeed", -1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Material", "AiMaxTokensMaterial", 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Worksheet", "AiMaxTokensWorksheet", 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Max tokens - Lesson", "AiMaxTokensLesson", 1, double.NaN));

        AddSettingsSectionHeader(panel, "Runtime");
        panel.Children.Add(BoundNumberBox("Context window", "LocalHttpContextWindow", 1, double.NaN));
        panel.Children.Add(BoundNumberBox("GPU offload layers (-1 auto)", "LocalHttpGpuOffloadLayers", -1, double.NaN));
        panel.Children.Add(BoundCheckBox("This local provider/model supports image understanding", "LocalHttpApiSupportsImageUnderstanding"));
        panel.Children.Add(CreateButtonRow(("Restore Local HTTP API Defaults", RestoreEldeNorDefaults_Click)));

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // This status line is bound to the same property the verify handler writes, so
        // verification results appear here.
        status.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(ViewModel.AiConnectionStatusText)));
        panel.Children.Add(status);
        return panel;
    }

    private StackPanel CreateLlamaLanguageSettingsPanel()
    {
        var panel = CreateSettingsPanel("NorraVio llama.cpp Runtime", "Choose a local llama-server.exe and GGUF model, then verify them before they become the active Text AI configuration.");

        // Shows the model folder only for reference. The caption says it is managed from the
        // Standard model folder in Settings.
        panel.Children.Add(CreateModelLibraryReferencePanel("Model library", ViewModel.LlamaCppModelFolder, "Managed from the Standard model folder in Settings."));

        panel.Children.Add(CreateBrowseRow(BoundTextBox("Runtime executable path", nameof(ViewModel.ManualTextRuntimePath), "Path to llama-server.exe"), "Browse llama-server", BrowseManualTextRuntime_Click));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Text model path", nameof(ViewModel.ManualTextModelPath), "Path to a text-only GGUF model"), "Browse GGUF", BrowseManualTextModel_Click));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Light model (optional)", nameof(ViewModel.LlamaCppLightModelPath), "GGUF path"), "Browse Light", BrowseLlamaCppLightModel_Click));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Performance model (optional)", nameof(ViewModel.LlamaCppPerformanceModelPath), "GGUF path"), "Browse Performance", BrowseLlamaCppPerformanceModel_Click));
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap };
        state.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(ViewModel.ManualTextVerificationState)));
        panel.Children.Add(state);
        // The verification state text above is bound to ManualTextVerificationState, so the
        // outcome of this button appears there.
        var verify = new Button { Content = "Verify & Use", HorizontalAlignment = HorizontalAlignment.Left };
        verify.Click += VerifyAndUseManualTextAi_Click;
        panel.Children.Add(verify);
        panel.Children.Add(new TextBlock { Text = "Verify & Use checks runtime and model files, then saves the selection. The model loads on first use. Test model startup is available below for a full load test.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(BoundNumberBox("Default context window", nameof(ViewModel.LlamaCppDefaultContextSize), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Port", nameof(ViewModel.LlamaCppPort), 1, 65535));
        var gpuLayers = BoundNumberBox("GPU layers (-1 auto)", nameof(ViewModel.LlamaCppGpuLayers), double.NaN, double.NaN);
        // The GPU layers box is enabled or disabled through the IsLlamaCppGpuLayersEnabled
        // binding, not fixed when the panel is built.
        gpuLayers.SetBinding(Control.IsEnabledProperty, CreateBinding(nameof(ViewModel.IsLlamaCppGpuLayersEnabled)));
        panel.Children.Add(gpuLayers);
        panel.Children.Add(BoundNumberBox("Threads (0 auto)", nameof(ViewModel.LlamaCppThreads), 0, double.NaN));
        AddCommonRuntimeControls(panel);
        panel.Children.Add(CreateAdvancedLlamaOptionsPanel());
        var cancel = new Button { Content = "Cancel model startup test" };
        // Passes "UserRequested" as the cancellation reason to the view model.
        cancel.Click += (_, _) => ViewModel.CancelTextAiStartupTest("UserRequested");
        panel.Children.Add(cancel);
        return panel;
    }

    private StackPanel CreateVisionSettingsPanel()
    {
        var panel = CreateSettingsPanel("Image/Vision Model Settings", "Vision GGUF and projector settings for image and OCR tasks.");
        // Vision models are looked up in a "vision" subfolder combined onto the shared model
        // folder path.
        panel.Children.Add(CreateModelLibraryReferencePanel("Vision models are scanned from", Path.Combine(ViewModel.LlamaCppModelFolder, "vision"), "Managed from the Standard model folder in Settings."));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Vision-capable GGUF model", nameof(ViewModel.LlamaCppVisionModelPath), "Path to vision GGUF model"), "Browse vision GGUF", BrowseLlamaCppVisionModel_Click));
        // Each path row is followed by a hint row bound to that path, identified by a source-hint
        // key and the path property name.
        panel.Children.Add(CreatePathSourceHintRow("LlamaCppVisionModelPathSourceHint", nameof(ViewModel.LlamaCppVisionModelPath)));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Matching mmproj", nameof(ViewModel.LlamaCppMmprojPath), "Path to matching mmproj GGUF file"), "Browse mmproj", BrowseLlamaCppMmproj_Click));
        panel.Children.Add(CreatePathSourceHintRow("LlamaCppMmprojPathSourceHint", nameof(ViewModel.LlamaCppMmprojPath)));
        // The image description and OCR default pickers share one options collection and store
        // their choices in separate properties.
        panel.Children.Add(BoundComboBox("Default image description model", ViewModel.LlamaCppVisionProfileOptions, nameof(ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId)));
        panel.Children.Add(BoundComboBox("Default OCR/transcription model", ViewModel.LlamaCppVisionProfileOptions, nameof(ViewModel.LlamaCppDefaultOcrVisionProfileId)));
        panel.Children.Add(BoundComboBox("Vision detail level", ViewModel.LlamaCppVisionDetailLevelOptions, nameof(ViewModel.LlamaCppVisionDetailLevel)));
        panel.Children.Add(BoundCheckBox("Use this vision detail level for all image tasks", nameof(ViewModel.LlamaCppVisionDetailOverrideEnabled)));
        panel.Children.Add(BoundCheckBox("Allow unverified vision projector pairing", nameof(ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing)));
        panel.Children.Add(BoundCheckBox("Disable multimodal projector GPU offload", nameof(ViewModel.LlamaCppNoMmprojOffloadForVision)));
        panel.Children.Add(BoundCheckBox("Retry vision request without projector GPU offload if server crashes", nameof(ViewModel.LlamaCppRetryVisionWithoutMmprojOffload)));
        panel.Children.Add(BoundCheckBox("Use reduced context for vision requests", nameof(ViewModel.LlamaCppUseReducedContextForVision)));
        panel.Children.Add(BoundNumberBox("Vision context size", nameof(ViewModel.LlamaCppVisionContextSize), 4096, double.NaN));
        panel.Children.Add(BoundNumberBox("image-min-tokens", nameof(ViewModel.LlamaCppVisionImageMinTokens), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("image-max-tokens", nameof(ViewModel.LlamaCppVisionImageMaxTokens), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("batch-size", nameof(ViewModel.LlamaCppVisionBatchSize), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("ubatch-size", nameof(ViewModel.LlamaCppVisionUBatchSize), 1, double.NaN));
        AddCommonRuntimeControls(panel);
        return panel;
    }
}

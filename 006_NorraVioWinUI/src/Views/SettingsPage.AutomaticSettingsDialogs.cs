/*
 * Builds the settings page's automatic-configuration dialogs for the AI modules, scans the model
 * library folder for text, vision and Whisper files, and maps module and asset enums to display
 * text. Each automatic dialog builds its own combo boxes, shows them through
 * ShowSettingsDialogAsync, and on Save or "Verbinden" writes the choices into ViewModel
 * properties, then calls RefreshAiPipelineCards and SetStatus. Nothing is saved to disk here; the
 * status text tells the user to click Save. The "Verbinden" (Secondary) result also runs
 * verification through ViewModel.VerifyPipelineAsync, sometimes after extra checks. The file-count
 * helpers read the disk again on every call and return zeros when no model folder is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Asset kinds not listed here fall back to the asset's own RecommendedAction, so only the
        /// four named kinds get fixed hint text.
        /// </summary>
        private static string BuildAssetTeacherHint(AiAssetState asset)
            => asset.AssetKind switch
            {
                AiAssetKind.TextModel => "Place a compatible GGUF text model in llm/, then refresh the scan or use the LLM setup assistant.",
                AiAssetKind.VisionModel => "For image text transcription, use a vision model and its matching projector from the same model package.",
                AiAssetKind.VisionProjector => "Select the projector/mmproj that matches the configured vision model.",
                AiAssetKind.WhisperModel => "Place a supported Whisper model in speech/whisper/, then run Audio/Speech setup.",
                _ => asset.RecommendedAction,
            };

        /// <summary>
        /// The first three kinds open their assistant windows directly. VideoGeneration and any
        /// other kind not listed reach the default branch and only get a status message.
        /// </summary>
        private void OpenSetupAssistantForModule(AiModuleKind kind)
        {
            switch (kind)
            {
                case AiModuleKind.LargeLanguageModel:
                    ShowLlmSetupAssistantWindow();
                    return;
                case AiModuleKind.ImageVision:
                    ShowVisionSetupAssistantWindow();
                    return;
                case AiModuleKind.AudioSpeech:
                    ShowAudioSetupAssistantWindow();
                    return;
                case AiModuleKind.ImageGeneration:
                case AiModuleKind.TextToSpeech:
                case AiModuleKind.Songwriting:
                    // The returned task is discarded, so this method returns without waiting for
                    // the creative assistant to finish.
                    _ = ShowCreativeSetupAssistantAsync(ToPipelineKind(kind));
                    return;
                default:
                    ViewModel.SetStatus("Setup assistant is coming later for this planned module.");
                    return;
            }
        }

        /// <summary>
        /// NotPresent and FutureDownloadNotImplemented both show "Not installed". Values not in the
        /// list show "Unknown" instead of throwing.
        /// </summary>
        private static string FormatAssetState(AiAssetLocalState state)
            => state switch
            {
                AiAssetLocalState.NotPresent => "Not installed",
                AiAssetLocalState.PresentUnconfigured => "Detected locally",
                AiAssetLocalState.Configured => "Configured",
                AiAssetLocalState.VerifiedWhereApplicable => "Verified locally",
                AiAssetLocalState.StaleWhereApplicable => "Stale",
                AiAssetLocalState.FailedWhereApplicable => "Failed",
                AiAssetLocalState.FutureDownloadNotImplemented => "Not installed",
                AiAssetLocalState.PlannedUnavailable => "Unavailable",
                _ => "Unknown",
            };

        /// <summary>
        /// The result is a lazy LINQ query, so Directory.Exists runs each time the caller
        /// enumerates it, not when this method returns.
        /// </summary>
        private IEnumerable<string> GetMissingModelLibrarySubfolders()
        {
            var folder = ViewModel.LlamaCppModelFolder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                // With no model folder set, every expected subfolder is reported as missing.
                return ExpectedModelLibrarySubfolders.Select(item => item.Item2);
            }

            // The expected entries use '/' separators. They are converted to the platform
            // separator so that a nested entry resolves under the model folder.
            return ExpectedModelLibrarySubfolders
                .Where(item => !Directory.Exists(Path.Combine(folder, item.Item2.Replace('/', Path.DirectorySeparatorChar))))
                .Select(item => item.Item2);
        }

        /// <summary>
        /// Vision models and projectors are merged here into one vision-related count.
        /// BuildModelLibraryCountDiagnostics reports them separately.
        /// </summary>
        private string BuildModelLibraryScanSummary()
        {
            var counts = GetModelLibraryFileCounts();
            return $"Found:\n- {counts.TextModelCount} text model file(s)\n- {counts.VisionRelatedFileCount} vision-related file(s)\n- {counts.WhisperModelCount} Whisper model file(s)";
        }

        private string BuildModelLibraryCountDiagnostics()
        {
            var counts = GetModelLibraryFileCounts();
            return $"ModelLibraryDetectedTextModelCount={counts.TextModelCount}; ModelLibraryDetectedVisionModelCount={counts.VisionModelCount}; ModelLibraryDetectedProjectorCount={counts.VisionProjectorCount}; ModelLibraryDetectedWhisperModelCount={counts.WhisperModelCount}";
        }

        /// <summary>
        /// Only the top level of llm/, vision/ and speech/whisper/ under the model folder is
        /// counted; files in deeper folders are not. Example vision/ contents: "model.gguf",
        /// "mmproj-model.gguf" and "projector-notes.txt" give a vision model count of 1, a
        /// projector count of 2 and a vision-related count of 3.
        /// </summary>
        private (int TextModelCount, int VisionModelCount, int VisionProjectorCount, int VisionRelatedFileCount, int WhisperModelCount) GetModelLibraryFileCounts()
        {
            var folder = ViewModel.LlamaCppModelFolder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                return (0, 0, 0, 0, 0);
            }

            var llmFolder = Path.Combine(folder, "llm");
            var visionFolder = Path.Combine(folder, "vision");
            var whisperFolder = Path.Combine(folder, "speech", "whisper");

            var textModelCount = CountTopLevelFiles(
                llmFolder,
                path => path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase));

            // Files whose names look like projectors are excluded here, so a .gguf projector is
            // counted only once, as a projector.
            var visionModelCount = CountTopLevelFiles(
                visionFolder,
                path =>
                    path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
                    && !LooksLikeProjectorFile(path));

            // The projector check looks only at the file name, so a projector is counted even when
            // its extension is not .gguf.
            var visionProjectorCount = CountTopLevelFiles(
                visionFolder,
                LooksLikeProjectorFile);

            // Whisper models count with either extension, .bin or .gguf.
            var whisperCount = CountTopLevelFiles(
                whisperFolder,
                path =>
                    path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase));

            return (
                textModelCount,
                visionModelCount,
                visionProjectorCount,
                visionModelCount + visionProjectorCount,
                whisperCount);
        }

        /// <summary>
        /// A missing folder gives 0 instead of letting EnumerateFiles throw
        /// DirectoryNotFoundException. The predicate receives full paths.
        /// </summary>
        private static int CountTopLevelFiles(string folder, Func<string, bool> predicate)
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }

            return Directory
                .EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Count(predicate);
        }

        private static bool LooksLikeProjectorFile(string path)
        {
            // Matching is done on the file name alone, so a parent directory whose name contains
            // "projector" does not make every file inside it match.
            var fileName = Path.GetFileName(path);
            return fileName.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
                   || fileName.Contains("projector", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The button is created disabled and has no click handler, so the panel is display-only.
        /// </summary>
        private static StackPanel CreateDisabledPerformanceTestPanel()
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock { Text = "Future performance test", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "A local benchmark will later compare CPU, integrated GPU, and discrete GPU choices. It is disabled in this version.", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new Button { Content = "Run performance test", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left });
            return panel;
        }

        /// <summary>
        /// A blank title leaves only the body. Otherwise the title sits on its own line above the
        /// body. emphasizedTitle sets the weight of the whole TextBlock, body included, because a
        /// single Text run is used.
        /// </summary>
        private static TextBlock CreateTextBlock(string title, string body, bool emphasizedTitle = false, bool selectable = false)
        {
            var heading = string.IsNullOrWhiteSpace(title) ? "" : title + "\n";
            return new TextBlock
            {
                Text = heading + body,
                FontWeight = emphasizedTitle ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = selectable,
            };
        }

        /// <summary>
        /// Unrecognised pipeline kinds fall back to LargeLanguageModel. ToPipelineKind maps the
        /// same seven members in the other direction.
        /// </summary>
        private static AiModuleKind ToModuleKind(AiPipelineKind kind)
            => kind switch
            {
                AiPipelineKind.LargeLanguageModel => AiModuleKind.LargeLanguageModel,
                AiPipelineKind.ImageVision => AiModuleKind.ImageVision,
                AiPipelineKind.AudioSpeech => AiModuleKind.AudioSpeech,
                AiPipelineKind.ImageGeneration => AiModuleKind.ImageGeneration,
                AiPipelineKind.VideoGeneration => AiModuleKind.VideoGeneration,
                AiPipelineKind.TextToSpeech => AiModuleKind.TextToSpeech,
                AiPipelineKind.Songwriting => AiModuleKind.Songwriting,
                _ => AiModuleKind.LargeLanguageModel,
            };

        /// <summary>
        /// Unrecognised module kinds fall back to LargeLanguageModel, so an unexpected kind is
        /// treated as the text pipeline.
        /// </summary>
        private static AiPipelineKind ToPipelineKind(AiModuleKind kind)
            => kind switch
            {
                AiModuleKind.LargeLanguageModel => AiPipelineKind.LargeLanguageModel,
                AiModuleKind.ImageVision => AiPipelineKind.ImageVision,
                AiModuleKind.AudioSpeech => AiPipelineKind.AudioSpeech,
                AiModuleKind.ImageGeneration => AiPipelineKind.ImageGeneration,
                AiModuleKind.VideoGeneration => AiPipelineKind.VideoGeneration,
                AiModuleKind.TextToSpeech => AiPipelineKind.TextToSpeech,
                AiModuleKind.Songwriting => AiPipelineKind.Songwriting,
                _ => AiPipelineKind.LargeLanguageModel,
            };

        /// <summary>
        /// Each of the five usage rows gets a model-preference box, which starts at "Balanced", and
        /// a context box, which starts at "Small" for simple tasks and "Medium" for the others. The
        /// boxes are read back by index order after the dialog closes.
        /// </summary>
        private async Task ShowAutomaticLlmSettingsDialogAsync(AiPipelineCardViewModel card)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = "Choose your preferred balance of speed and power for common tasks.", TextWrapping = TextWrapping.Wrap });
            var usages = new[] { "Simple tasks", "Complex tasks", "Create Worksheets", "Create Lesson Plans", "Evaluation" };
            var profileBoxes = new List<ComboBox>();
            var contextBoxes = new List<ComboBox>();
            foreach (var usage in usages)
            {
                var profile = CreateCombo("Model preference", ["Fast", "Balanced", "Power"]);
                profile.SelectedItem = "Balanced";
                var context = CreateCombo("Context", ["Small", "Medium", "Large"]);
                context.SelectedItem = usage == "Simple tasks" ? "Small" : "Medium";
                profileBoxes.Add(profile);
                contextBoxes.Add(context);
                panel.Children.Add(CreateTwoColumnRow($"{usage}:", profile, context));
            }

            var result = await ShowSettingsDialogAsync("Large Language Model - Automatic Settings", panel);
            // None comes from Cancel or any other dismissal. In that case no settings are touched.
            if (result == ContentDialogResult.None)
            {
                return;
            }

            ViewModel.LlamaCppEnabled = true;
            ViewModel.AiProcessingMode = "ControlledLlamaCppServer";
            ViewModel.LlamaCppModelSelectionMode = "Auto";
            // The five per-usage preferences collapse into one tier. For example, Fast, Power,
            // Balanced, Balanced, Balanced gives "Performance", because any Power outranks any
            // Fast.
            ViewModel.LlamaCppManualModelTier = ToModelTier(profileBoxes.Select(b => b.SelectedItem?.ToString()).ToArray());
            var contextSize = ToContextSize(contextBoxes.Select(b => b.SelectedItem?.ToString()).ToArray());
            ViewModel.LlamaCppDefaultContextSize = contextSize;
            // The light size is capped at 8192 and the performance size is raised to at least
            // 8192. For example, a context of 4096 gives light 4096 and performance 8192, while
            // 16384 gives light 8192 and performance 16384.
            ViewModel.LlamaCppLightContextSize = Math.Min(contextSize, 8192);
            ViewModel.LlamaCppPerformanceContextSize = Math.Max(contextSize, 8192);
            ViewModel.RefreshAiPipelineCards();
            ViewModel.SetStatus("Automatic Large Language Model settings updated. Click Save to apply.");

            // Secondary is the "Verbinden" button. The settings above have already been written to
            // the view model before verification is attempted.
            if (result == ContentDialogResult.Secondary)
            {
                var recommendation = await ViewModel.BuildTextAutoConfigurationRecommendationAsync();
                // When the recommendation is incomplete, the installation manager opens and
                // verification is skipped. The dialog's settings remain applied.
                if (!recommendation.IsComplete)
                {
                    ViewModel.SetStatus("Install the recommended runtime/model files before verification.");
                    await ShowInstallationManagerAsync(AiModuleKind.LargeLanguageModel);
                    return;
                }

                await ViewModel.ApplyEldeNorRecommendationAsync(recommendation);
                await ViewModel.VerifyPipelineAsync(card);
            }
        }

        /// <summary>
        /// The two quality choices are not stored separately; both feed one vision detail level
        /// through ToVisionDetailLevel.
        /// </summary>
        private async Task ShowAutomaticVisionSettingsDialogAsync(AiPipelineCardViewModel card)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = "Choose your preferred speed and quality for image tasks.", TextWrapping = TextWrapping.Wrap });
            var image = CreateCombo("Image recognition", ["Fast", "Balanced", "Power"]);
            image.SelectedItem = "Balanced";
            var text = CreateCombo("Text recognition", ["Fast", "Balanced", "Power"]);
            text.SelectedItem = "Balanced";
            panel.Children.Add(CreateTwoColumnRow("Image recognition:", image, null));
            panel.Children.Add(CreateTwoColumnRow("Text recognition:", text, null));

            var result = await ShowSettingsDialogAsync("Image/Vision Model - Automatic Settings", panel);
            if (result == ContentDialogResult.None)
            {
                return;
            }

            ViewModel.LlamaCppSupportsImageUnderstanding = true;
            // Image description and OCR are both pointed at the same "default-vision" profile id.
            ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId = "default-vision";
            ViewModel.LlamaCppDefaultOcrVisionProfileId = "default-vision";
            ViewModel.LlamaCppVisionDetailLevel = ToVisionDetailLevel([image.SelectedItem?.ToString(), text.SelectedItem?.ToString()]);
            ViewModel.RefreshAiPipelineCards();
            ViewModel.SetStatus("Automatic Image/Vision settings updated. Click Save to apply.");
            if (result == ContentDialogResult.Secondary)
            {
                // Verification runs only when both the vision model file and the mmproj file are
                // set and exist on disk. Otherwise an informational dialog is shown and nothing is
                // verified.
                if (!string.IsNullOrWhiteSpace(ViewModel.LlamaCppVisionModelPath)
                    && File.Exists(ViewModel.LlamaCppVisionModelPath)
                    && !string.IsNullOrWhiteSpace(ViewModel.LlamaCppMmprojPath)
                    && File.Exists(ViewModel.LlamaCppMmprojPath))
                {
                    await ViewModel.VerifyPipelineAsync(card);
                }
                else
                {
                    await ShowMessageDialogAsync("Download Management", "Download management is planned for a later version.\n\nNorraVio will later check your hardware, show recommended models, display download sizes and license information, and verify the installed pipeline.");
                }
            }
        }

        private async Task ShowAutomaticAudioSettingsDialogAsync(AiPipelineCardViewModel card)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = "Choose your preferred transcription quality and runtime mode.", TextWrapping = TextWrapping.Wrap });
            var quality = CreateCombo("Transcription quality", ["Fast", "Balanced", "Accurate"]);
            quality.SelectedItem = "Balanced";
            var runtime = CreateCombo("Runtime mode", ["Automatic", "CPU safe mode", "GPU if available"]);
            runtime.SelectedItem = "Automatic";
            var language = CreateCombo("Default language", ["Auto", "German", "English", "French", "Spanish", "Latin", "Other"]);
            // The combo starts at the currently stored language.
            language.SelectedItem = ViewModel.LlamaCppAudioDefaultLanguage;
            panel.Children.Add(CreateTwoColumnRow("Transcription quality:", quality, null));
            panel.Children.Add(CreateTwoColumnRow("Runtime mode:", runtime, null));
            panel.Children.Add(CreateTwoColumnRow("Default language:", language, null));

            var result = await ShowSettingsDialogAsync("Audio/Speech Model - Automatic Settings", panel);
            if (result == ContentDialogResult.None)
            {
                return;
            }

            ViewModel.LlamaCppSupportsAudioTranscription = true;
            ViewModel.LlamaCppAudioBackend = "whisper.cpp CLI (recommended)";
            ViewModel.LlamaCppWhisperModelPreset = ToWhisperPreset(quality.SelectedItem?.ToString());
            ViewModel.LlamaCppWhisperGpuMode = ToWhisperGpuMode(runtime.SelectedItem?.ToString());
            // If no language item is selected, the setting falls back to "Auto".
            ViewModel.LlamaCppAudioDefaultLanguage = language.SelectedItem?.ToString() ?? "Auto";
            ViewModel.RefreshAiPipelineCards();
            ViewModel.SetStatus("Automatic Audio/Speech settings updated. Click Save to apply.");
            if (result == ContentDialogResult.Secondary)
            {
                await ViewModel.VerifyPipelineAsync(card);
            }
        }

        /// <summary>
        /// Returns None for Cancel, Primary for Save and Secondary for "Verbinden". Callers treat
        /// Secondary as "apply and verify". XamlRoot must be set for a ContentDialog in a WinUI 3
        /// desktop app, or ShowAsync fails.
        /// </summary>
        private async Task<ContentDialogResult> ShowSettingsDialogAsync(string title, UIElement content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                CloseButtonText = "Cancel",
                PrimaryButtonText = "Save",
                SecondaryButtonText = "Verbinden",
                DefaultButton = ContentDialogButton.Primary,
                Content = content,
                XamlRoot = XamlRoot,
            };
            return await dialog.ShowAsync();
        }

        /// <summary>
        /// MaxWidth keeps long messages wrapping inside the dialog. The result is ignored because
        /// the only button is OK.
        /// </summary>
        private async Task ShowMessageDialogAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                CloseButtonText = "OK",
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Only two outcomes exist: Primary for confirm, and None for Cancel or dismissal.
        /// </summary>
        private async Task<ContentDialogResult> ShowConfirmDialogAsync(string title, string message, string primaryButtonText)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                CloseButtonText = "Cancel",
                PrimaryButtonText = primaryButtonText,
                DefaultButton = ContentDialogButton.Primary,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                XamlRoot = XamlRoot,
            };
            return await dialog.ShowAsync();
        }

        /// <summary>
        /// The label column is fixed at 170 pixels. With no second box, only one star column is
        /// added, so the first box takes all remaining width.
        /// </summary>
        private static Grid CreateTwoColumnRow(string label, ComboBox first, ComboBox? second)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (second is not null)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // The label stays in column 0, the default, because no column is set on it.
            grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(first, 1);
            grid.Children.Add(first);
            if (second is not null)
            {
                Grid.SetColumn(second, 2);
                grid.Children.Add(second);
            }

            return grid;
        }

        /// <summary>
        /// No item is selected here, so callers must set SelectedItem themselves if they want a
        /// default.
        /// </summary>
        private static ComboBox CreateCombo(string header, params string[] values)
        {
            var combo = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var value in values)
            {
                combo.Items.Add(value);
            }

            return combo;
        }

        /// <summary>
        /// The comparison ignores case, and null entries match nothing. An empty array, or one with
        /// only "Balanced" or nulls, returns "Default".
        /// </summary>
        private static string ToModelTier(string?[] values)
        {
            if (values.Any(value => string.Equals(value, "Power", StringComparison.OrdinalIgnoreCase)))
            {
                return "Performance";
            }

            if (values.Any(value => string.Equals(value, "Fast", StringComparison.OrdinalIgnoreCase)))
            {
                return "Light";
            }

            return "Default";
        }
    }
}

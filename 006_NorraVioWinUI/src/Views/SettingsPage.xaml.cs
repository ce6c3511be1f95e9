using System.Diagnostics;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.ModelCatalog;
using NorraVio.WinUI.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Net.Http;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Builds the detail-presets step as a fresh bordered panel on every call. Its status texts
    /// interpolate the ViewModel values once, at construction, so they show what was current when
    /// the step was built, not later edits.
    /// </summary>
    private Border CreateVisionSetupDetailPresetStep()
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("5. Detail presets"));
        // The recommended defaults here are fixed text; only the three current values after them
        // come from the ViewModel.
        panel.Children.Add(CreateStatusText(
            "Recommended defaults",
            $"Image description default:\nStandard\n\nText transcription / OCR default:\nFine OCR\n\nCurrent description profile: {ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId}\nCurrent OCR profile: {ViewModel.LlamaCppDefaultOcrVisionProfileId}\nCurrent detail level: {ViewModel.LlamaCppVisionDetailLevel}"));
        // Both profile pickers share one options list, LlamaCppVisionProfileOptions, but write to
        // different properties, so description and OCR can point at different profiles.
        ComboBox descriptionProfile = BoundComboBox("Default image description model", ViewModel.LlamaCppVisionProfileOptions, nameof(ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId));
        // The handler reads the ViewModel property when it runs, so the logged profile is whatever
        // that property holds at that moment, not the item that was clicked.
        descriptionProfile.SelectionChanged += (_, _) => ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantDescriptionPresetChanged", $"Profile={ViewModel.LlamaCppDefaultImageDescriptionVisionProfileId}");
        panel.Children.Add(descriptionProfile);
        ComboBox ocrProfile = BoundComboBox("Default OCR/transcription model", ViewModel.LlamaCppVisionProfileOptions, nameof(ViewModel.LlamaCppDefaultOcrVisionProfileId));
        ocrProfile.SelectionChanged += (_, _) => ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantOcrPresetChanged", $"Profile={ViewModel.LlamaCppDefaultOcrVisionProfileId}");
        panel.Children.Add(ocrProfile);
        ComboBox detail = BoundComboBox("Vision detail level", ViewModel.LlamaCppVisionDetailLevelOptions, nameof(ViewModel.LlamaCppVisionDetailLevel));
        // The detail-level change is logged under the same event name as the description profile
        // change; only the payload prefix, Detail= versus Profile=, tells them apart.
        detail.SelectionChanged += (_, _) => ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantDescriptionPresetChanged", $"Detail={ViewModel.LlamaCppVisionDetailLevel}");
        panel.Children.Add(detail);
        panel.Children.Add(BoundCheckBox("Use this vision detail level for all image tasks", nameof(ViewModel.LlamaCppVisionDetailOverrideEnabled)));
        panel.Children.Add(CreateStatusText(
            "Preset guide",
            "Fast\nLower image-token cost. Useful for simple visual descriptions.\n\nStandard\nBalanced default for ordinary image descriptions and light image text.\n\nFine OCR\nHigher image-token and output budget. Recommended for image text transcription, crops, tables, textbook sections, and dense documents."));
        // Prints the live token and batch values next to fixed preset labels, so users can see the
        // numbers a preset actually produced.
        panel.Children.Add(CreateStatusText(
            "Current numeric values",
            $"Fast: lower image-token budget preset\nStandard: balanced image-token budget preset\nFine OCR: higher image-token and output budget preset\n\nCurrent values:\nimage-min-tokens {ViewModel.LlamaCppVisionImageMinTokens}\nimage-max-tokens {ViewModel.LlamaCppVisionImageMaxTokens}\nbatch-size {ViewModel.LlamaCppVisionBatchSize}\nubatch-size {ViewModel.LlamaCppVisionUBatchSize}"));
        panel.Children.Add(new TextBlock
        {
            Text = "Increasing context size alone does not make unreadable small text readable. Use a clearer image, a smaller crop, or a stronger vision model.",
            TextWrapping = TextWrapping.Wrap
        });
        // Passes the window title and the ShowVisionSettingsWindowAsync delegate, so the shared
        // helper opens the vision settings window.
        panel.Children.Add(CreateButtonRow(("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Image/Vision settings", ShowVisionSettingsWindowAsync))));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Builds the test-guidance step; it runs no test itself and only points to other parts of the
    /// app.
    /// </summary>
    private Border CreateVisionSetupTestGuidanceStep()
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("6. Test guidance"));
        panel.Children.Add(CreateStatusText(
            "To test Image/Vision",
            "1. Add a teacher-side image to Context Manager.\n2. Use Process, Describe Image, or Transcribe Text from Image.\n3. For dense pages, use Process selected area or multi-region crop.\n\nA standalone image test is not available in the setup assistant yet. Use a teacher-context image to test the configured model."));
        panel.Children.Add(new TextBlock
        {
            Text = "Student work image processing is handled separately in Evaluation and is not enabled in this setup assistant.",
            TextWrapping = TextWrapping.Wrap
        });
        // The Context Manager and Materials Studio buttons only set a status message and do not
        // navigate; the two diagnostics buttons reuse existing click handlers.
        panel.Children.Add(CreateButtonRow(
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Image/Vision settings", ShowVisionSettingsWindowAsync)),
            ("Open Context Manager", (_, _) => ViewModel.SetStatus("Open Context Manager and add a teacher-side image to test Image/Vision.")),
            ("Open Materials Studio image tools", (_, _) => ViewModel.SetStatus("Open Materials Studio and use Describe Image or Transcribe Text from Image.")),
            ("Open OCR diagnostics log", OpenLlamaCppOcrDiagnosticsLog_Click),
            ("Copy vision diagnostics", CopyVisionDiagnostics_Click)));
        return CreateStepBorder(panel);
    }

    private Border CreateVisionSetupSummaryStep()
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("7. Summary"));
        // Pairing is computed once per build and used for both the status choice and the
        // Verification line, so the two always agree.
        VisionPairingDisplay pairing = CheckVisionProjectorPairing(ViewModel.LlamaCppVisionModelPath, ViewModel.LlamaCppMmprojPath);
        // File.Exists is false for blank paths as well as missing files, so either missing file
        // gives "Installed, not configured". Example: both files exist, the pairing is not a
        // likely match, and unverified pairing is not allowed, so the result is "Configured, not
        // verified"; if the allow flag is on, it is "Configured".
        string status = string.IsNullOrWhiteSpace(ViewModel.LlamaCppVisionModelPath) || !File.Exists(ViewModel.LlamaCppVisionModelPath)
            ? "Installed, not configured"
            : string.IsNullOrWhiteSpace(ViewModel.LlamaCppMmprojPath) || !File.Exists(ViewModel.LlamaCppMmprojPath)
                ? "Installed, not configured"
                : pairing.IsLikelyMatch || ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing ? "Configured" : "Configured, not verified";
        panel.Children.Add(CreateStatusText(
            "Setup summary",
            $"Capability:\nImage/Vision\n\nConfigured files:\nVision model: {FileNameOrNotConfigured(ViewModel.LlamaCppVisionModelPath)}\nProjector: {FileNameOrNotConfigured(ViewModel.LlamaCppMmprojPath)}\n\nRuntime/settings:\nDescription default: Standard\nText transcription default: Fine OCR\nDetail level: {ViewModel.LlamaCppVisionDetailLevel}\n\nVerification:\nPairing {pairing.State} by filename. OCR quality not verified.\n\nStatus:\n{status}\n\nNext step:\nTest with a teacher-context image or selected crop."));
        panel.Children.Add(CreateButtonRow(
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Image/Vision settings", ShowVisionSettingsWindowAsync)),
            ("Open OCR diagnostics log", OpenLlamaCppOcrDiagnosticsLog_Click)));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Builds the whole Audio/Speech assistant window for the step stored on owner. It passes
    /// itself as the rebuild delegate, so any handler can swap owner.Content for a freshly built
    /// copy that reflects the current ViewModel state.
    /// </summary>
    private Grid BuildAudioSetupWindowContent(Window owner)
    {
        IReadOnlyList<string> steps = AudioSetupSteps;
        // The returned index picks both the highlighted step and the content from
        // CreateAudioSetupStepContent, so they always show the same step.
        int stepIndex = ClampSetupStep(owner, steps.Count);
        string status = BuildAudioSetupStatus();
        return BuildSetupAssistantShell(
            owner,
            "Audio/Speech Local Manager",
            "Enable local speech transcription for teacher-side audio resources.",
            status,
            steps,
            stepIndex,
            CreateAudioSetupStepContent(owner, stepIndex),
            AiPipelineKind.AudioSpeech,
            () => BuildAudioSetupWindowContent(owner),
            async () =>
            {
                // Saves first, then refreshes the pipeline cards so they show the saved state,
                // then writes a capability-specific event and a generic one.
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantSaved", $"Capability=AudioSpeech; Backend={ViewModel.LlamaCppAudioBackend}");
                ViewModel.LogAudioSetupAssistantEvent("SetupAssistantSaved", "Capability=AudioSpeech");
            },
            async (finish) =>
            {
                // The first event name depends on finish, but its payload says Finished=True
                // either way, and a second AudioSetupAssistantSaved event always follows.
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                ViewModel.LogAudioSetupAssistantEvent(finish ? "SetupAssistantFinished" : "AudioSetupAssistantSaved", "Capability=AudioSpeech; Finished=True");
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantSaved", "Finished=True");
            },
            async () =>
            {
                // Both cancel events are logged before LoadAsync runs, then the ViewModel reloads.
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantCanceled", "");
                ViewModel.LogAudioSetupAssistantEvent("SetupAssistantCanceled", "Capability=AudioSpeech");
                await ViewModel.LoadAsync();
            },
            eventName => ViewModel.LogAudioSetupAssistantEvent(eventName, $"Capability=AudioSpeech; Step={GetSetupStep(owner) + 1}"));
    }

    /// <summary>
    /// Only index 0 maps to the Installation Manager step; every other index, including ones past
    /// the end, gets the recommendation step.
    /// </summary>
    private UIElement CreateAudioSetupStepContent(Window owner, int stepIndex)
    {
        return stepIndex switch
        {
            0 => CreateAudioInstallationManagerStep(owner),
            _ => CreateAudioRecommendationStep(owner)
        };
    }

    private Border CreateAudioInstallationManagerStep(Window owner)
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("1. Manage Whisper files"));
        panel.Children.Add(new TextBlock
        {
            Text = "Use Installation Manager to download published packages or select existing Whisper runtime and model files. This is the single file-management entry point for Audio/Speech.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateButtonRow(
            ("Open Installation Manager", async (_, _) =>
            {
                // Waits for the Installation Manager to close, then rebuilds the window so files
                // added there show up at once.
                await ShowInstallationManagerAsync(AiModuleKind.AudioSpeech);
                owner.Content = BuildAudioSetupWindowContent(owner);
            })));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Two equal star columns hold the backend cards. The whisper.cpp card stays in the default
    /// column 0, and the Gemma card is moved to column 1.
    /// </summary>
    private Border CreateAudioSetupBackendStep(Window owner)
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("1. Choose backend"));
        panel.Children.Add(new TextBlock
        {
            Text = "Teacher-side audio transcription is enabled only after the selected whisper.cpp setup has been verified on this computer.",
            TextWrapping = TextWrapping.Wrap
        });
        Grid grid = new()
        {
            ColumnSpacing = 12
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(CreateProviderChoiceCard(
            "whisper.cpp CLI",
            "Recommended local speech transcription backend. NorraVio runs a local whisper.cpp command-line transcription test before teacher audio can be processed.",
            () =>
            {
                // The selection is passed as the display string, and the window is rebuilt so the
                // Current backend text updates. The action is synchronous, so it returns a
                // completed task.
                ViewModel.SetAudioSpeechBackendSelection("whisper.cpp CLI (recommended)");
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantBackendSelected", "Backend=whisper.cpp CLI");
                owner.Content = BuildAudioSetupWindowContent(owner);
                return Task.CompletedTask;
            }));
        Border gemmaCard = CreateProviderChoiceCard(
            "Gemma 4 mtmd CLI",
            "Experimental diagnostic path. Currently blocked for production teacher audio transcription.",
            () =>
            {
                // The Gemma card is still selectable; the blocked state is only recorded in its
                // label and in the Blocked=True log payload.
                ViewModel.SetAudioSpeechBackendSelection("Gemma 4 mtmd CLI (experimental, currently blocked)");
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantBackendSelected", "Backend=Gemma4MtmdCli; Blocked=True");
                owner.Content = BuildAudioSetupWindowContent(owner);
                return Task.CompletedTask;
            });
        Grid.SetColumn(gemmaCard, 1);
        grid.Children.Add(gemmaCard);
        panel.Children.Add(grid);
        // Shows the backend value from build time; it changes only because each card click
        // rebuilds the window.
        panel.Children.Add(CreateStatusText(
            "Current backend",
            $"{ViewModel.LlamaCppAudioBackend}\nAuto may prefer whisper.cpp only after the selected executable/model and synthetic runtime probe succeed. Auto does not select blocked Gemma paths."));
        return CreateStepBorder(panel);
    }

    private Border CreateAudioSetupModelLibraryStep(Window owner)
    {
        // Logs on every build, including each rebuild, so these events can repeat. The Configured
        // flag checks LlamaCppModelFolder, while the step itself is given WhisperModelFolderPath.
        ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantModelFolderShown", $"Configured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");
        ViewModel.LogAudioSetupAssistantEvent("SetupAssistantModelFolderShown", $"Capability=AudioSpeech; Configured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");
        // The last two delegates let the shared step rebuild this window and re-scan installed
        // Whisper models.
        return CreateSharedModelLibraryStep(
            owner,
            "2. Model library",
            ViewModel.WhisperModelFolderPath,
            "Audio/Speech folder",
            AiPipelineKind.AudioSpeech,
            () => BuildAudioSetupWindowContent(owner),
            async () => await ViewModel.RefreshInstalledWhisperModelsAsync());
    }

    private Border CreateAudioSetupWhisperStep(Window owner)
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(CreateStepHeader("3. Configure whisper.cpp"));
        // Logs after the browse finishes, so it records the path's filename even if the picker was
        // canceled. Path.GetFileName gives null for a null path, which shows as empty.
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Whisper executable", nameof(ViewModel.LlamaCppWhisperExecutablePath), "Path to whisper-cli.exe or equivalent"), "Browse whisper executable", async (_, _) =>
        {
            await BrowseWhisperExecutableFromSetupAsync();
            ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantWhisperExecutableChanged", $"FileName={Path.GetFileName(ViewModel.LlamaCppWhisperExecutablePath)}");
        }));
        ComboBox installedModels = BoundComboBox("Installed model from speech/whisper", ViewModel.InstalledWhisperModels, nameof(ViewModel.SelectedWhisperModel));
        // Makes the picker show each InstalledModelInfo by its DisplayText.
        installedModels.DisplayMemberPath = nameof(InstalledModelInfo.DisplayText);
        // The log reads LlamaCppWhisperModelPath, not SelectedWhisperModel, so it records whatever
        // path the ViewModel holds when the handler runs.
        installedModels.SelectionChanged += (_, _) => ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantWhisperModelChanged", $"FileName={Path.GetFileName(ViewModel.LlamaCppWhisperModelPath)}");
        panel.Children.Add(installedModels);
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Custom external model path", nameof(ViewModel.LlamaCppWhisperModelPath), "Path to Whisper GGUF/bin model"), "Choose custom model", async (_, _) =>
        {
            await BrowseWhisperModelFromSetupAsync();
            ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantWhisperModelChanged", $"FileName={Path.GetFileName(ViewModel.LlamaCppWhisperModelPath)}");
        }));
        panel.Children.Add(BoundComboBox("Model profile", ViewModel.LlamaCppWhisperModelPresetOptions, nameof(ViewModel.LlamaCppWhisperModelPreset)));
        panel.Children.Add(CreateButtonRow(
            ("Open speech folder", (_, _) => OpenExistingPath(ViewModel.GetWhisperModelFolderPath(), "The Whisper model folder could not be opened.")),
            ("Refresh detected models", async (_, _) =>
            {
                // Re-scans first, then rebuilds, so the detected-models panel and picker show the
                // new list.
                await ViewModel.RefreshInstalledWhisperModelsAsync();
                owner.Content = BuildAudioSetupWindowContent(owner);
            }),
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Audio/Speech settings", ShowAudioSettingsWindowAsync))));
        panel.Children.Add(CreateDetectedWhisperModelsPanel());
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Lists the usable Whisper files with size, hints and a Use button for each. It reads
    /// InstalledWhisperModels at build time, so it changes only after a rebuild.
    /// </summary>
    private Border CreateDetectedWhisperModelsPanel()
    {
        StackPanel panel = new()
        {
            Spacing = 8
        };
        panel.Children.Add(CreateStepHeader("Detected Whisper models"));
        // Keeps only entries with a non-blank path and an Installed, LegacyInstalled or CustomPath
        // state. Example: an entry marked Installed but with a blank FilePath is dropped.
        List<InstalledModelInfo> detectedFiles = ViewModel.InstalledWhisperModels
            .Where(model => !string.IsNullOrWhiteSpace(model.FilePath) &&
                            model.InstallState is ModelInstallState.Installed or ModelInstallState.LegacyInstalled or ModelInstallState.CustomPath)
            .ToList();
        // Both counts are logged on every build, including when the count is zero.
        ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantDetectedWhisperModelCount", $"Count={detectedFiles.Count}");
        ViewModel.LogAudioSetupAssistantEvent("SetupAssistantDetectedFileCount", $"Capability=AudioSpeech; Kind=WhisperModel; Count={detectedFiles.Count}");
        // With nothing detected, the panel still returns a bordered step with a note, so the
        // layout keeps its place.
        if (detectedFiles.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No Whisper models were detected under the speech/whisper folder. Existing custom external model paths remain allowed.",
                TextWrapping = TextWrapping.Wrap
            });
            return CreateStepBorder(panel);
        }

        // C# gives each foreach pass its own model variable, so each Use button's closure sets its
        // own file, not the last one in the list.
        foreach (InstalledModelInfo model in detectedFiles)
        {
            StackPanel item = new()
            {
                Spacing = 6
            };
            // The size, quant hints and suggested profile come only from the path and file name,
            // worked out while the panel is built.
            item.Children.Add(new TextBlock
            {
                Text = $"{model.FileName}\nSize: {FileSizeForPath(model.FilePath)}\nHint: {DetectWhisperSizeHint(model.FileName)} / {DetectWhisperQuantHint(model.FileName)}\nSuggested profile: {SuggestWhisperProfile(model.FileName)}",
                TextWrapping = TextWrapping.Wrap
            });
            item.Children.Add(CreateButtonRow(
                ("Use this model", (_, _) =>
                {
                    // Sets the path directly without saving or rebuilding; the status text tells
                    // the user to click Save, and the picker's selected item is not changed here.
                    ViewModel.LlamaCppWhisperModelPath = model.FilePath;
                    ViewModel.SetStatus($"{model.FileName} selected. Click Save to persist.");
                    ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantWhisperModelChanged", $"FileName={model.FileName}");
                })));
            // Each model card is its own bordered step, nested inside the outer bordered panel
            // that is returned.
            panel.Children.Add(CreateStepBorder(item));
        }
        return CreateStepBorder(panel);
    }

}

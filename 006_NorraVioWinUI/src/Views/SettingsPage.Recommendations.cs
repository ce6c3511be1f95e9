/*
 * Builds the step panels shown in the Settings page's setup-assistant windows for Image/Vision,
 * Audio/Speech and local text generation, each tied to an owner Window. Steps read per-window
 * state (the setup source mode and manually picked file paths, keyed by the owner) plus view-model
 * recommendations, then return a bordered panel. Button handlers change that state or the view
 * model and then rebuild the window by assigning fresh content to owner.Content.
 * Auto-configuration recommendations are awaited synchronously while the content is built. The
 * text-generation assistant is assembled in RebuildLlmSetupWindowContent, which hands save,
 * finish, cancel and step-logging callbacks to a shared shell.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Reflection;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// In "manual" mode this shows the paths stored for this window and offers pickers; in any
    /// other mode it shows the auto-configuration recommendation read-only. A window with no stored
    /// path passes an empty string, which CreateFileSummary reports as Missing.
    /// </summary>
    private Border CreateVisionManualSelectionStep(Window owner)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("2. Review Image/Vision files"));
        if (GetSetupSourceMode(owner) == "manual")
        {
            panel.Children.Add(CreateFileSummary("Vision model", _manualVisionModelPaths.TryGetValue(owner, out var visionModel) ? visionModel : ""));
            panel.Children.Add(CreateFileSummary("Matching projector", _manualVisionProjectorPaths.TryGetValue(owner, out var visionProjector) ? visionProjector : ""));
            // Each picker stores a .gguf path under the owner key only when a file was chosen,
            // then rebuilds the whole window so the summaries show the new path. A cancelled
            // picker changes neither state nor UI.
            panel.Children.Add(CreateButtonRow(
                ("Select model...", async (_, _) => { var p = await PickFileForWindowAsync(owner, ".gguf"); if (p is not null) { _manualVisionModelPaths[owner] = p; owner.Content = BuildVisionSetupWindowContent(owner); } }),
                ("Select projector...", async (_, _) => { var p = await PickFileForWindowAsync(owner, ".gguf"); if (p is not null) { _manualVisionProjectorPaths[owner] = p; owner.Content = BuildVisionSetupWindowContent(owner); } })));
        }
        else
        {
            // The method returns a finished Border rather than a task, so the recommendation task
            // is waited on here and blocks until it completes.
            var recommendation = ViewModel.BuildVisionAutoConfigurationRecommendationAsync().GetAwaiter().GetResult();
            panel.Children.Add(CreateFileSummary("Vision model", recommendation.ModelPath));
            panel.Children.Add(CreateFileSummary("Matching projector", recommendation.ProjectorPath));
            panel.Children.Add(CreateStatusText("Pairing", recommendation.PairingState));
        }
        return CreateStepBorder(panel);
    }

    private Border CreateVisionRecommendationStep(Window owner)
    {
        // The source mode decides whether the recommendation comes from the user's picked files or
        // from the view model's auto-configuration.
        var recommendation = GetSetupSourceMode(owner) == "manual" ? BuildManualVisionRecommendation(owner) : ViewModel.BuildVisionAutoConfigurationRecommendationAsync().GetAwaiter().GetResult();
        var panel = CreateRecommendationPanel("3. Image/Vision setup", recommendation.Summary, ("Vision model", recommendation.ModelPath), ("Matching projector", recommendation.ProjectorPath));
        panel.Children.Add(CreateStatusText("Pairing", recommendation.PairingState));
        // Passing includeTestAudio false keeps the audio test button out. Because the module is
        // Vision, AddRecommendationActions adds the manual-choice and edit buttons instead.
        AddRecommendationActions(panel, owner, recommendation, "Use recommended setup", includeTestAudio: false);
        panel.Children.Add(CreateStatusText("Runtime verification", "Test image processing starts the owned configured llama.cpp Vision runtime and sends a non-sensitive synthetic image using the production attachment path. Filename pairing alone does not enable processing."));
        // Settings are saved before verification runs. The status separates three outcomes:
        // failure (with its category), success flagged QualityCaution, and plain success. The
        // window is rebuilt afterwards so the shown state is refreshed.
        panel.Children.Add(CreateButtonRow(
            ("Test image processing", async (_, _) => { await ViewModel.SaveAsync(); var result = await App.Services.GetRequiredService<ILocalVisionRuntimeVerificationService>().VerifyAsync(); ViewModel.SetStatus(result.Success ? result.QualityResult == "QualityCaution" ? "Vision runtime verified. The test response completed, but image-reading quality needs review." : "Vision runtime verified for the current model and projector." : "Vision verification failed: " + result.FailureCategory); owner.Content = BuildVisionSetupWindowContent(owner); }),
            ("Clear saved verification", (_, _) => { App.Services.GetRequiredService<ILocalVisionRuntimeVerificationService>().ClearSavedVerification(); ViewModel.SetStatus("Saved Vision verification cleared."); owner.Content = BuildVisionSetupWindowContent(owner); })));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Starts from the Vision defaults for the configured model folder, then overwrites both paths
    /// with this window's picks. An unpicked path becomes "".
    /// </summary>
    private EldeNorAutoConfigurationResult BuildManualVisionRecommendation(Window owner)
    {
        _manualVisionModelPaths.TryGetValue(owner, out var model);
        _manualVisionProjectorPaths.TryGetValue(owner, out var projector);
        var result = EldeNorAutoConfigurationResult.ForModule(EldeNorModuleKind.Vision, ViewModel.LlamaCppModelFolder);
        result.ModelPath = model ?? "";
        result.ProjectorPath = projector ?? "";
        result.PairingState = EldeNorAutoConfigurator.PairingState(result.ModelPath, result.ProjectorPath);
        // Complete needs both files on disk and any pairing state except "Mismatch". For example,
        // two existing files that pair as "Mismatch" stay incomplete and get the "needs a matching
        // projector" summary.
        result.IsComplete = File.Exists(result.ModelPath) && File.Exists(result.ProjectorPath) && result.PairingState != "Mismatch";
        result.Summary = result.IsComplete ? "NorraVio can use these Image/Vision files." : "NorraVio needs a vision model and matching projector.";
        return result;
    }

    private Border CreateAudioRecommendationStep(Window owner)
    {
        // Audio has no manual mode here, so the auto-configuration recommendation is always used.
        var recommendation = ViewModel.BuildAudioAutoConfigurationRecommendationAsync().GetAwaiter().GetResult();
        var panel = CreateRecommendationPanel("2. Verify Audio/Speech setup",
            recommendation.Summary + "\nRun Test audio runtime before processing teacher audio.",
            ("Whisper runtime", recommendation.RuntimePath),
            ("Whisper model", recommendation.ModelPath));
        // includeTestAudio true adds the "Test audio runtime" button. The Audio module also gets
        // the installation-manager button in place of manual file choice.
        AddRecommendationActions(panel, owner, recommendation, "Use recommended setup", includeTestAudio: true);
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Adds a header, the wrapped summary and one file summary per tuple, in argument order. It
    /// returns the unbordered panel so callers can append more rows before wrapping it with
    /// CreateStepBorder.
    /// </summary>
    private StackPanel CreateRecommendationPanel(string title, string summary, params (string Label, string Path)[] files)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader(title));
        panel.Children.Add(new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap });
        foreach (var file in files)
        {
            panel.Children.Add(CreateFileSummary(file.Label, file.Path));
        }

        return panel;
    }

    private static TextBlock CreateFileSummary(string label, string path)
    {
        // File.Exists is false for null, empty or nonexistent paths, so an unset path reads
        // "Missing: label" and "Not selected". A found file shows only its file name, not its
        // directory.
        var found = File.Exists(path);
        return new TextBlock
        {
            Text = $"{(found ? "Found" : "Missing")}: {label}\n{(found ? Path.GetFileName(path) : "Not selected")}",
            TextWrapping = TextWrapping.Wrap
        };
    }

    private void AddDetectedModels(StackPanel panel, EldeNorAutoConfigurationResult recommendation)
    {
        // Nothing is added when at most one model was detected.
        if (recommendation.DetectedModels.Count <= 1)
        {
            return;
        }

        // The first detected model is skipped and at most five more are listed. With eight
        // detected, entries two through six are shown.
        panel.Children.Add(new TextBlock
        {
            Text = "Other detected models:\n" + string.Join("\n", recommendation.DetectedModels.Skip(1).Take(5).Select(item => item.FileName)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
    }

    private void AddRecommendationActions(StackPanel panel, Window owner, EldeNorAutoConfigurationResult recommendation, string applyText, bool includeTestAudio)
    {
        // The list starts as [apply, Advanced Settings]. The inserts below place module-specific
        // buttons between these two, so their order is significant.
        var actions = new List<(string Text, RoutedEventHandler Handler)>
        {
            (applyText, async (_, _) => await ApplyRecommendationAndLoadAsync(recommendation)),
            ("Advanced Settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync(null))),
        };
        if (recommendation.Module == EldeNorModuleKind.Audio)
        {
            // Audio ends up as [apply, Open Installation Manager, Advanced Settings] before the
            // optional test button is added.
            actions.Insert(1, ("Open Installation Manager", async (_, _) => await OpenAudioSpeechInstallationAsync(owner)));
        }
        else
        {
            actions.Insert(1, ("Edit...", (_, _) => { owner.Content = BuildVisionSetupWindowContent(owner); }));
            // Inserting at index 1 after "Edit..." puts "Choose files manually..." first, giving
            // [apply, Choose files manually..., Edit..., Advanced Settings].
            actions.Insert(1, ("Choose files manually...", (_, _) => { SetSetupSourceMode(owner, "manual"); owner.Content = BuildVisionSetupWindowContent(owner); }));
        }
        // Only incomplete non-audio recommendations get "Install missing files", placed first. An
        // incomplete Vision setup reads [Install, apply, Choose, Edit, Advanced].
        if (!recommendation.IsComplete && recommendation.Module != EldeNorModuleKind.Audio)
        {
            actions.Insert(0, ("Install missing files", (_, _) => OpenInstallationManagerFromAssistant(owner, ToModuleKind(recommendation.Module), LlamaCppManagedComponent.LlmModelLibrary, "LlmSetupAssistantOpenInstallManager")));
        }
        if (includeTestAudio)
        {
            // Inserted at index 1, so Audio reads [apply, Test audio runtime, Open Installation
            // Manager, Advanced Settings]. A null result, unsupported audio or a rejected
            // synthetic probe reports "not completed" with UserMessage or "no result." Exceptions
            // are caught and shown as status rather than escaping the async handler.
            actions.Insert(1, ("Test audio runtime", async (_, _) => { await ViewModel.SaveAsync(); try { var result = await ViewModel.TestAudioRuntimeAsync(); ViewModel.SetStatus(result?.AudioSupported == true && result.SyntheticProbeAccepted ? "Audio/Speech runtime verified for the selected Audio executable and model." : "Audio/Speech verification not completed: " + (result?.UserMessage ?? "no result.")); } catch (Exception ex) { ViewModel.SetStatus("Audio/Speech verification not completed: " + ex.Message); } }));
        }

        panel.Children.Add(CreateButtonRow(actions.ToArray()));
    }

    /// <summary>
    /// Vision maps to ImageVision and Audio to AudioSpeech. Any other value falls back to
    /// LargeLanguageModel.
    /// </summary>
    private static AiModuleKind ToModuleKind(EldeNorModuleKind module) => module switch { EldeNorModuleKind.Vision => AiModuleKind.ImageVision, EldeNorModuleKind.Audio => AiModuleKind.AudioSpeech, _ => AiModuleKind.LargeLanguageModel };

    private Grid RebuildLlmSetupWindowContent(Window owner)
    {
        var steps = LlmSetupSteps;
        // The stored step index is clamped to the step count before use, so the content builder
        // always gets an index the shell can show.
        var selectedStep = ClampSetupStep(owner, steps.Count);
        return BuildSetupAssistantShell(
            owner,
            "Text AI Local Manager",
            "Enable local text generation from files already on this computer.",
            BuildLlmSetupStatus(),
            steps,
            selectedStep,
            CreateLlmSetupStepContent(owner, selectedStep),
            AiPipelineKind.LargeLanguageModel,
            () => RebuildLlmSetupWindowContent(owner),
            async () =>
            {
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                // Each save logs an assistant-specific event and a generic one. The first event
                // records whether a model folder is configured, without logging the path.
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantSaved", $"Capability=LargeLanguageModel; Provider={ViewModel.LlmConcreteProviderDisplayName}; ModelFolderConfigured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");
                ViewModel.LogLlmSetupAssistantEvent("SetupAssistantSaved", "Capability=LargeLanguageModel");
            },
            async finish =>
            {
                await ViewModel.SaveAsync();
                ViewModel.RefreshAiPipelineCards();
                // The first event name depends on finish: SetupAssistantFinished when true,
                // LlmSetupAssistantSaved otherwise.
                ViewModel.LogLlmSetupAssistantEvent(finish ? "SetupAssistantFinished" : "LlmSetupAssistantSaved", "Capability=LargeLanguageModel; Finished=True");
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantSaved", "Finished=True");
            },
            async () =>
            {
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantCanceled", "");
                ViewModel.LogLlmSetupAssistantEvent("SetupAssistantCanceled", "Capability=LargeLanguageModel");
                // Cancel logs both events before calling LoadAsync.
                await ViewModel.LoadAsync();
            },
            eventName => ViewModel.LogLlmSetupAssistantEvent(eventName, $"Capability=LargeLanguageModel; Step={GetSetupStep(owner) + 1}"));
    }

    /// <summary>
    /// Step 0 is the provider choice. Step 1 and any later index branch on whether controlled
    /// llama.cpp is selected: its own steps, or the LM Studio setup and test steps.
    /// </summary>
    private UIElement CreateLlmSetupStepContent(Window owner, int stepIndex) => stepIndex switch
    {
        0 => CreateLlmSetupProviderStep(owner),
        1 => ViewModel.IsControlledLlamaCppSelected ? CreateSimpleSourceChoiceStep(owner, "2. Runtime and models", "Use the recommended model folder, or choose a runtime and GGUF files manually.") : CreateLmStudioSetupStep(),
        _ => ViewModel.IsControlledLlamaCppSelected ? CreateTextRecommendationStep(owner) : CreateLmStudioTestStep()
    };

    private Border CreateControlledLlamaSetupStep(Window owner)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("3. Configure provider - controlled llama.cpp"));
        // Each bound control ties to a view-model property named through nameof, so renaming the
        // property keeps the binding in step.
        panel.Children.Add(CreateBrowseRow(BoundTextBox("llama-server executable", nameof(ViewModel.LlamaCppExecutablePath), "Path to llama-server.exe"), "Browse llama-server", BrowseLlamaCppExecutable_Click));
        // The port is limited to the valid TCP range, 1 to 65535.
        panel.Children.Add(BoundNumberBox("Port", nameof(ViewModel.LlamaCppPort), 1, 65535));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Light model", nameof(ViewModel.LlamaCppLightModelPath), "Small GGUF model path"), "Choose Light model", BrowseLlamaCppLightModel_Click));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Default model", nameof(ViewModel.LlamaCppDefaultModelPath), "Default GGUF model path"), "Choose Default model", BrowseLlamaCppDefaultModel_Click));
        panel.Children.Add(CreateBrowseRow(BoundTextBox("Performance model", nameof(ViewModel.LlamaCppPerformanceModelPath), "Optional larger GGUF model path"), "Choose Performance model", BrowseLlamaCppPerformanceModel_Click));
        panel.Children.Add(BoundComboBox("Model selection mode", ViewModel.LlamaCppModelSelectionModeOptions, nameof(ViewModel.LlamaCppModelSelectionMode)));
        panel.Children.Add(BoundComboBox("Manual model tier", ViewModel.LlamaCppManualModelTierOptions, nameof(ViewModel.LlamaCppManualModelTier)));
        panel.Children.Add(BoundNumberBox("Light context size", nameof(ViewModel.LlamaCppLightContextSize), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Default context size", nameof(ViewModel.LlamaCppDefaultContextSize), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Performance context size", nameof(ViewModel.LlamaCppPerformanceContextSize), 1, double.NaN));
        panel.Children.Add(CreateStatusText("Current device selection", ViewModel.LlamaCppSelectedDeviceId));
        panel.Children.Add(CreateButtonRow(
            ("Open advanced settings", AsyncHandler(() => OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync(null)))),
            ("Refresh detected models", (_, _) => { owner.Content = RebuildLlmSetupWindowContent(owner); })));
        panel.Children.Add(CreateDetectedLlmModelsPanel());
        return CreateStepBorder(panel);
    }

    private Border CreateDetectedLlmModelsPanel()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(CreateStepHeader("Detected GGUF files under llm/"));
        // Detection runs, and both count events are logged, each time this panel is built,
        // including on every rebuild.
        var detected = GetDetectedLlmModels();
        ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantDetectedModelCount", $"Count={detected.Count}");
        ViewModel.LogLlmSetupAssistantEvent("SetupAssistantDetectedFileCount", $"Capability=LargeLanguageModel; Kind=GgufModel; Count={detected.Count}");
        // With no models found, an explanatory message is shown and the method returns before any
        // assignment buttons are built.
        if (detected.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "No .gguf files were found under the model library llm/ folder. Existing manually configured absolute model paths remain allowed.", TextWrapping = TextWrapping.Wrap });
            return CreateStepBorder(panel);
        }

        // Each foreach iteration gets its own model variable, so every row's three buttons assign
        // that row's model to the Light, Default or Performance profile.
        foreach (var model in detected)
        {
            var row = new StackPanel { Spacing = 6 };
            row.Children.Add(new TextBlock { Text = $"{model.FileName}\nSize: {model.SizeText}\nHint: {model.SizeHint} / {model.QuantHint}\nSuggested profile: {model.SuggestedProfile}", TextWrapping = TextWrapping.Wrap });
            row.Children.Add(CreateButtonRow(
                ("Assign to Light", async (_, _) => await AssignTextAiModelProfileAsync(model, "Light")),
                ("Assign to Default", async (_, _) => await AssignTextAiModelProfileAsync(model, "Default")),
                ("Assign to Performance", async (_, _) => await AssignTextAiModelProfileAsync(model, "Performance"))));
            panel.Children.Add(CreateStepBorder(row));
        }

        return CreateStepBorder(panel);
    }
}

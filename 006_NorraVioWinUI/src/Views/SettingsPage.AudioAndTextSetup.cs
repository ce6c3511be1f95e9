/*
 * Builds the step panels for the audio and text AI setup assistants as bordered stacks of controls
 * bound to the shared ViewModel. Choices are not patched into the existing controls. Handlers
 * change the ViewModel or a per-window dictionary, then assign a freshly built tree to the owner
 * window's Content, so each step shows the state at the moment it was built. Per-window choices
 * (source mode, manual runtime path, model path, model role) live in dictionaries keyed by the
 * Window. Substrings of the owner's Title decide which assistant's content a rebuild produces.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services;
using FrameworkAutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Language/runtime step: controls bind to ViewModel properties by name. The two
    /// SelectionChanged handlers log the ViewModel property, not the combo item, so the logged
    /// value is whatever the property holds when the event fires.
    /// </summary>
    private Border CreateAudioSetupLanguageRuntimeStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("4. Language and runtime"));
        var language = BoundComboBox("Language", ViewModel.LlamaCppAudioLanguageOptions, nameof(SettingsViewModel.LlamaCppAudioDefaultLanguage));
        language.SelectionChanged += (_, _) => ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantLanguageChanged", $"Language={ViewModel.LlamaCppAudioDefaultLanguage}");
        panel.Children.Add(language);
        panel.Children.Add(BoundCheckBox("Translate to English", nameof(SettingsViewModel.LlamaCppWhisperTranslateToEnglish)));
        // Passes 0 as the lower bound and double.NaN as the upper argument; BoundNumberBox decides
        // what NaN means for the upper limit.
        panel.Children.Add(BoundNumberBox("Threads", nameof(SettingsViewModel.LlamaCppWhisperThreads), 0, double.NaN));
        var gpuMode = BoundComboBox("GPU mode", ViewModel.LlamaCppWhisperGpuModeOptions, nameof(SettingsViewModel.LlamaCppWhisperGpuMode));
        gpuMode.SelectionChanged += (_, _) => ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantGpuModeChanged", $"GpuMode={ViewModel.LlamaCppWhisperGpuMode}");
        panel.Children.Add(gpuMode);
        // Explains the GPU mode choices: Auto may retry the CPU/no-GPU variant after a GPU crash,
        // while GPU mode never falls back to CPU.
        panel.Children.Add(new TextBlock
        {
            Text = "Auto will try the configured/default whisper.cpp command first. If the default GPU path crashes and whisper.cpp supports no-GPU mode, NorraVio may retry the verified CPU/no-GPU variant.\n\nCPU/no-GPU is usually slower but often more stable. GPU mode does not silently fall back to CPU; use Auto or CPU/no-GPU if GPU transcription is unstable.",
            TextWrapping = TextWrapping.Wrap
        });
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Verify step: the checklist string is interpolated once at build time, so its values are a
    /// snapshot until the step is rebuilt.
    /// </summary>
    private Border CreateAudioSetupVerifyStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("5. Verify"));
        panel.Children.Add(CreateStatusText("Verification checklist", $"Backend: whisper.cpp CLI\nExecutable: {ConfiguredFileText(ViewModel.LlamaCppWhisperExecutablePath)}\nModel: {ConfiguredFileText(ViewModel.LlamaCppWhisperModelPath)}\nLanguage: {ViewModel.LlamaCppAudioDefaultLanguage}\nTranslate: {(ViewModel.LlamaCppWhisperTranslateToEnglish ? "yes" : "no")}\nThreads: {ViewModel.LlamaCppWhisperThreads}\nGPU mode: {ViewModel.LlamaCppWhisperGpuMode}\nVerification: {ViewModel.LlamaCppAudioTranscriptionStatusText}"));
        panel.Children.Add(new TextBlock
        {
            Text = "Teacher audio can be processed only after this exact speech setup is verified on this computer. Test audio runtime uses the existing generated synthetic clip, not classroom audio.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateButtonRow(
            ("Test audio runtime", async (_, _) =>
            {
                // Logs the start, awaits the test, then reads the status text only after the await
                // so the logged status is the post-test value. Two events are written with the
                // same trimmed payload.
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantVerificationStarted", "");
                await ViewModel.TestAudioRuntimeAsync();
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantVerificationCompleted", $"Status={TrimForDiagnostics(ViewModel.LlamaCppAudioTranscriptionStatusText)}");
                ViewModel.LogAudioSetupAssistantEvent("AudioSetupAssistantVerificationState", $"Status={TrimForDiagnostics(ViewModel.LlamaCppAudioTranscriptionStatusText)}");
            }),
            ("Clear saved verification", (_, _) =>
            {
                // Only clears the saved verification; this handler does not rebuild the window
                // content.
                ViewModel.ClearSavedAudioRuntimeVerification();
            }),
            ("Copy audio diagnostics", CopyAudioDiagnostics_Click),
            ("Copy exact whisper probe command", CopyWhisperProbeCommand_Click),
            ("Open audio diagnostics log", OpenLlamaCppAudioDiagnosticsLog_Click),
            ("Open audio process trace log", OpenAudioProcessTraceLog_Click)));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Shown for the blocked experimental backend. It offers advanced settings, diagnostics, or a
    /// way back to the recommended backend.
    /// </summary>
    private Border CreateAudioSetupBlockedGemmaStep(Window owner)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("3. Experimental blocked backend"));
        panel.Children.Add(new TextBlock
        {
            Text = "Gemma 4 mtmd CLI is currently an experimental diagnostic path and is blocked for production teacher audio transcription.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateButtonRow(
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Audio/Speech settings", ShowAudioSettingsWindowAsync)),
            ("Copy diagnostics", CopyAudioDiagnostics_Click),
            ("Back to backend selection", (_, _) =>
            {
                // The selection must change before the rebuild; otherwise the rebuilt audio
                // content would show this blocked step again.
                ViewModel.SetAudioSpeechBackendSelection("whisper.cpp CLI (recommended)");
                owner.Content = BuildAudioSetupWindowContent(owner);
            })));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Summary step: derives a single status word from the backend, the configured files and the
    /// verification text.
    /// </summary>
    private Border CreateAudioSetupSummaryStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("6. Summary"));
        // Blocked is detected by a case-insensitive match against the exact experimental backend
        // label; any other backend string counts as not blocked.
        var blocked = string.Equals(ViewModel.LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase);
        // Priority order: blocked gives "Failed". A missing executable or model file gives
        // "Installed, not configured" (File.Exists is false for null or empty paths). Otherwise
        // the verification text is mapped through ToSharedStatusText. Example: executable present,
        // model path empty → "Installed, not configured".
        var status = blocked
            ? "Failed"
            : !File.Exists(ViewModel.LlamaCppWhisperExecutablePath) || !File.Exists(ViewModel.LlamaCppWhisperModelPath)
                ? "Installed, not configured"
                : ToSharedStatusText(ViewModel.LlamaCppAudioTranscriptionStatusText);
        // The next-step line depends only on whether the computed status contains "Verified"
        // (case-insensitive), so any other status tells the user to run the test.
        panel.Children.Add(CreateStatusText("Setup summary", $"Capability:\nAudio/Speech\n\nBackend:\n{ViewModel.LlamaCppAudioBackend}\n\nConfigured files:\nExecutable: {FileNameOrNotConfigured(ViewModel.LlamaCppWhisperExecutablePath)}\nModel: {FileNameOrNotConfigured(ViewModel.LlamaCppWhisperModelPath)}\n\nRuntime/settings:\nLanguage: {ViewModel.LlamaCppAudioDefaultLanguage}\nGPU mode: {ViewModel.LlamaCppWhisperGpuMode}\nThreads: {ViewModel.LlamaCppWhisperThreads}\n\nVerification:\n{ViewModel.LlamaCppAudioTranscriptionStatusText}\n\nStatus:\n{status}\n\nNext step:\n{(status.Contains("Verified", StringComparison.OrdinalIgnoreCase) ? "Teacher-side audio transcription is ready on this computer." : "Run Test audio runtime before processing teacher-side audio.")}"));
        panel.Children.Add(CreateButtonRow(
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Audio/Speech settings", ShowAudioSettingsWindowAsync)),
            ("Test audio runtime", async (_, _) => { if (!blocked) await ViewModel.TestAudioRuntimeAsync(); })));
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Builds the text assistant shell and adds the step content for the index ClampSetupStep
    /// returns, given the number of LLM steps.
    /// </summary>
    private StackPanel CreateLlmSetupAssistantPanel(Window owner)
    {
        var panel = CreateSettingsPanel("Text AI Local Manager", "Enable local text generation from files already on this computer.");
        panel.Children.Add(CreateLlmSetupStepContent(owner, ClampSetupStep(owner, LlmSetupSteps.Count)));
        return panel;
    }

    /// <summary>
    /// Provider step: two equal-width star columns hold the automatic and manual cards. Which card
    /// is marked depends on IsControlledLlamaCppSelected.
    /// </summary>
    private Border CreateLlmSetupProviderStep(Window owner)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("1. Installation mode"));
        panel.Children.Add(new TextBlock
        {
            Text = "Pick the text AI option you want to use.",
            TextWrapping = TextWrapping.Wrap
        });

        var choices = new Grid { ColumnSpacing = 12 };
        choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var managedCard = CreateProviderChoiceCard(
            "Automatic installation (recommended)",
            "NorraVio manages the local runtime and models. Use this for the repository-backed installation path.",
            ViewModel.IsControlledLlamaCppSelected,
            async () =>
            {
                // Saves the provider choice at once and logs it. It then awaits the device refresh
                // before rebuilding, so the rebuilt steps see the refreshed device list.
                ViewModel.SetLlmConcreteProvider(null, "Controlled llama.cpp");
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantProviderSelected", "Provider=ControlledLlamaCppServer; SavedImmediately=True");
                await ViewModel.RefreshLlamaCppDevicesAsync();
                owner.Content = RebuildLlmSetupWindowContent(owner);
            });
        choices.Children.Add(managedCard);
        var manualCard = CreateProviderChoiceCard(
            "Manual configuration",
            "Choose local llama.cpp files yourself, or use an already running LM Studio server.",
            !ViewModel.IsControlledLlamaCppSelected,
            () =>
            {
                // The manual choice does no async work, so it rebuilds synchronously and returns a
                // completed task to fit the card's async callback.
                ViewModel.SetLlmConcreteProvider(null, "LM Studio / Local HTTP API");
                ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantProviderSelected", "Provider=LocalHttpApi; SavedImmediately=True");
                owner.Content = RebuildLlmSetupWindowContent(owner);
                return Task.CompletedTask;
            });
        // Without this the manual card would overlap the managed card in column 0.
        Grid.SetColumn(manualCard, 1);
        choices.Children.Add(manualCard);
        panel.Children.Add(choices);
        panel.Children.Add(CreateStatusText("Current choice", ViewModel.IsControlledLlamaCppSelected ? "Automatic / NorraVio local" : "Manual / LM Studio"));
        return CreateStepBorder(panel);
    }

    private Border CreateLlmSetupModelLibraryStep(Window owner)
    {
        // Logs whether a model folder is configured. The library path is that folder's "llm"
        // subfolder, or an empty string when none is set. Example: "C:\Models" → "C:\Models\llm".
        ViewModel.LogLlmSetupAssistantEvent("SetupAssistantModelFolderShown", $"Capability=LargeLanguageModel; Configured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");
        return CreateSharedModelLibraryStep(owner, "2. Model library", string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder) ? string.Empty : Path.Combine(ViewModel.LlamaCppModelFolder, "llm"), "Large Language Model folder", AiPipelineKind.LargeLanguageModel, () => RebuildLlmSetupWindowContent(owner), null);
    }

    /// <summary>
    /// Standard/manual source choice shared by the assistants. The selected mode is stored per
    /// window and the window content is rebuilt on change.
    /// </summary>
    private Border CreateSimpleSourceChoiceStep(Window owner, string title, string note)
    {
        var source = GetSetupSourceMode(owner);
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(CreateStepHeader(title));
        panel.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap });

        var standard = new RadioButton
        {
            Content = "Use Standard model folder\n" + BlankToDefault(ViewModel.LlamaCppModelFolder, "No Standard model folder selected."),
            IsChecked = source == "standard"
        };
        standard.Checked += (_, _) =>
            {
                _setupSourceModes[owner] = "standard";
                // Title routing here: "Text" or "Language" rebuilds the text assistant, "Audio"
                // the audio assistant, and anything else the vision assistant.
                owner.Content = owner.Title.Contains("Text", StringComparison.OrdinalIgnoreCase) || owner.Title.Contains("Language", StringComparison.OrdinalIgnoreCase) ? RebuildLlmSetupWindowContent(owner) : owner.Title.Contains("Audio", StringComparison.OrdinalIgnoreCase) ? BuildAudioSetupWindowContent(owner) : BuildVisionSetupWindowContent(owner);
            };
        panel.Children.Add(standard);
        // The installation manager button appears only when the window title contains "Text".
        if (owner.Title.Contains("Text", StringComparison.OrdinalIgnoreCase))
        {
            var installButton = new Button { Content = "Open Automatic Installation Manager", HorizontalAlignment = HorizontalAlignment.Left };
            installButton.Click += async (_, _) =>
            {
                // After the manager closes, the text content is rebuilt so newly installed files
                // are picked up.
                await ShowInstallationManagerAsync(NorraVio.WinUI.Models.Ai.Runtime.AiModuleKind.LargeLanguageModel);
                owner.Content = RebuildLlmSetupWindowContent(owner);
            };
            panel.Children.Add(installButton);
        }

        var manualChangeButton = new Button { Content = "Change...", HorizontalAlignment = HorizontalAlignment.Left };
        manualChangeButton.Click += async (_, _) =>
        {
            // A null result means the picker was cancelled; the folder and the content stay as
            // they are.
            var folder = await PickFolderForWindowAsync(owner);
            if (folder is null) return;
            // The folder is saved before the rebuild so the rebuilt step shows the new path.
            await ViewModel.SetModelLibraryFolderAsync(folder);
            owner.Content = RebuildSetupContentForOwner(owner);
        };
        panel.Children.Add(manualChangeButton);

        var manual = new RadioButton
        {
            Content = "Select from hard drive...",
            IsChecked = source == "manual"
        };
        manual.Checked += (_, _) =>
            {
                _setupSourceModes[owner] = "manual";
                owner.Content = RebuildSetupContentForOwner(owner);
            };
        panel.Children.Add(manual);
        return CreateStepBorder(panel);
    }

    /// <summary>
    /// Checks Audio before Vision. A title matching neither falls through to the text assistant,
    /// including one that contains both words (it goes to audio).
    /// </summary>
    private Grid RebuildSetupContentForOwner(Window owner)
    {
        if (owner.Title.Contains("Audio", StringComparison.OrdinalIgnoreCase)) return BuildAudioSetupWindowContent(owner);
        if (owner.Title.Contains("Vision", StringComparison.OrdinalIgnoreCase)) return BuildVisionSetupWindowContent(owner);
        return RebuildLlmSetupWindowContent(owner);
    }

    private string GetSetupSourceMode(Window owner)
    {
        // The first lookup for a window stores "standard", so later reads and the radio buttons
        // agree without an explicit initial choice.
        if (!_setupSourceModes.TryGetValue(owner, out var mode))
        {
            mode = "standard";
            _setupSourceModes[owner] = mode;
        }
        return mode;
    }

    /// <summary>
    /// Any mode other than "manual" shows the standard recommendation.
    /// </summary>
    private Border CreateTextRecommendationStep(Window owner)
    {
        return GetSetupSourceMode(owner) == "manual"
            ? CreateTextManualSelectionStep(owner)
            : CreateTextStandardRecommendationStep(owner);
    }

    private Border CreateTextStandardRecommendationStep(Window owner)
    {
        // Waits synchronously with GetAwaiter().GetResult(), so building this step blocks until
        // the recommendation is ready.
        var recommendation = ViewModel.BuildTextAutoConfigurationRecommendationAsync().GetAwaiter().GetResult();
        var info = CreateRecommendationPanel("3. Summary", recommendation.Summary,
            ("Local runtime", recommendation.RuntimePath),
            ("Standard model", recommendation.DefaultModelPath));
        // Detected models and the action buttons are added to the same panel below the runtime and
        // model paths.
        AddDetectedModels(info, recommendation);
        AddRecommendationActions(info, owner, recommendation, "Use", false);
        return CreateStepBorder(info);
    }

    /// <summary>
    /// Manual summary: values come from the per-window dictionaries. The runtime and model default
    /// to empty and the role defaults to "Standard" when nothing has been chosen.
    /// </summary>
    private Border CreateTextManualSelectionStep(Window owner)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(CreateStepHeader("3. Summary"));
        var runtime = _manualTextRuntimePaths.TryGetValue(owner, out var selectedRuntime) ? selectedRuntime : string.Empty;
        panel.Children.Add(CreateFileSummary("Local runtime", runtime));
        var role = _manualTextModelRoles.TryGetValue(owner, out var selectedRole) ? selectedRole : "Standard";
        var model = _manualTextModelPaths.TryGetValue(owner, out var selectedModel) ? selectedModel : string.Empty;
        panel.Children.Add(CreateFileSummary($"{role} model", model));
        var rolePicker = new ComboBox { Header = "Model role", SelectedItem = role, HorizontalAlignment = HorizontalAlignment.Left };
        rolePicker.Items.Add("Light");
        rolePicker.Items.Add("Standard");
        rolePicker.Items.Add("Performance");
        rolePicker.SelectionChanged += (_, _) =>
        {
            // A null selection falls back to "Standard" before rebuilding, so the role label is
            // never empty.
            _manualTextModelRoles[owner] = rolePicker.SelectedItem?.ToString() ?? "Standard";
            owner.Content = RebuildLlmSetupWindowContent(owner);
        };
        panel.Children.Add(rolePicker);
        panel.Children.Add(CreateButtonRow(
            ("Select runtime...", async (_, _) =>
            {
                // The picker is limited to .exe files. Cancelling returns null and leaves the
                // stored runtime unchanged.
                var selected = await PickFileForWindowAsync(owner, ".exe");
                if (selected is null) return;
                _manualTextRuntimePaths[owner] = selected;
                owner.Content = RebuildLlmSetupWindowContent(owner);
            }),
            ("Select model...", async (_, _) =>
            {
                // The model picker accepts only .gguf files. The path is stored per window and the
                // content is rebuilt to show it.
                var selected = await PickFileForWindowAsync(owner, ".gguf");
                if (selected is null) return;
                _manualTextModelPaths[owner] = selected;
                owner.Content = RebuildLlmSetupWindowContent(owner);
            })));
        // Starts from the module's default recommendation for the model folder, then overwrites
        // its paths with the manual selections.
        var recommendation = EldeNorAutoConfigurationResult.ForModule(EldeNorModuleKind.Text, ViewModel.LlamaCppModelFolder);
        recommendation.RuntimePath = runtime ?? string.Empty;
        recommendation.ModelPath = model ?? string.Empty;
        recommendation.DefaultModelPath = model ?? string.Empty;
        // Complete only when both chosen files exist. Example: runtime chosen but no model →
        // File.Exists("") is false → incomplete.
        recommendation.IsComplete = File.Exists(recommendation.RuntimePath) && File.Exists(recommendation.DefaultModelPath);
        AddRecommendationActions(panel, owner, recommendation, "Use", false);
        return CreateStepBorder(panel);
    }
}

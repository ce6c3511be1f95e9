/*
 * Builds the setup-assistant pages for the local image/vision pipeline and the status strings used
 * for the text, vision and audio setups. The vision steps are bordered panels: a shared
 * model-library card, model and projector pickers with lists of detected files, and a projector
 * pairing check. Each "Use" or browse action only writes a path onto the shared SettingsViewModel
 * and logs an event; saving is left to the Save action. Refresh buttons replace the owning
 * window's whole Content with a freshly built layout, which re-runs detection and the pairing
 * check.
 */
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MsUiXaml = Microsoft.UI.Xaml;
using WinRT.Interop;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Capabilities;
using NorraVio.WinUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// These maps are keyed by window, so each open setup window keeps its own source mode and
    /// manual path choices instead of sharing one value.
    /// </summary>
    private readonly Dictionary<MsUiXaml.Window, string> _setupSourceModes = new();
    private readonly Dictionary<MsUiXaml.Window, string> _manualTextRuntimePaths = new();
    private readonly Dictionary<MsUiXaml.Window, string> _manualTextModelRoles = new();
    private readonly Dictionary<MsUiXaml.Window, string> _manualTextModelPaths = new();
    private readonly Dictionary<MsUiXaml.Window, string> _manualVisionModelPaths = new();
    private readonly Dictionary<MsUiXaml.Window, string> _manualVisionProjectorPaths = new();
    private readonly List<MsUiXaml.Window> _settingsWindows = new();
    private MsUiXaml.Window? _activeSettingsPickerOwner;
    private ContentDialog? _activeInstallationManagerDialog;
    /// <summary>
    /// Stays false until LoadAsync has finished in the Loaded handler below.
    /// </summary>
    private bool _databaseStorageUiReady;
    private static WindowLifetimeGuard? _textAiSetupLifetime;
    private StackPanel? libraryPanel;
    private StackPanel? cardsPanel;
    private ContentDialog? diagnosticsDialog;
    private string diagnosticsScanSummary = string.Empty;
    private AiModuleKind? DiagnosticsFocusModuleKind;
    private TextBlock? audioTestStatus;
    private AudioRuntimeProbeResult? failedAudioProbe;

    public SettingsViewModel ViewModel { get; }

    public SettingsPage()
    {
        InitializeComponent();
        // GetRequiredService throws if SettingsViewModel is not registered, so the page cannot be
        // built without it.
        ViewModel = App.Services.GetRequiredService<SettingsViewModel>();
        DataContext = ViewModel;
        // The storage scope box reacts to the teacher only after the loaded values are in place.
        Loaded += async (_, _) =>
        {
            // Awaited before the flag is raised, so the flag is set only after loading completes
            // without throwing.
            await ViewModel.LoadAsync();
            _databaseStorageUiReady = true;
        };
    }

    /// <summary>
    /// Status for the text model, chosen by which runtime is selected.
    /// </summary>
    private string BuildLlmSetupStatus()
    {
        // For the controlled runtime, "Ready" needs the exact case-sensitive text "Ready" in the
        // verification state. Otherwise, any one existing model file among the default, light and
        // performance paths gives "Configured, not verified".
        if (ViewModel.IsControlledLlamaCppSelected)
            return string.Equals(ViewModel.ManualTextVerificationState, "Ready", StringComparison.Ordinal)
                ? "Ready"
                : (File.Exists(ViewModel.LlamaCppDefaultModelPath) || File.Exists(ViewModel.LlamaCppLightModelPath) || File.Exists(ViewModel.LlamaCppPerformanceModelPath)
                    ? "Configured, not verified"
                    : "Installed, not configured");

        // For the other runtime, an empty or whitespace base URL means not configured; anything
        // else maps the connection text through ToSharedStatusText.
        return string.IsNullOrWhiteSpace(ViewModel.AiBaseUrl)
            ? "Installed, not configured"
            : ToSharedStatusText(ViewModel.AiConnectionStatusText);
    }

    /// <summary>
    /// The checks run in a fixed order: missing files, then a stored verification, then the
    /// filename pairing.
    /// </summary>
    private string BuildVisionSetupStatus()
    {
        // Both the model and the projector file must exist; either one missing means not
        // configured.
        if (!File.Exists(ViewModel.LlamaCppVisionModelPath) || !File.Exists(ViewModel.LlamaCppMmprojPath))
            return "Installed, not configured";
        var matrix = App.Services.GetRequiredService<ILocalVisionRuntimeVerificationService>();
        // A verified record for the current configuration wins before the pairing check runs, so a
        // verified setup shows "Verified" even when the names look mismatched. A null record still
        // yields "Verified", because null?.QualityResult does not equal "QualityCaution".
        if (matrix.TryGetVerifiedResultForCurrentConfiguration(out var record))
            return record?.QualityResult == "QualityCaution" ? "Verified (quality caution)" : "Verified";
        var pairing = CheckVisionProjectorPairing(ViewModel.LlamaCppVisionModelPath, ViewModel.LlamaCppMmprojPath);
        // An unlikely pairing is reported only while the override is off; with the override on,
        // the same files fall through to "Configured, not verified".
        if (!pairing.IsLikelyMatch && !ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing)
            return "Pairing needs review";
        return "Configured, not verified";
    }

    /// <summary>
    /// The blocked backend string is matched case-insensitively and returns "Failed" before any
    /// file is checked. Otherwise, a missing executable or model file gives "Installed, not
    /// configured", and only then is the transcription status text mapped.
    /// </summary>
    private string BuildAudioSetupStatus()
        => string.Equals(ViewModel.LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? "Failed"
            : !File.Exists(ViewModel.LlamaCppWhisperExecutablePath) || !File.Exists(ViewModel.LlamaCppWhisperModelPath)
                ? "Installed, not configured"
                : ToSharedStatusText(ViewModel.LlamaCppAudioTranscriptionStatusText);

    /// <summary>
    /// Matches keywords case-insensitively, and the first match wins. "verified", "connected" or
    /// "ready" are checked before "stale", which is checked before "fail" or "error". For example,
    /// "Stale but ready" maps to "Verified locally", "Transcription error" maps to "Failed", and
    /// text with no keyword maps to "Configured, not verified".
    /// </summary>
    private static string ToSharedStatusText(string value)
        => value.Contains("verified", StringComparison.OrdinalIgnoreCase) || value.Contains("connected", StringComparison.OrdinalIgnoreCase) || value.Contains("ready", StringComparison.OrdinalIgnoreCase)
            ? "Verified locally"
            : value.Contains("stale", StringComparison.OrdinalIgnoreCase)
                ? "Stale"
                : value.Contains("fail", StringComparison.OrdinalIgnoreCase) || value.Contains("error", StringComparison.OrdinalIgnoreCase)
                    ? "Failed"
                    : "Configured, not verified";

    /// <summary>
    /// Wraps the shared library card with a step header, a warning text and per-pipeline guidance.
    /// The rebuild and refresh callbacks are passed straight through to the card's buttons.
    /// </summary>
    private MsUiXaml.Controls.Border CreateSharedModelLibraryStep(MsUiXaml.Window owner, string stepTitle, string relevantFolder, string relevantFolderLabel, AiPipelineKind focusKind, Func<Grid> rebuild, Func<Task>? refresh = null)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(CreateStepHeader(stepTitle));
        stack.Children.Add(CreateSharedModelLibraryCard(owner, relevantFolder, relevantFolderLabel, focusKind, rebuild, refresh));
        stack.Children.Add(new TextBlock
        {
            Text = "Do not move, delete, or download files from this assistant. Custom external model paths remain allowed where the advanced settings already support them.",
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = BuildSetupAssistantModelLibraryGuidance(focusKind, relevantFolder),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        return CreateStepBorder(stack);
    }

    private static string BuildSetupAssistantModelLibraryGuidance(AiPipelineKind focusKind, string relevantFolder)
    {
        // Any pipeline kind not listed gets the generic label.
        var folderLabel = focusKind switch
        {
            AiPipelineKind.LargeLanguageModel => "Place GGUF text models in:",
            AiPipelineKind.ImageVision => "Place vision GGUF models and matching projectors in:",
            AiPipelineKind.AudioSpeech => "Place supported Whisper models in:",
            _ => "Place model files in:"
        };
        // A blank folder is shown as the placeholder phrase instead of an empty line.
        return $"NorraVio does not download models in this version.\n{folderLabel}\n{BlankToDefault(relevantFolder, "the shown model folder")}\nThen refresh the scan.";
    }

    private MsUiXaml.Controls.Border CreateSharedModelLibraryCard(MsUiXaml.Window owner, string relevantFolder, string relevantFolderLabel, AiPipelineKind focusKind, Func<Grid> rebuild, Func<Task>? refresh = null)
    {
        // A whitespace-only folder counts as not configured.
        var hasSharedFolder = !string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = "Local Model Folder", FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = hasSharedFolder ? $"Current folder: {ViewModel.LlamaCppModelFolder}\nManaged by the Standard model folder in Settings." : "No Standard model folder is configured yet. Choose one in Settings.",
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Expected folders:\n  llm/\n  vision/\n  speech/whisper/\n  downloads/\n  manifests/",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{relevantFolderLabel}:\n{BlankToDefault(relevantFolder, "not configured")}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(CreateButtonRow(
            ("Back to Settings", (_, _) => owner.Close()),
            ("Open folder", (_, _) => OpenExistingPath(relevantFolder, "The relevant model folder could not be opened.")),
            ("Create missing folders", async (_, _) =>
            {
                // After the folders are created, the window content is rebuilt, so the card and
                // the detected lists reflect the new folders.
                await ViewModel.CreateMissingModelLibraryFoldersAsync();
                owner.Content = rebuild();
            }),
            ("Refresh scan", async (_, _) =>
            {
                // Refresh is optional. When it is null, as in the vision library step, "Refresh
                // scan" only rebuilds the content.
                if (refresh != null)
                    await refresh();
                owner.Content = rebuild();
            })));
        return CreateStepBorder(stack);
    }

    /// <summary>
    /// Awaits the given settings opener and nothing more.
    /// </summary>
    private async Task OpenAdvancedSettingsFromAssistantAsync(string title, Func<Task> openSettings)
    {
        await openSettings();
    }

    /// <summary>
    /// Lets a Task-returning action be used as a click handler. The handler is async void, so the
    /// event source does not wait for the task.
    /// </summary>
    private static RoutedEventHandler AsyncHandler(Func<Task> action)
        => async (_, _) => await action();

    /// <summary>
    /// Index 0 chooses the source and 1 is manual selection; any other index, including negative
    /// ones, falls to the recommendation step.
    /// </summary>
    private UIElement CreateVisionSetupStepContent(MsUiXaml.Window owner, int stepIndex)
        => stepIndex switch
        {
            0 => CreateSimpleSourceChoiceStep(owner, "Set up Image/Vision", "NorraVio does not download models in this version."),
            1 => CreateVisionManualSelectionStep(owner),
            _ => CreateVisionRecommendationStep(owner)
        };

    private MsUiXaml.Controls.Border CreateVisionSetupModelLibraryStep(MsUiXaml.Window owner)
    {
        // Logs the same event twice: once under the vision-specific name and once under the
        // generic name tagged with the capability.
        ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantModelFolderShown", $"Configured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");
        ViewModel.LogVisionSetupAssistantEvent("SetupAssistantModelFolderShown", $"Capability=ImageVision; Configured={!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder)}");

        // Rebuilding targets the vision window layout, and no refresh callback is given, so the
        // card's refresh just re-renders.
        return CreateSharedModelLibraryStep(
            owner,
            "1. Model library",
            GetVisionModelFolderPath(),
            "Image/Vision folder",
            AiPipelineKind.ImageVision,
            () => BuildVisionSetupWindowContent(owner),
            null);
    }

    private MsUiXaml.Controls.Border CreateVisionSetupModelStep(MsUiXaml.Window owner)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(CreateStepHeader("2. Select vision model"));
        // The logged file name is read back from the view model after the browse completes, so it
        // reflects whatever path is set then.
        stack.Children.Add(CreateBrowseRow(
            BoundTextBox("Vision GGUF model", nameof(SettingsViewModel.LlamaCppVisionModelPath), "Path to vision GGUF model"),
            "Choose vision model",
            async (_, _) =>
            {
                await BrowseVisionModelFromSetupAsync();
                ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantVisionModelChanged", $"FileName={Path.GetFileName(ViewModel.LlamaCppVisionModelPath)}");
            }));
        stack.Children.Add(new TextBlock
        {
            Text = "Recommended for image text transcription: 12B QAT vision model with its matching QAT multimodal projector.",
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(CreateButtonRow(
            ("Open vision folder", (_, _) => OpenExistingPath(GetVisionModelFolderPath(), "The vision model folder could not be opened.")),
            ("Refresh detected models", (_, _) => owner.Content = BuildVisionSetupWindowContent(owner))));
        stack.Children.Add(CreateDetectedVisionModelsPanel());
        return CreateStepBorder(stack);
    }

    private MsUiXaml.Controls.Border CreateDetectedVisionModelsPanel()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(CreateStepHeader("Detected vision GGUF files"));
        // Uses the same detection source as the projector panel but keeps only entries not flagged
        // as projector candidates.
        var models = GetDetectedVisionModels().Where(model => !model.IsProjectorCandidate).ToList();
        ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantDetectedVisionModelCount", $"Count={models.Count}");
        ViewModel.LogVisionSetupAssistantEvent("SetupAssistantDetectedFileCount", $"Capability=ImageVision; Kind=VisionModel; Count={models.Count}");
        // With nothing detected, only the message is shown and no selection buttons are added.
        if (models.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "No vision model GGUF files were detected under the vision folder. Existing custom external model paths remain allowed.",
                TextWrapping = TextWrapping.Wrap
            });
            return CreateStepBorder(stack);
        }

        foreach (var model in models)
        {
            var row = new StackPanel { Spacing = 6 };
            row.Children.Add(new TextBlock
            {
                Text = $"{model.FileName}\nSize: {model.SizeText}\nHint: {model.FamilyHint} / {model.SizeHint} / {model.QuantHint}\nSuggested use: {SuggestVisionModelUse(model.FileName)}",
                TextWrapping = TextWrapping.Wrap
            });
            // Each button captures its own loop variable, so every row selects its own file.
            row.Children.Add(CreateButtonRow(("Use this model", (_, _) =>
            {
                // Only the in-memory setting changes here, and the status text tells the user that
                // Save is still needed.
                ViewModel.LlamaCppVisionModelPath = model.FilePath;
                ViewModel.SetStatus($"{model.FileName} selected. Click Save to persist.");
                ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantVisionModelChanged", $"FileName={model.FileName}");
            })));
            stack.Children.Add(CreateStepBorder(row));
        }

        return CreateStepBorder(stack);
    }

    /// <summary>
    /// Mirrors the model step but binds to the projector path and lists projector candidates.
    /// </summary>
    private MsUiXaml.Controls.Border CreateVisionSetupProjectorStep(MsUiXaml.Window owner)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(CreateStepHeader("3. Select projector"));
        stack.Children.Add(CreateBrowseRow(
            BoundTextBox("Vision mmproj / multimodal projector", nameof(SettingsViewModel.LlamaCppMmprojPath), "Path to matching mmproj GGUF file"),
            "Choose projector",
            async (_, _) =>
            {
                await BrowseVisionProjectorFromSetupAsync();
                ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantProjectorChanged", $"FileName={Path.GetFileName(ViewModel.LlamaCppMmprojPath)}");
            }));
        stack.Children.Add(CreateButtonRow(
            ("Open vision folder", (_, _) => OpenExistingPath(GetVisionModelFolderPath(), "The vision model folder could not be opened.")),
            ("Refresh detected projectors", (_, _) => owner.Content = BuildVisionSetupWindowContent(owner))));
        stack.Children.Add(CreateDetectedVisionProjectorsPanel());
        return CreateStepBorder(stack);
    }

    private MsUiXaml.Controls.Border CreateDetectedVisionProjectorsPanel()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(CreateStepHeader("Detected projector candidates"));
        // Projector candidates are the complementary filter of the model panel over the same
        // detection.
        var projectors = GetDetectedVisionModels().Where(model => model.IsProjectorCandidate).ToList();
        ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantDetectedProjectorCount", $"Count={projectors.Count}");
        ViewModel.LogVisionSetupAssistantEvent("SetupAssistantDetectedFileCount", $"Capability=ImageVision; Kind=Projector; Count={projectors.Count}");
        if (projectors.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "No projector candidates were detected under the vision folder. Look for GGUF files with names containing mmproj, projector, vision, or multimodal.",
                TextWrapping = TextWrapping.Wrap
            });
            return CreateStepBorder(stack);
        }

        foreach (var projector in projectors)
        {
            // The pairing hint is computed once against the model selected when the panel was
            // built. Choosing another model with "Use this model" changes the text only after a
            // refresh rebuilds the window.
            var pairing = CheckVisionProjectorPairing(ViewModel.LlamaCppVisionModelPath, projector.FilePath);
            var row = new StackPanel { Spacing = 6 };
            row.Children.Add(new TextBlock
            {
                Text = $"{projector.FileName}\nSize: {projector.SizeText}\nHint: {projector.FamilyHint} / {projector.SizeHint} / {projector.QuantHint}\nPairing hint with selected model: {pairing.State}",
                TextWrapping = TextWrapping.Wrap
            });
            row.Children.Add(CreateButtonRow(("Use this projector", (_, _) =>
            {
                ViewModel.LlamaCppMmprojPath = projector.FilePath;
                ViewModel.SetStatus($"{projector.FileName} selected. Click Save to persist.");
                ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantProjectorChanged", $"FileName={projector.FileName}");
            })));
            stack.Children.Add(CreateStepBorder(row));
        }

        return CreateStepBorder(stack);
    }

    /// <summary>
    /// Re-checks the currently selected model and projector paths each time the step is built.
    /// </summary>
    private MsUiXaml.Controls.Border CreateVisionSetupPairingStep()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(CreateStepHeader("4. Pairing check"));
        var pairing = CheckVisionProjectorPairing(ViewModel.LlamaCppVisionModelPath, ViewModel.LlamaCppMmprojPath);
        ViewModel.LogVisionSetupAssistantEvent("VisionSetupAssistantPairingState", $"State={pairing.State}");
        // The check compares file names only, as the appended note tells the user.
        stack.Children.Add(CreateStatusText("Conservative filename check", pairing.TeacherMessage + "\n\nThis check is name-based. It does not prove GGUF metadata compatibility."));
        // The note appears when the names do not look paired or when the override is already on,
        // and its wording depends on which of the two applies.
        if (!pairing.IsLikelyMatch || ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing)
            stack.Children.Add(new TextBlock
            {
                Text = ViewModel.LlamaCppAllowUnverifiedVisionProjectorPairing
                    ? "Advanced override is enabled in Image/Vision settings. Use it only for deliberate testing."
                    : "Advanced override is available in Image/Vision settings. Use it only for deliberate testing.",
                TextWrapping = TextWrapping.Wrap
            });
        stack.Children.Add(CreateButtonRow(
            ("Open advanced settings", async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Image/Vision settings", ShowVisionSettingsWindowAsync))));
        return CreateStepBorder(stack);
    }
}

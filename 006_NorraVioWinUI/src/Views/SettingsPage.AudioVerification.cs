/*
 * Settings-page dialogs for advanced module diagnostics, module editing and recovering from a
 * failed Audio/Speech verification. A failed probe opens a prompt whose choice leads to an
 * automatic repair, copying diagnostics, or the manual setup window. An automatic repair either
 * applies a recommendation built from installed files or switches Whisper to CPU mode, then runs
 * the audio runtime test again. A repair that still fails reopens the same prompt, so the cycle
 * continues until the test passes or the user picks something other than automatic repair.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Selects what ExecuteAudioVerificationRepairAsync changes before it re-runs the audio test;
    /// None changes nothing and only re-tests.
    /// </summary>
    private enum AudioVerificationRepairKind
    {
        None,
        DiscoverInstalledFiles,
        RetryCpuSafeMode
    }

    /// <summary>
    /// The choice returned by the failure dialog; Cancel has no case in the switch below, so it
    /// ends the flow.
    /// </summary>
    private enum AudioVerificationFailureAction
    {
        Cancel,
        AutomaticRepair,
        AskAi,
        ManualSetup
    }

    private async Task OpenAdvancedModuleDiagnosticsAsync(AiPipelineKind? focusKind = null)
    {
        // A null focus stays null; otherwise the pipeline kind is mapped to its module kind.
        DiagnosticsFocusModuleKind = focusKind is null ? null : ToModuleKind(focusKind.Value);
        diagnosticsScanSummary = "";
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Advanced module diagnostics for eldeNor files and settings. Normal setup is now handled directly on the Settings page.",
            TextWrapping = TextWrapping.Wrap
        });
        // The panels are created and stored in fields before the scan runs, so the scan works with
        // the panels of this dialog.
        libraryPanel = new StackPanel { Spacing = 12 };
        content.Children.Add(libraryPanel);
        cardsPanel = new StackPanel { Spacing = 12 };
        content.Children.Add(cardsPanel);
        // Cleared before the scan and assigned only after it, so the field never refers to an
        // earlier dialog while the scan runs.
        diagnosticsDialog = null;
        await RefreshLocalModelScanAsync(LocalModelScanReason.SettingsOpened);
        content.Children.Add(CreateDisabledPerformanceTestPanel());

        diagnosticsDialog = new ContentDialog
        {
            Title = "Advanced module diagnostics",
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 600,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            PrimaryButtonText = "Run Hardware Check",
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        var result = await diagnosticsDialog.ShowAsync();
        // Only the primary button runs the hardware check; Close or dismissal skips it, but the
        // final refresh below runs in every case.
        if (result == ContentDialogResult.Primary)
            await ShowHardwareCheckDialogAsync();

        // Rebuild the setup view from the machine configuration plus a fresh
        // filesystem scan.
        await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromAdvancedSettings);
    }

    /// <summary>
    /// Returns the raw result: Primary means Save, Secondary means Install/Verify, and None means
    /// Cancel or dismissal; the caller decides what each one does.
    /// </summary>
    private async Task<ContentDialogResult> ShowModuleEditorDialogAsync(string title, UIElement content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 560,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Install/Verify",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };
        return await dialog.ShowAsync();
    }

    private async Task ExecuteAudioVerificationRepairAsync(AudioVerificationRepairKind repairKind)
    {
        if (repairKind == AudioVerificationRepairKind.DiscoverInstalledFiles)
        {
            var recommendation = await ViewModel.BuildAudioAutoConfigurationRecommendationAsync();
            // An incomplete recommendation is never applied: the flow shows a not-found failure
            // and returns without re-running the test.
            if (!recommendation.IsComplete)
            {
                await ShowAudioVerificationFailureAsync(
                    new AudioRuntimeProbeResult
                    {
                        FailureCategory = "whisper-files-not-found-locally",
                        FailureReason = "No compatible Whisper runtime and model pair was found in the managed model folder.",
                        UserMessage = "No complete local Whisper setup was found. Select the runtime and model files manually."
                    },
                    requiredGeneratorFiles: false);
                return;
            }

            await ViewModel.ApplyEldeNorRecommendationAsync(recommendation);
        }
        else if (repairKind == AudioVerificationRepairKind.RetryCpuSafeMode)
        {
            // The CPU mode is saved before the test, so it stays in effect whether or not the test
            // then passes.
            ViewModel.LlamaCppWhisperGpuMode = "CPU";
            await ViewModel.PersistMachineAiDraftAsync();
        }

        var result = await ViewModel.TestAudioRuntimeAsync();
        // Success needs a non-null result with both audio support and the synthetic probe
        // accepted; anything else falls through to the failure prompt.
        if (result is not null && result.AudioSupported && result.SyntheticProbeAccepted)
        {
            _ = await new ContentDialog
            {
                Title = "Pipeline verified",
                Content = new TextBlock
                {
                    Text = repairKind == AudioVerificationRepairKind.RetryCpuSafeMode
                        ? "Whisper works in CPU safe mode. Audio transcription is ready."
                        : "The installed Whisper files were found and verified. Audio transcription is ready.",
                    TextWrapping = TextWrapping.Wrap
                },
                CloseButtonText = "Done",
                XamlRoot = XamlRoot
            }.ShowAsync();
            return;
        }

        // A repair path that still fails should return control to the same
        // category-driven prompt rather than silently stopping.
        await ShowAudioVerificationFailureAsync(result ?? new AudioRuntimeProbeResult
        {
            FailureCategory = "audio-runtime-test-no-result",
            FailureReason = "The automatic repair did not return a verification result.",
            UserMessage = "The automatic repair could not verify the Audio/Speech pipeline."
        }, requiredGeneratorFiles: false);
    }

    /// <summary>
    /// Offers the repairs for a failed Audio/Speech verification. Missing Whisper files are looked
    /// for again in the model folder; with the files present the retry runs in CPU safe mode.
    /// </summary>
    private async Task ShowAudioVerificationFailureAsync(AudioRuntimeProbeResult probe, bool requiredGeneratorFiles = false, bool isFocusRecovery = false)
    {
        // The short user message is the dialog heading, and the detailed text repeats it with
        // reason and category.
        var action = await ShowInstalledAudioFailureDialogAsync(
            BlankToDefault(probe.UserMessage, "The Audio/Speech pipeline could not be verified."),
            BuildAudioRuntimeFailureText(probe));
        switch (action)
        {
            case AudioVerificationFailureAction.AutomaticRepair:
                // The retry is chosen from the probe's file flags: when the executable and the
                // model are both present it retries in CPU mode; when either one is missing it
                // searches for installed files.
                await ExecuteAudioVerificationRepairAsync(probe.WhisperExecutableExists && probe.WhisperModelExists
                    ? AudioVerificationRepairKind.RetryCpuSafeMode
                    : AudioVerificationRepairKind.DiscoverInstalledFiles);
                break;
            case AudioVerificationFailureAction.AskAi:
                CopyAudioDiagnostics_Click(this, new RoutedEventArgs());
                break;
            case AudioVerificationFailureAction.ManualSetup:
                ShowAudioSetupAssistantWindow();
                break;
        }
    }

    /// <summary>
    /// For a probe whose message and category are blank and whose reason is "timeout", this gives
    /// the default message, then "Reason: timeout" and "Category: unknown" on separate lines.
    /// </summary>
    private static string BuildAudioRuntimeFailureText(AudioRuntimeProbeResult probe)
        => $"{BlankToDefault(probe.UserMessage, "The Audio/Speech pipeline could not be verified.")}\n\nReason: {BlankToDefault(probe.FailureReason, "Not reported.")}\nCategory: {BlankToDefault(probe.FailureCategory, "unknown")}";
}

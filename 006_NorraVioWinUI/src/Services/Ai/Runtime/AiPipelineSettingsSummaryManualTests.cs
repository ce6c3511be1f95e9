/*
 * Checks that the LLM pipeline summary takes its concrete provider from AiProcessingMode and not
 * from leftover provider, URL or model fields. The checks run AiPipelineSettingsSummaryService
 * against two stub runtime services and pass null for its other two dependencies. Each scenario
 * builds AppPreferences, blocks on the async summary call, picks the LargeLanguageModel entry, and
 * records failed expectations through Require. Run throws once at the end if any expectation
 * failed, so every failure message is reported together.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using Microsoft.UI.Xaml;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class AiPipelineSettingsSummaryManualTests
{
    public static IReadOnlyList<string> Run()
    {
        var failures = new List<string>();
        // The audio stub throws from ProbeAsync, so any summary path that probes audio would fail
        // this run with NotSupportedException.
        var service = new AiPipelineSettingsSummaryService(new RuntimeStatusStub(), new AudioRuntimeProbeStub(), null, null);
        // GetAwaiter().GetResult() runs the async call synchronously. First throws if no
        // LargeLanguageModel summary is returned.
        var controlledSummary = service
            .GetSummariesAsync(new AppPreferences
            {
                AiProcessingMode = "ControlledLlamaCppServer",
                AiProvider = "LM Studio",
                AiBaseUrl = "http://127.0.0.1:1234/v1",
                AiModelName = "stale-lm-studio-model",
                AiPipelinePreferences = new AiPipelinePreferences
                {
                    LargeLanguageModelMode = "ManualLocalEndpoint"
                },
                LlamaCppSettings = new LlamaCppSettings
                {
                    ManualModelTier = "Default",
                    DefaultModelPath = @"C:\models\gemma-4-E4B_q4_0-it.gguf",
                    SelectedDeviceId = "Vulkan1",
                    DefaultContextSize = 8192
                }
            })
            .GetAwaiter()
            .GetResult()
            .First(summary => summary.Kind == AiPipelineKind.LargeLanguageModel);
        Require(string.Equals(controlledSummary.ConcreteProviderDisplayName, "Controlled llama.cpp", StringComparison.Ordinal), "Controlled llama.cpp preference must drive LLM concrete provider.", failures);
        Require(controlledSummary.TechnicalSummary.Contains("Provider: Controlled llama.cpp", StringComparison.Ordinal), "Controlled llama.cpp summary must name controlled provider.", failures);
        // Covers the whole technical summary, so any leak of the stale LM Studio provider text
        // counts as a failure.
        Require(!controlledSummary.TechnicalSummary.Contains("LM Studio", StringComparison.Ordinal), "Controlled llama.cpp summary must not be overwritten by stale LM Studio defaults.", failures);
        Require(string.Equals(controlledSummary.ProviderSource, "AppPreferences.AiProcessingMode", StringComparison.Ordinal), "LLM provider source diagnostic must name AppPreferences.AiProcessingMode.", failures);
        // Checks the projection into the card view model, not just the service output.
        var controlledCard = AiPipelineCardViewModel.FromSummary(controlledSummary);
        Require(string.Equals(controlledCard.SelectedProviderDisplayName, "Controlled llama.cpp", StringComparison.Ordinal), "Controlled llama.cpp summary must project to the card provider selector.", failures);
        Require(controlledCard.ProviderSelectorVisibility == Visibility.Visible, "LLM manual local endpoint card must show the concrete provider selector.", failures);

        var localHttpSummary = service
            .GetSummariesAsync(new AppPreferences
            {
                AiProcessingMode = "LocalHttpApi",
                AiBaseUrl = "http://127.0.0.1:1234/v1",
                AiModelName = "loaded-local-model",
                AiPipelinePreferences = new AiPipelinePreferences
                {
                    LargeLanguageModelMode = "ManualLocalEndpoint"
                },
                LlamaCppSettings = new LlamaCppSettings
                {
                    DefaultModelPath = @"C:\models\gemma-4-E4B_q4_0-it.gguf"
                }
            })
            .GetAwaiter()
            .GetResult()
            .First(summary => summary.Kind == AiPipelineKind.LargeLanguageModel);
        Require(string.Equals(localHttpSummary.ConcreteProviderDisplayName, "LM Studio / Local HTTP API", StringComparison.Ordinal), "Local HTTP preference must drive LLM concrete provider.", failures);
        Require(localHttpSummary.TechnicalSummary.Contains("Provider: LM Studio / Local HTTP API", StringComparison.Ordinal), "Local HTTP summary must name LM Studio / Local HTTP API.", failures);
        Require(string.Equals(AiPipelineCardViewModel.FromSummary(localHttpSummary).SelectedProviderDisplayName, "LM Studio / Local HTTP API", StringComparison.Ordinal), "Local HTTP summary must project to the card provider selector.", failures);

        // Failures are joined with "; " into one exception message; success returns a single
        // status line.
        if (failures.Count > 0)
        {
            throw new InvalidOperationException("AiPipelineSettingsSummaryManualTests failed: " + string.Join("; ", failures));
        }

        return ["AiPipelineSettingsSummaryManualTests passed."];
    }

    /// <summary>
    /// Records the message instead of throwing, so later checks still run.
    /// </summary>
    private static void Require(bool condition, string message, List<string> failures)
    {
        if (!condition)
        {
            failures.Add(message);
        }
    }

    /// <summary>
    /// Reports a fixed NotConfigured runtime state on device "Vulkan1"; no status change happens
    /// unless Publish is called.
    /// </summary>
    private sealed class RuntimeStatusStub : IAiRuntimeStatusService
    {
        public event EventHandler<AiRuntimeStatusUpdate>? StatusChanged;

        public AiRuntimeStatusUpdate CurrentStatus { get; } = new()
        {
            RuntimeState = LlamaCppRuntimeState.NotConfigured,
            Phase = AiRuntimePhase.NotConfigured,
            DeviceName = "Vulkan1"
        };

        public void Publish(AiRuntimeStatusUpdate status)
        {
            StatusChanged?.Invoke(this, status);
        }
    }

    /// <summary>
    /// Reports a default speech status and no verified probe result for the current configuration.
    /// </summary>
    private sealed class AudioRuntimeProbeStub : ILocalAudioRuntimeProbeService
    {
        public event EventHandler<AudioRuntimeSpeechStatus>? SpeechStatusChanged;

        public AudioRuntimeSpeechStatus CurrentSpeechStatus { get; } = new();

        public Task<AudioRuntimeProbeResult> ProbeAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }

        public bool TryGetVerifiedResultForCurrentConfiguration(out AudioRuntimeProbeResult result)
        {
            // Returns false together with a fresh result object, so callers see the audio runtime
            // as unverified.
            result = new AudioRuntimeProbeResult();
            return false;
        }

        public string GetVerificationFailureMessageForCurrentConfiguration()
        {
            return string.Empty;
        }

        public AudioRuntimeSpeechStatus GetSpeechStatusForCurrentConfiguration()
        {
            return CurrentSpeechStatus;
        }

        public void ClearSavedAudioRuntimeVerification()
        {
            // Clearing raises SpeechStatusChanged with the unchanged current status.
            SpeechStatusChanged?.Invoke(this, CurrentSpeechStatus);
        }

        public string GetLocalRuntimeStoreFolderPath()
        {
            return string.Empty;
        }
    }
}

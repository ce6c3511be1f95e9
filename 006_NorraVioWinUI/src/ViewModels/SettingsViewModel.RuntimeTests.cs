/*
 * Settings-page actions that check and exercise the local AI runtimes. They add or select
 * whisper.cpp model files, run a cancellable startup test of the saved llama.cpp configuration,
 * probe the audio runtime, and send a one-shot chat completion to the local llama server. The test
 * methods share IsTestingAiConnection as a reentrancy guard and report results through StatusText
 * and AiConnectionStatusText. The startup test stores its CancellationTokenSource, operation id
 * and cancellation reason in fields, so CancelTextAiStartupTest can stop it from outside and the
 * logged reason matches who cancelled. The startup test reads the saved machine configuration,
 * while the completion test builds settings from the current page values and saves them first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Checks run from cheap to expensive: existence, then extension, then content validation. Only
    /// then is the file optionally copied into the managed folder. The chosen path is assigned and
    /// the installed-model list is refreshed. No exception handling here, so copy failures reach
    /// the caller.
    /// </summary>
    public async Task AddLocalWhisperModelAsync(string path, bool copyIntoManagedFolder)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { StatusText = "Select an existing Whisper model file."; return; }
        var extension = Path.GetExtension(path);
        // The extension comparison ignores case, so "model.BIN" and "x.GGUF" pass. A file with no
        // extension yields an empty extension and is rejected.
        if (!string.Equals(extension, ".bin", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".gguf", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "Whisper model files must be .bin or .gguf.";
            return;
        }

        // The validator's FailureReason is shown to the user unchanged.
        var modelValidation = WhisperCppModelFileValidator.Validate(path);
        if (!modelValidation.IsValid)
        {
            StatusText = modelValidation.FailureReason;
            return;
        }

        var destinationPath = path;
        if (copyIntoManagedFolder)
        {
            var folder = GetWhisperModelFolderPath();
            var fileName = Path.GetFileName(path);
            // File.Copy is called without overwrite, so it throws if targetPath already exists.
            var targetPath = GetAvailableDestinationPath(folder, fileName);
            File.Copy(path, targetPath);
            destinationPath = targetPath;
        }

        // When copying, the stored path is the managed copy rather than the user's original file.
        LlamaCppWhisperModelPath = destinationPath;
        await RefreshInstalledWhisperModelsAsync();
        StatusText = copyIntoManagedFolder
            ? "Local Whisper model copied into the managed speech model folder."
            : "External Whisper model path selected as a custom path.";
    }

    /// <summary>
    /// Only the content validator is applied here, with no separate existence or extension check.
    /// On failure the previous path and its source stay unchanged and false is returned.
    /// </summary>
    public bool TrySetWhisperModelPath(string path, LocalPathSource source)
    {
        var modelValidation = WhisperCppModelFileValidator.Validate(path);
        if (!modelValidation.IsValid)
        {
            StatusText = modelValidation.FailureReason;
            return false;
        }

        LlamaCppWhisperModelPath = path;
        LlamaCppWhisperModelPathSource = source;
        return true;
    }

    /// <summary>
    /// Does nothing when no startup test is running or it is already cancelled, so the first reason
    /// wins. The reason is stored before Cancel so the test's cancellation handler logs it instead
    /// of the preset "Timeout". The log call is not awaited.
    /// </summary>
    public void CancelTextAiStartupTest(string reason = "UserRequested")
    {
        var cancellation = _textModelStartupCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;

        _textModelStartupCancellationReason = reason;
        // Logging goes through a helper that swallows its own failures, so a logging error cannot
        // prevent the cancel below.
        LogSettingsCancellationDiagnosticAsync("RuntimeTestCancellationRequested; operationId=" + _textModelStartupOperationId + "; ctsOwner=SettingsViewModel.TestLlamaCppRuntimeAsync; reason=" + reason, "RuntimeTestCancellationRequested");

        // A caller that read the source just as the test ended may find it already disposed; that
        // case is ignored.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Same pattern as CancelTextAiStartupTest, applied to the settings device-refresh token source
    /// and its reason and operation id fields.
    /// </summary>
    public void CancelSettingsDeviceRefresh(string reason = "SettingsNavigation")
    {
        var cancellation = _settingsDeviceRefreshCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;

        _settingsDeviceRefreshCancellationReason = reason;
        LogSettingsCancellationDiagnosticAsync("SettingsDeviceRefreshCancellationRequested; operationId=" + _settingsDeviceRefreshOperationId + "; ctsOwner=SettingsViewModel.RefreshLlamaCppDevicesAsync; reason=" + reason, "SettingsDeviceRefreshCancellationRequested");

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Uses CancellationToken.None so the diagnostic is written even while the operation it
    /// describes is being cancelled. Any logging exception is discarded.
    /// </summary>
    private async Task LogSettingsCancellationDiagnosticAsync(string message, string source)
    {
        try
        {
            await _runtimeLoggingService.LogRuntimeEventAsync(message, CancellationToken.None);
        }
        catch (Exception) { }
    }

    public async Task TestLlamaCppRuntimeAsync()
    {
        // Only one connection test may run at a time; a second call returns silently.
        if (IsTestingAiConnection) return;

        var settings = _machineAiConfiguration.Current.LlamaCppSettings;
        // The startup test only runs against a configuration that TextAiSetupService reports as
        // having current evidence.
        if (!TextAiSetupService.HasCurrentEvidence(settings))
        {
            StatusText = AiConnectionStatusText = "First use Verify & Use to save a checked configuration. The startup test uses the saved configuration.";
            return;
        }

        IsTestingAiConnection = true;
        var operationId = Guid.NewGuid().ToString("N");
        // One source bounds the whole test at 60 seconds. The reason is preset to "Timeout" so a
        // timer expiry is reported as such unless CancelTextAiStartupTest overwrites it.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        _textModelStartupCancellation = cancellation;
        _textModelStartupOperationId = operationId;
        _textModelStartupCancellationReason = "Timeout";
        StatusText = AiConnectionStatusText = "Loading the saved model for an optional startup test (maximum 60 seconds)…";
        try
        {
            await _runtimeLoggingService.LogRuntimeEventAsync("RuntimeTestStarted; operationId=" + operationId + "; ctsOwner=SettingsViewModel.TestLlamaCppRuntimeAsync; timeoutSeconds=60; tokenCreatedForThisInvocation=true", CancellationToken.None);
            // Linked to the test's source, so a user cancel or the 60-second timeout also stops
            // device detection.
            using var deviceRefreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            await _runtimeLoggingService.LogRuntimeEventAsync("RuntimeTestDeviceRefreshStarted; operationId=" + operationId + "; ctsOwner=RuntimeTestChild; parent=SettingsViewModel.TestLlamaCppRuntimeAsync", CancellationToken.None);
            var detectedDevices = await _llamaCppRuntimeService.DetectDevicesAsync(settings, deviceRefreshCancellation.Token);
            // Detection may return normally after cancellation was requested; this turns that into
            // an OperationCanceledException handled below.
            deviceRefreshCancellation.Token.ThrowIfCancellationRequested();
            // Summarises non-CPU devices only, for example "0:Name (Vulkan, 8192 MiB VRAM)". It is
            // empty when no GPU is detected.
            var detectedGpuSummary = string.Join(", ", detectedDevices.Where(device => !device.IsCpu).Select(device => $"{device.DeviceId}:{device.DisplayName} ({device.Backend}, {device.TotalMemoryMiB} MiB VRAM)"));
            await _runtimeLoggingService.LogRuntimeEventAsync($"Hardware test device refresh completed; source=llama-server --list-devices; selected={settings.SelectedDeviceId}; GPUs=[{detectedGpuSummary}]; CPU={(detectedDevices.FirstOrDefault(device => device.IsCpu)?.DisplayName ?? "CPU available")}", CancellationToken.None);
            // The device check is skipped for a blank selection, "auto" or "none". Any other id
            // must resolve to at least one detected device, otherwise the test stops before
            // loading a model.
            if (!string.IsNullOrWhiteSpace(settings.SelectedDeviceId)
                && !string.Equals(settings.SelectedDeviceId, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(settings.SelectedDeviceId, "none", StringComparison.OrdinalIgnoreCase)
                && LlamaPhysicalDeviceSelection.Resolve(settings.SelectedDeviceId, detectedDevices).Count == 0)
            {
                StatusText = AiConnectionStatusText = "Runtime device validation failed: selected device '" + settings.SelectedDeviceId + "' is not in the current llama-server device list. Detected: " + detectedGpuSummary;
                await _runtimeLoggingService.LogRuntimeEventAsync($"Hardware test failed at runtime device validation; operationId={operationId}; selected={settings.SelectedDeviceId}; detected=[{detectedGpuSummary}]", CancellationToken.None);
                return;
            }
            // The tier comes from the saved settings, and both requested and resolved context use
            // that tier's configured size.
            var selectedTier = GetSelectedSettingsModelTier(settings);
            var ensure = await _modelRuntimeService.EnsureModelAsync(new ModelRequirement
            {
                ModelTier = selectedTier,
                ResolvedModelTier = selectedTier,
                RequestedContextSize = GetContextForTier(settings, selectedTier),
                ResolvedContextSize = GetContextForTier(settings, selectedTier),
                TaskKind = AiTaskKind.MaterialDraft,
                Reason = "Optional Settings startup test",
                OperationId = operationId
            }, cancellation.Token);
            // A Canceled state while this test's token is still live is treated as unexpected. The
            // thrown exception fails the filter of the first catch and is logged and rethrown by
            // the second.
            if (ensure.State == LlamaCppRuntimeState.Canceled && !cancellation.IsCancellationRequested)
            {
                await _runtimeLoggingService.LogRuntimeEventAsync("RuntimeTestUnexpectedCancellation; operationId=" + operationId + "; settingsTokenCanceled=false; action=rethrow", CancellationToken.None);
                throw new OperationCanceledException("Runtime startup reported cancellation while the Settings test token was active.");
            }
            ApplyRuntimeEnsureResult(ensure);
            await _runtimeLoggingService.LogRuntimeEventAsync($"RuntimeTestReadinessResult; operationId={operationId}; state={ensure.State}; ready={ensure.Ready}; processId={ensure.ProcessId}; cancellationReason={(cancellation.IsCancellationRequested ? _textModelStartupCancellationReason : "none")}", CancellationToken.None);
            // Ready means the model loaded and the server health check passed. Otherwise the
            // runtime's message is shown with advice.
            var age = ensure.Ready
                ? "Model loaded; server health check passed. Process " + ensure.ProcessId + "."
                : "Model startup did not pass: " + ensure.Message + " Review Advanced settings or choose a smaller model.";
            AiConnectionStatusText = age;
            StatusText = age;
            return;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await _modelRuntimeService.StopAsync(CancellationToken.None);
            await _runtimeLoggingService.LogRuntimeEventAsync("RuntimeTestCanceled; operationId=" + operationId + "; ctsOwner=SettingsViewModel.TestLlamaCppRuntimeAsync; reason=" + _textModelStartupCancellationReason, CancellationToken.None);
            StatusText = AiConnectionStatusText = "Startup test cancelled or exceeded 60 seconds. No successful model load is claimed. Your file configuration is retained.";
            return;
        }
        catch (OperationCanceledException exception)
        {
            await _runtimeLoggingService.LogRuntimeEventAsync($"RuntimeTestUnexpectedCancellation; operationId={operationId}; ctsOwner=SettingsViewModel.TestLlamaCppRuntimeAsync; settingsTokenCanceled=false; exception={exception.GetType().Name}; action=rethrow", CancellationToken.None);
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusText = AiConnectionStatusText = "Model startup failed: " + exception.Message;
            return;
        }
        finally
        {
            // The shared fields are cleared only if they still point to this invocation's source.
            // They go back to their idle values, with the reason reset to "Timeout".
            if (ReferenceEquals(_textModelStartupCancellation, cancellation))
            {
                _textModelStartupCancellation = null;
                _textModelStartupOperationId = string.Empty;
                _textModelStartupCancellationReason = "Timeout";
            }
            IsTestingAiConnection = false;
            RefreshAiPipelineCards();
        }
    }

    public async Task<AudioRuntimeProbeResult> TestAudioRuntimeAsync()
    {
        // Returns null rather than a result when another test is running, so callers must handle
        // null.
        if (IsTestingAiConnection) return null;
        IsTestingAiConnection = true;
        StatusText = "Testing audio runtime capability...";
        AiConnectionStatusText = StatusText;

        try
        {
            // Preferences are saved first so the probe works against the configuration currently
            // shown.
            await SavePreferencesWithMachineAiConfigurationAsync();
            var probe = await _audioRuntimeProbeService.ProbeAsync();
            _lastAudioDiagnosticsText = BuildAudioDiagnosticsClipboardText(probe);
            // The captured whisper.cpp command line is kept for later copying. A guidance message
            // is used when none was captured.
            _lastWhisperProbeCommandText = string.IsNullOrWhiteSpace(probe.WhisperLatestProbeCommandLine)
                ? "No whisper.cpp probe command has been captured yet. Run Test audio runtime with whisper.cpp first."
                : probe.WhisperLatestProbeCommandLine;
            AiConnectionStatusText = string.Join(Environment.NewLine, probe.UserMessage, probe.DiagnosticsSummary);
            StatusText = AiConnectionStatusText;
            // Raised explicitly because that status text is derived from state the probe may have
            // changed.
            RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            RefreshAiPipelineCards();
            await TryWriteSupportConfigurationSnapshotAsync();
            return probe;
        }
        catch (Exception)
        {
            AiConnectionStatusText = "Audio runtime capability test failed before completion.";
            StatusText = AiConnectionStatusText;
            return new AudioRuntimeProbeResult
            {
                Success = false,
                FailureCategory = "audio-runtime-test-unexpected",
                FailureReason = "The local audio runtime test stopped before it could return a result.",
                UserMessage = AiConnectionStatusText
            };
        }
        finally
        {
            IsTestingAiConnection = false;
        }
    }

    public async Task TestLlamaCppCompletionAsync()
    {
        if (IsTestingAiConnection) return;

        // Uses the page's current, possibly unsaved, values. Preflight validation runs before the
        // busy flag is set, so a failed preflight leaves the flag untouched.
        var settings = CreateCurrentLlamaCppSettings();
        var preflight = await _llamaCppRuntimeService.ValidateConfigurationAsync(settings);
        if (!preflight.IsValid)
        {
            StatusText = preflight.Message;
            AiConnectionStatusText = preflight.Message;
            return;
        }

        IsTestingAiConnection = true;
        StatusText = "Starting llama.cpp completion test...";
        AiConnectionStatusText = StatusText;
        // Started before saving, device detection and model startup, so the reported milliseconds
        // include all of them, not just the HTTP call.
        var stopwatch = Stopwatch.StartNew();
        ModelRuntimeEnsureResult? ensure = null;

        try
        {
            await SavePreferencesWithMachineAiConfigurationAsync();
            // Device detection and model startup below run with CancellationToken.None and are not
            // bounded by the request timeout.
            var detectedDevices = await _llamaCppRuntimeService.DetectDevicesAsync(settings, CancellationToken.None);
            var detectedGpuSummary = string.Join(", ", detectedDevices.Where(device => !device.IsCpu).Select(device => $"{device.DeviceId}:{device.DisplayName} ({device.Backend}, {device.TotalMemoryMiB} MiB VRAM)"));
            await _runtimeLoggingService.LogRuntimeEventAsync($"Hardware inference test device refresh completed; source=llama-server --list-devices; executable={settings.ExecutablePath}; selected={settings.SelectedDeviceId}; GPUs=[{detectedGpuSummary}]", CancellationToken.None);
            if (!string.IsNullOrWhiteSpace(settings.SelectedDeviceId)
                && !string.Equals(settings.SelectedDeviceId, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(settings.SelectedDeviceId, "none", StringComparison.OrdinalIgnoreCase)
                && LlamaPhysicalDeviceSelection.Resolve(settings.SelectedDeviceId, detectedDevices).Count == 0)
            {
                StatusText = AiConnectionStatusText = "Runtime device validation failed before inference: selected device '" + settings.SelectedDeviceId + "' is not in the current llama-server device list. Detected: " + detectedGpuSummary;
                await _runtimeLoggingService.LogRuntimeEventAsync($"Hardware test failed at runtime device validation before inference; selected={settings.SelectedDeviceId}; detected=[{detectedGpuSummary}]", CancellationToken.None);
                return;
            }
            // Called without settings, so the tier comes from the LlamaCppManualModelTier
            // property.
            ensure = await _modelRuntimeService.EnsureModelAsync(new ModelRequirement
            {
                ModelTier = GetSelectedSettingsModelTier(),
                ResolvedModelTier = GetSelectedSettingsModelTier(),
                RequestedContextSize = GetContextForTier(settings, GetSelectedSettingsModelTier()),
                ResolvedContextSize = GetContextForTier(settings, GetSelectedSettingsModelTier()),
                TaskKind = AiTaskKind.MaterialDraft,
                Reason = "Settings Test Completion"
            }, CancellationToken.None);
            ApplyRuntimeEnsureResult(ensure);
            if (!ensure.Ready)
            {
                StatusText = ensure.Message;
                AiConnectionStatusText = ensure.Message;
                return;
            }

            // Non-positive values become 120 and are then clamped to 1..60. For example 0 gives
            // 60, 30 gives 30 and 300 gives 60.
            var timeoutSeconds = Math.Max(1, Math.Min(60, AiRequestTimeoutSeconds <= 0 ? 120 : AiRequestTimeoutSeconds));
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            // Talks to the local server on loopback using the port reported by the ensure result,
            // at the OpenAI-style chat completions path.
            var uri = new Uri($"http://127.0.0.1:{ensure.Port}/v1/chat/completions");
            // A deterministic, tiny request (temperature 0, at most 8 tokens) that asks the model
            // to answer "OK". The model name falls back to "local-model" when no path is known.
            var request = new
            {
                model = string.IsNullOrWhiteSpace(ensure.ModelPath) ? "local-model" : Path.GetFileName(ensure.ModelPath),
                messages = new object[]
                {
                    new { role = "system", content = "Reply with exactly OK." },
                    new { role = "user", content = "OK?" }
                },
                temperature = 0,
                max_tokens = 8,
                stream = false
            };
            _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.SendingPrompt, ensure, "Sending test completion.", timeoutSeconds, 0));
            var json = JsonSerializer.Serialize(request);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // ResponseHeadersRead returns once headers arrive. The body is read next under the
            // same timeout token.
            using var response = await SharedHttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.GeneratingResponse, ensure, "Generating test completion.", timeoutSeconds, 0));
            var responseJson = await response.Content.ReadAsStringAsync(timeoutCts.Token);
            stopwatch.Stop();
            if (!response.IsSuccessStatusCode)
            {
                // HTTP response bodies may contain prompts or false/sensitive server details.
                StatusText = $"Completion test failed after {(int)stopwatch.ElapsedMilliseconds} ms. HTTP {(int)response.StatusCode}.";
                AiConnectionStatusText = StatusText;
                _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.Failed, ensure, StatusText, timeoutSeconds, (int)stopwatch.ElapsedMilliseconds));
                return;
            }

            // Invalid JSON throws here and is reported by the generic handler with only the
            // exception type name.
            using var result = JsonDocument.Parse(responseJson);
            var completionText = ExtractCompletionText(result).Trim();
            var promptTokens = TryGetUsageInt(result, "prompt_tokens");
            var completionTokens = TryGetUsageInt(result, "completion_tokens");
            // Token counts are appended only if at least one is present, and a missing one prints
            // as "?". For example prompt 12 with no completion count gives " Tokens
            // prompt/completion: 12/?.".
            var tokenText = promptTokens.HasValue || completionTokens.HasValue
                ? $" Tokens prompt/completion: {promptTokens?.ToString(CultureInfo.InvariantCulture) ?? "?"}/{completionTokens?.ToString(CultureInfo.InvariantCulture) ?? "?"}."
                : string.Empty;
            StatusText = $"Completion test returned \"{TrimForStatus(completionText)}\" in {(int)stopwatch.ElapsedMilliseconds} ms. Tier {ensure.ModelTier}, model {Path.GetFileName(ensure.ModelPath)}, context {ensure.ContextSize}, port {ensure.Port}.{tokenText}";
            AiConnectionStatusText = StatusText;
            _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.Completed, ensure, "Test completion completed.", timeoutSeconds, (int)stopwatch.ElapsedMilliseconds));
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            var timeoutSeconds = Math.Max(1, Math.Min(60, AiRequestTimeoutSeconds <= 0 ? 120 : AiRequestTimeoutSeconds));
            StatusText = $"Completion test timed out after {timeoutSeconds}s.";
            AiConnectionStatusText = StatusText;
            // A runtime status can only be published once an ensure result exists.
            if (ensure is not null)
            {
                _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.Timeout, ensure, StatusText, timeoutSeconds, (int)stopwatch.ElapsedMilliseconds));
            }
            return;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            StatusText = $"Completion test failed: {exception.GetType().Name}.";
            AiConnectionStatusText = StatusText;
            if (ensure is not null)
            {
                // The timeout argument is 0 for non-timeout failures.
                _runtimeStatusService.Publish(CreateSettingsRuntimeStatus(AiRuntimePhase.Failed, ensure, StatusText, 0, (int)stopwatch.ElapsedMilliseconds));
            }
            return;
        }
        finally
        {
            IsTestingAiConnection = false;
        }
    }

    public async Task RefreshLlamaCppRuntimeStatusAsync()
    {
        // On failure, fixed texts replace the runtime status and last-error fields.
        try
        {
            ApplyRuntimeStatus(await _modelRuntimeService.GetCurrentStatusAsync());
        }
        catch (Exception)
        {
            LlamaCppRuntimeStatusText = "Runtime status could not be read.";
            LlamaCppRuntimeLastErrorText = "Status refresh failed.";
        }
    }

    /// <summary>
    /// Shared across instances with no client-level timeout, so each request's
    /// CancellationTokenSource alone limits its duration.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Uses the settings' ManualModelTier when present, otherwise the page property. "Light" and
    /// "Performance" match ignoring case; anything else, including null, maps to Default.
    /// </summary>
    private ModelTier GetSelectedSettingsModelTier(LlamaCppSettings? settings = null)
    {
        var tier = settings?.ManualModelTier ?? LlamaCppManualModelTier;
        if (string.Equals(tier, "Light", StringComparison.OrdinalIgnoreCase))
        {
            return ModelTier.Light;
        }

        return string.Equals(tier, "Performance", StringComparison.OrdinalIgnoreCase)
            ? ModelTier.Performance
            : ModelTier.Default;
    }

    /// <summary>
    /// Default is also the fallback for any tier other than Light or Performance.
    /// </summary>
    private static int GetContextForTier(LlamaCppSettings settings, ModelTier tier) => tier switch
    {
        ModelTier.Light => settings.LightContextSize,
        ModelTier.Performance => settings.PerformanceContextSize,
        _ => settings.DefaultContextSize
    };
}

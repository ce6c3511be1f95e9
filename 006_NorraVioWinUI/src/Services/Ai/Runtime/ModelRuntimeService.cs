/*
 * Decides whether a llama.cpp model process can serve a request, and starts one when it can't.
 * EnsureModelAsync turns a ModelRequirement and the normalized machine settings into a profile. It
 * compares that profile with the runtime's current status and either reuses a ready, healthy
 * process or calls StartAsync, publishing status updates and writing log entries along the way. A
 * semaphore lets only one ensure run at a time. WarmLoadDefaultModelAsync feeds a default-tier
 * requirement through the same path under its own cancellation source, which any other caller of
 * EnsureModelAsync cancels before queuing on the semaphore.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class ModelRuntimeService : IModelRuntimeService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly ILlamaCppRuntimeService _runtimeService;
    private readonly IRuntimeLoggingService _loggingService;
    private readonly IAiRuntimeStatusService _statusService;
    /// <summary>
    /// Lets one EnsureModelAsync at a time read the status, compare it and start a process, so two
    /// callers never act on the same stale status.
    /// </summary>
    private readonly SemaphoreSlim _ensureLock = new(1, 1);
    /// <summary>
    /// Guards reads and writes of _warmLoadCancellation, which the warm-load and interactive
    /// callers touch from different threads.
    /// </summary>
    private readonly object _warmLoadGate = new();
    /// <summary>
    /// True only inside the flow started by WarmLoadDefaultModelAsync, so the nested
    /// EnsureModelAsync call can tell it must not cancel its own warm-load.
    /// </summary>
    private readonly AsyncLocal<bool> _isWarmLoadExecution = new();
    /// <summary>
    /// Linked source of the warm-load now running, or null when none is running; only the warm-load
    /// that owns it clears it.
    /// </summary>
    private CancellationTokenSource? _warmLoadCancellation;

    public ModelRuntimeService(
        IMachineAiConfigurationService machineConfiguration,
        ILlamaCppRuntimeService runtimeService,
        IRuntimeLoggingService loggingService,
        IAiRuntimeStatusService statusService)
    {
        _machineConfiguration = machineConfiguration;
        _runtimeService = runtimeService;
        _loggingService = loggingService;
        _statusService = statusService;
    }

    /// <summary>
    /// Copies the runtime status field by field; ModelTier becomes LoadedTier and a null ModelPath
    /// becomes an empty string.
    /// </summary>
    public async Task<ModelRuntimeStatus> GetCurrentStatusAsync()
    {
        var status = await _runtimeService.GetStatusAsync();
        return new ModelRuntimeStatus
        {
            State = status.State,
            LoadedTier = status.ModelTier,
            ModelPath = status.ModelPath ?? string.Empty,
            ContextSize = status.ContextSize,
            Port = status.Port,
            ProcessId = status.ProcessId,
            LoadDurationMs = status.LoadDurationMs,
            HealthCheckResult = status.HealthCheckResult,
            Message = status.Message,
            DeviceId = status.DeviceId,
            DeviceBackend = status.DeviceBackend,
            DeviceName = status.DeviceName,
            DeviceWarning = status.DeviceWarning,
            MmprojPath = status.MmprojPath,
            MmprojOffloadDisabled = status.MmprojOffloadDisabled,
            Modality = status.Modality,
            VisionDetailLevel = status.VisionDetailLevel,
            VisionImageMinTokens = status.VisionImageMinTokens,
            VisionImageMaxTokens = status.VisionImageMaxTokens,
            VisionBatchSize = status.VisionBatchSize,
            VisionUBatchSize = status.VisionUBatchSize,
            ExitCode = status.ExitCode
        };
    }

    /// <summary>
    /// Returns a result object for the not-configured, switch-refused and canceled cases instead of
    /// throwing, so callers check Ready and State.
    /// </summary>
    public async Task<ModelRuntimeEnsureResult> EnsureModelAsync(ModelRequirement requirement, CancellationToken ct)
    {
        // Interactive calls cancel any pending warm-load before queuing, so a warm-load holding
        // the semaphore releases it sooner.
        if (!_isWarmLoadExecution.Value)
        {
            CancelWarmLoadForInteractiveRequest();
        }

        // Sits outside the try, so a cancellation while waiting throws to the caller instead of
        // returning a Canceled result, and Release runs only for a lock actually taken.
        await _ensureLock.WaitAsync(ct);
        try
        {
            // Without machine configuration there are no model paths, so the method returns
            // NotConfigured without querying the runtime.
            if (!_machineConfiguration.IsInitialized)
            {
                return new ModelRuntimeEnsureResult
                {
                    Ready = false,
                    State = LlamaCppRuntimeState.NotConfigured,
                    Message = "Machine-eldeNor configuration is not initialized. Open Settings to repair it.",
                    RequestedModelTier = requirement.ModelTier,
                    ModelTier = requirement.ModelTier
                };
            }

            var settings = _machineConfiguration.Current.LlamaCppSettings.Normalize();
            var profile = ResolveProfile(settings, requirement);
            var current = await _runtimeService.GetStatusAsync();
            // The running process counts as this app's own only if it is Ready, no manual
            // validation identity is set, it reports IsOwnedProcess, it runs on the selected
            // device (compared case-insensitively) and its repository plan is authorized.
            var runtimeIdentityMatches =
                current.State == LlamaCppRuntimeState.Ready &&
                string.IsNullOrEmpty(settings.ManualTextValidationRuntimeIdentity) &&
                current.IsOwnedProcess &&
                string.Equals(current.RequestedDeviceId, settings.SelectedDeviceId, StringComparison.OrdinalIgnoreCase) &&
                current.IsRepositoryPlanAuthorized;
            // The full configuration must match, but the context only has to be at least as large:
            // a running 16384 context serves a 8192 request, while a running 8192 fails a 16384
            // request.
            var sameModel =
                current.State == LlamaCppRuntimeState.Ready &&
                string.Equals(current.ExecutablePath, settings.ExecutablePath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(current.ModelPath, profile.ModelPath, StringComparison.OrdinalIgnoreCase) &&
                current.ContextSize >= profile.ContextSize &&
                current.Port == settings.Port &&
                current.Modality == profile.Modality &&
                string.Equals(current.MmprojPath, ResolveActiveMmprojPath(profile), StringComparison.OrdinalIgnoreCase) &&
                current.MmprojOffloadDisabled == IsMmprojOffloadDisabled(settings, profile) &&
                VisionOptionsMatch(current, profile) &&
                string.Equals(settings.SelectedDeviceId, current.RequestedDeviceId, StringComparison.OrdinalIgnoreCase);
            // Marks a same-model, same-port process whose known context (above zero) is too small.
            // This only shapes the loading message and the reload fields of the result; it does
            // not decide whether StartAsync is called.
            var sameModelNeedsLargerContext =
                current.State == LlamaCppRuntimeState.Ready &&
                string.Equals(current.ModelPath, profile.ModelPath, StringComparison.OrdinalIgnoreCase) &&
                current.ContextSize > 0 &&
                current.ContextSize < profile.ContextSize &&
                current.Port == settings.Port;

            // Refuses only when both sameModel and runtimeIdentityMatches are false. A differing
            // model whose identity still matches goes on to StartAsync even when switching is
            // disallowed.
            if (current.State == LlamaCppRuntimeState.Ready && !sameModel && !runtimeIdentityMatches && !requirement.AllowModelSwitch)
            {
                return new ModelRuntimeEnsureResult
                {
                    Ready = false,
                    State = LlamaCppRuntimeState.Failed,
                    Message = "The requested llama.cpp model is not already loaded and model switching is disabled for this request.",
                    ModelTier = profile.Tier,
                    RequestedModelTier = requirement.ModelTier,
                    ModelPath = profile.ModelPath,
                    ContextSize = profile.ContextSize,
                    Port = settings.Port,
                    ProcessId = current.ProcessId,
                    FallbackUsed = requirement.FallbackUsed,
                    FallbackReason = requirement.FallbackReason
                };
            }

            // The cheap property checks run first; IsHealthyAsync is called only when they all
            // pass.
            var healthy = runtimeIdentityMatches && sameModel &&
                current.Modality == profile.Modality &&
                current.ContextSize >= profile.ContextSize;
            if (healthy)
            {
                healthy = await _runtimeService.IsHealthyAsync(ct);
            }

            if (healthy)
            {
                // In FallbackReason, a device warning takes precedence over the requirement's own
                // fallback reason.
                _statusService.Publish(new AiRuntimeStatusUpdate
                {
                    ProviderName = "llama.cpp",
                    Phase = AiRuntimePhase.ModelLoaded,
                    Message = $"Ready: {profile.Tier} / {Path.GetFileName(profile.ModelPath)}",
                    TaskKind = requirement.TaskKind,
                    RequestedModelTier = requirement.ModelTier,
                    ModelTier = current.ModelTier ?? profile.Tier,
                    ModelPath = current.ModelPath ?? profile.ModelPath,
                    ContextSize = current.ContextSize,
                    Port = current.Port,
                    ProcessId = current.ProcessId,
                    RuntimeState = LlamaCppRuntimeState.Ready,
                    RoutingReason = requirement.Reason,
                    FallbackUsed = requirement.FallbackUsed,
                    FallbackReason = FirstNonEmpty(current.DeviceWarning, requirement.FallbackReason) ?? string.Empty,
                    DeviceId = current.DeviceId,
                    DeviceBackend = current.DeviceBackend,
                    DeviceName = current.DeviceName,
                    DeviceWarning = current.DeviceWarning
                });
                // Reports the running process's values, falling back to the profile's tier and
                // path only when the status lacks them. DeviceFallbackUsed is true whenever the
                // device warning is not blank.
                return new ModelRuntimeEnsureResult
                {
                    Ready = true,
                    State = LlamaCppRuntimeState.Ready,
                    Message = "Requested llama.cpp model is already ready.",
                    ModelTier = current.ModelTier ?? profile.Tier,
                    RequestedModelTier = requirement.ModelTier,
                    ModelPath = current.ModelPath ?? profile.ModelPath,
                    ContextSize = current.ContextSize,
                    Port = current.Port,
                    ProcessId = current.ProcessId,
                    LoadDurationMs = current.LoadDurationMs,
                    HealthCheckResult = current.HealthCheckResult,
                    FallbackUsed = requirement.FallbackUsed,
                    FallbackReason = requirement.FallbackReason,
                    ModelAlreadyReady = true,
                    DeviceId = current.DeviceId,
                    DeviceBackend = current.DeviceBackend,
                    DeviceName = current.DeviceName,
                    DeviceFallbackUsed = !string.IsNullOrWhiteSpace(current.DeviceWarning),
                    DeviceFallbackReason = current.DeviceWarning,
                    MmprojPath = current.MmprojPath,
                    MmprojOffloadDisabled = current.MmprojOffloadDisabled,
                    Modality = current.Modality,
                    VisionDetailLevel = current.VisionDetailLevel,
                    VisionImageMinTokens = current.VisionImageMinTokens,
                    VisionImageMaxTokens = current.VisionImageMaxTokens,
                    VisionBatchSize = current.VisionBatchSize,
                    VisionUBatchSize = current.VisionUBatchSize,
                    ExitCode = current.ExitCode
                };
            }

            // Captured before publishing and logging, so the fallback duration below also covers
            // that work.
            var startTime = DateTimeOffset.UtcNow;
            // When the requirement carries a context-window warning, LastIssue shows it in
            // preference to the suppressed performance-routing reason; whichever is chosen is
            // trimmed.
            _statusService.Publish(new AiRuntimeStatusUpdate
            {
                ProviderName = "llama.cpp",
                Phase = AiRuntimePhase.LoadingModel,
                Message = sameModelNeedsLargerContext ? $"Reloading {profile.Tier} with {profile.ContextSize} context..." : "Loading model: " + Path.GetFileName(profile.ModelPath),
                TaskKind = requirement.TaskKind,
                RequestedModelTier = requirement.ModelTier,
                ModelTier = profile.Tier,
                ModelPath = profile.ModelPath,
                ContextSize = profile.ContextSize,
                Port = settings.Port,
                RuntimeState = LlamaCppRuntimeState.Loading,
                RoutingReason = requirement.Reason,
                FallbackUsed = requirement.FallbackUsed,
                FallbackReason = requirement.FallbackReason,
                LastIssue = FirstNonEmpty(
                    requirement.ContextWindowWarning,
                    requirement.PerformanceRoutingSuppressedReason) ?? string.Empty
            });
            await _loggingService.LogRuntimeEventAsync(
                $"EnsureModel starting; tier={profile.Tier}; model={Path.GetFileName(profile.ModelPath)}; ctx={profile.ContextSize}; port={settings.Port}; reason={requirement.Reason}",
                ct);

            // The StartAsync status, not the earlier one, supplies the process, device and vision
            // values of the result below.
            var start = await _runtimeService.StartAsync(profile, ct, requirement.OperationId);
            // Prefers the runtime's own measured load time. When that is zero, the wall clock
            // since startTime is used instead: a 2.5 s gap gives 2500.
            var durationMs = start.LoadDurationMs > 0
                ? start.LoadDurationMs
                : (int)(DateTimeOffset.UtcNow - startTime).TotalMilliseconds;
            await _loggingService.LogRuntimeEventAsync(
                $"EnsureModel completed; tier={profile.Tier}; state={start.State}; durationMs={durationMs}; health={start.HealthCheckResult}",
                ct);
            // A failed start is written as a structured issue as well as the event line above.
            if (start.State != LlamaCppRuntimeState.Ready)
            {
                await _loggingService.LogRuntimeIssueAsync(new AiRuntimeIssueLogMetadata
                {
                    Provider = "ControlledLlamaCppServer",
                    EventType = "model switch failed",
                    RequestedModelTier = requirement.ModelTier,
                    ModelTier = profile.Tier,
                    ModelFileName = Path.GetFileName(profile.ModelPath),
                    ContextSize = profile.ContextSize,
                    Port = settings.Port,
                    ProcessId = start.ProcessId,
                    DurationMs = durationMs,
                    RuntimeStatus = start.State.ToString(),
                    FallbackReason = requirement.FallbackReason,
                    LastIssueSummary = start.Message,
                    DeviceId = start.DeviceId,
                    DeviceBackend = start.DeviceBackend,
                    DeviceName = start.DeviceName
                }, ct);
            }

            // Given a previous pid of 100, a new pid of 200 sets ModelSwitchOccurred and clears
            // ModelAlreadyReady. Any start without a previous pid also counts as a switch, even a
            // failed one. The previous context is reported only in the reload case.
            return new ModelRuntimeEnsureResult
            {
                Ready = start.State == LlamaCppRuntimeState.Ready,
                State = start.State,
                Message = start.Message,
                ModelTier = profile.Tier,
                RequestedModelTier = requirement.ModelTier,
                ModelPath = start.ModelPath,
                ContextSize = start.ContextSize,
                Port = start.Port,
                ProcessId = start.ProcessId,
                LoadDurationMs = durationMs,
                HealthCheckResult = start.HealthCheckResult,
                FallbackUsed = requirement.FallbackUsed,
                FallbackReason = requirement.FallbackReason,
                ModelAlreadyReady = current.ProcessId is not null && current.ProcessId == start.ProcessId && start.State == LlamaCppRuntimeState.Ready,
                ModelSwitchOccurred = current.ProcessId is null || current.ProcessId != start.ProcessId,
                ContextReloadOccurred = sameModelNeedsLargerContext,
                PreviousContextSize = sameModelNeedsLargerContext ? current.ContextSize : 0,
                NewContextSize = start.ContextSize,
                ModelPathUnchanged = sameModelNeedsLargerContext,
                DeviceId = start.DeviceId,
                DeviceBackend = start.DeviceBackend,
                DeviceName = start.DeviceName,
                DeviceFallbackUsed = start.DeviceFallbackUsed,
                DeviceFallbackReason = start.DeviceFallbackReason,
                FlashAttentionDisabledForRetry = start.FlashAttentionDisabledForRetry,
                MmprojPath = start.MmprojPath,
                MmprojOffloadDisabled = start.MmprojOffloadDisabled,
                Modality = start.Modality,
                VisionDetailLevel = start.VisionDetailLevel,
                VisionImageMinTokens = start.VisionImageMinTokens,
                VisionImageMaxTokens = start.VisionImageMaxTokens,
                VisionBatchSize = start.VisionBatchSize,
                VisionUBatchSize = start.VisionUBatchSize,
                ExitCode = start.ExitCode
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is canceled; cancellations from any other
            // source propagate. The profile may not exist yet, so the tier comes from the
            // requirement.
            return new ModelRuntimeEnsureResult
            {
                Ready = false,
                State = LlamaCppRuntimeState.Canceled,
                Message = "llama.cpp model loading was canceled.",
                ModelTier = requirement.ResolvedModelTier,
                RequestedModelTier = requirement.ModelTier
            };
        }
        finally
        {
            // Pairs with the WaitAsync above, and runs on every exit from the try, including the
            // early returns.
            _ensureLock.Release();
        }
    }

    /// <summary>
    /// Runs one warm-load of the default model; a newer call cancels an older one still running.
    /// </summary>
    public async Task WarmLoadDefaultModelAsync(CancellationToken ct)
    {
        // Linked to the caller's token, so either shutdown or an interactive request can stop the
        // warm-load.
        var warmLoadCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Swaps in this warm-load's source, canceling and disposing any earlier one still
            // registered.
            lock (_warmLoadGate)
            {
                _warmLoadCancellation?.Cancel();
                _warmLoadCancellation?.Dispose();
                _warmLoadCancellation = warmLoadCancellation;
            }

            try
            {
                // Flows through the awaited EnsureModelAsync call, which then skips
                // CancelWarmLoadForInteractiveRequest and does not cancel itself.
                _isWarmLoadExecution.Value = true;
                // Context comes from the normalized settings, or 8192 when the configuration is
                // not initialized; in that case EnsureModelAsync returns NotConfigured anyway.
                var result = await EnsureModelAsync(new ModelRequirement
                {
                    ModelTier = ModelTier.Default,
                    ResolvedModelTier = ModelTier.Default,
                    RequestedContextSize = 0,
                    ResolvedContextSize = _machineConfiguration.IsInitialized
                        ? _machineConfiguration.Current.LlamaCppSettings.Normalize().DefaultContextSize
                        : 8192,
                    Reason = "Startup warm-load"
                }, warmLoadCancellation.Token);
                // Logs with no token, so the entry is written even if the warm-load token has been
                // canceled by then.
                await _loggingService.LogRuntimeEventAsync(
                    $"WarmLoadDefaultModel completed; ready={result.Ready}; state={result.State}; message={result.Message}",
                    CancellationToken.None);
            }
            catch (OperationCanceledException) when (warmLoadCancellation.IsCancellationRequested)
            {
                // Catches the cancellation thrown by the semaphore wait; cancellation after the
                // lock is taken comes back as a Canceled result and is logged above instead.
                await _loggingService.LogRuntimeEventAsync(
                    "WarmLoadDefaultModel canceled because an interactive eldeNor request took priority.",
                    CancellationToken.None);
            }
            finally
            {
                _isWarmLoadExecution.Value = false;
                lock (_warmLoadGate)
                {
                    // A newer warm-load may have replaced the field already; only this run's own
                    // source is cleared.
                    if (ReferenceEquals(_warmLoadCancellation, warmLoadCancellation))
                    {
                        _warmLoadCancellation = null;
                    }
                }
            }
        }
        finally
        {
            // Runs even when the catch above rethrows, so the linked source never outlives this
            // call.
            warmLoadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Only cancels: clearing and disposing are left to the warm-load's own finally blocks.
    /// </summary>
    private void CancelWarmLoadForInteractiveRequest()
    {
        lock (_warmLoadGate)
        {
            _warmLoadCancellation?.Cancel();
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        return _runtimeService.StopAsync(ct);
    }

    /// <summary>
    /// Audio and vision always use the Default tier with their own model paths; text requests pick
    /// the tier and path and round the context.
    /// </summary>
    private static LlamaCppModelProfile ResolveProfile(LlamaCppSettings settings, ModelRequirement requirement)
    {
        if (requirement.Modality == AiTaskModality.Audio)
        {
            // The largest of the requested, resolved and configured audio contexts, with a floor
            // of 4096: requested 0, resolved 2048 and a configured 0 give 4096.
            var audioContext = Math.Max(4096, Math.Max(Math.Max(requirement.RequestedContextSize, requirement.ResolvedContextSize), settings.AudioContextSize));

            return new LlamaCppModelProfile
            {
                Tier = ModelTier.Default,
                Modality = ModelModality.Audio,
                ProfileId = "default-audio",
                DisplayName = "Audio transcription model",
                ModelPath = settings.AudioModelPath,
                MmprojPath = settings.AudioAdapterPath,
                ContextSize = audioContext
            };
        }

        if (requirement.Modality == AiTaskModality.Vision)
        {
            var visionOptions = ResolveVisionOptions(settings, requirement);
            // Any positive context on the requirement replaces the configured vision context
            // instead of competing with it, and the floor still applies: requested 0, resolved
            // 3000 gives 4096.
            var rawVisionContext = requirement.ResolvedContextSize > 0 || requirement.RequestedContextSize > 0
                ? Math.Max(requirement.RequestedContextSize, requirement.ResolvedContextSize)
                : settings.VisionContextSize;
            var visionContext = Math.Max(4096, rawVisionContext);

            return new LlamaCppModelProfile
            {
                Tier = ModelTier.Default,
                Modality = ModelModality.Vision,
                ProfileId = string.IsNullOrWhiteSpace(requirement.RequestedVisionProfileId)
                    ? ResolveDefaultVisionProfileId(settings, requirement.VisionKind)
                    : requirement.RequestedVisionProfileId,
                DisplayName = ResolveVisionDisplayName(requirement.VisionKind),
                ModelPath = settings.VisionModelPath,
                MmprojPath = settings.MmprojPath,
                ContextSize = visionContext,
                NoMmprojOffloadForVision = requirement.NoMmprojOffloadForVision,
                VisionOptions = visionOptions
            };
        }

        // Resolved tier wins, then requested tier; Auto in both resolves to Default.
        var tier = requirement.ResolvedModelTier == ModelTier.Auto
            ? requirement.ModelTier == ModelTier.Auto ? ModelTier.Default : requirement.ModelTier
            : requirement.ResolvedModelTier;
        // Default and any unlisted tier both map to the default model path and context.
        var path = tier switch
        {
            ModelTier.Light => settings.LightModelPath,
            ModelTier.Performance => settings.PerformanceModelPath,
            _ => settings.DefaultModelPath
        };
        var configuredContext = tier switch
        {
            ModelTier.Light => settings.LightContextSize,
            ModelTier.Performance => settings.PerformanceContextSize,
            _ => settings.DefaultContextSize
        };
        // Rounds up to a multiple of 1024: 5000 gives (5000 + 1023) / 1024 = 5, then 5120, while
        // 4096 stays 4096. Near int.MaxValue, checked throws OverflowException rather than
        // wrapping.
        var context = Math.Max(configuredContext, Math.Max(requirement.RequestedContextSize, requirement.ResolvedContextSize));
        context = checked(((context + 1023) / 1024) * 1024);
        return new LlamaCppModelProfile
        {
            Tier = tier,
            Modality = ModelModality.TextOnly,
            ProfileId = tier.ToString(),
            DisplayName = $"{tier} text model",
            ModelPath = path,
            ContextSize = context,
            NoMmprojOffloadForVision = requirement.NoMmprojOffloadForVision
        };
    }

    /// <summary>
    /// Expects a projector only for vision or audio, and only if the file exists on disk; otherwise
    /// it returns empty, which the ready check compares against the running process's path.
    /// </summary>
    private static string ResolveActiveMmprojPath(LlamaCppModelProfile profile)
    {
        return profile.Modality is ModelModality.Vision or ModelModality.Audio &&
               !string.IsNullOrWhiteSpace(profile.MmprojPath) &&
               File.Exists(profile.MmprojPath)
            ? profile.MmprojPath
            : string.Empty;
    }

    /// <summary>
    /// True only for vision with an existing projector file, when either the machine setting or the
    /// request asks for no offload.
    /// </summary>
    private static bool IsMmprojOffloadDisabled(LlamaCppSettings settings, LlamaCppModelProfile profile)
    {
        return profile.Modality == ModelModality.Vision &&
               !string.IsNullOrWhiteSpace(ResolveActiveMmprojPath(profile)) &&
               (settings.NoMmprojOffloadForVision || profile.NoMmprojOffloadForVision);
    }

    /// <summary>
    /// Non-vision profiles always match. A null VisionOptions is compared as a default instance,
    /// normalized like a set one.
    /// </summary>
    private static bool VisionOptionsMatch(LlamaCppRuntimeStatus current, LlamaCppModelProfile profile)
    {
        if (profile.Modality != ModelModality.Vision)
        {
            return true;
        }

        var expected = (profile.VisionOptions ?? new VisionRuntimeOptions()).Normalize();
        return current.VisionDetailLevel == expected.DetailLevel &&
               current.VisionImageMinTokens == expected.ImageMinTokens &&
               current.VisionImageMaxTokens == expected.ImageMaxTokens &&
               current.VisionBatchSize == expected.BatchSize &&
               current.VisionUBatchSize == expected.UBatchSize;
    }

    private static VisionRuntimeOptions ResolveVisionOptions(LlamaCppSettings settings, ModelRequirement requirement)
    {
        // The request's level comes first, then the settings' level when the override is on, then
        // AccurateText for OCR and BalancedImages for every other kind.
        var detail = requirement.RequestedVisionDetailLevel
            ?? (settings.VisionDetailOverrideEnabled ? settings.VisionDetailLevel : null)
            ?? (requirement.VisionKind == NorraVio.Models.VisionTaskKind.OcrTranscription
                ? VisionDetailLevel.AccurateText
                : VisionDetailLevel.BalancedImages);
        // With no override and no explicit level, the preset supplies the token and batch values.
        // An explicit level with the override off still takes those values from the settings.
        if (!settings.VisionDetailOverrideEnabled && requirement.RequestedVisionDetailLevel is null)
        {
            return VisionRuntimeOptions.ForPreset(detail).Normalize();
        }

        return new VisionRuntimeOptions
        {
            DetailLevel = detail,
            ImageMinTokens = settings.VisionImageMinTokens,
            ImageMaxTokens = settings.VisionImageMaxTokens,
            BatchSize = settings.VisionBatchSize,
            UBatchSize = settings.VisionUBatchSize,
            IsUserOverrideEnabled = settings.VisionDetailOverrideEnabled
        }.Normalize();
    }

    /// <summary>
    /// OCR gets the OCR profile id; every other kind, null included, gets the image-description id.
    /// </summary>
    private static string ResolveDefaultVisionProfileId(LlamaCppSettings settings, NorraVio.Models.VisionTaskKind? kind)
    {
        return kind == NorraVio.Models.VisionTaskKind.OcrTranscription
            ? settings.DefaultOcrVisionProfileId
            : settings.DefaultImageDescriptionVisionProfileId;
    }

    private static string ResolveVisionDisplayName(NorraVio.Models.VisionTaskKind? kind)
    {
        return kind switch
        {
            NorraVio.Models.VisionTaskKind.OcrTranscription => "OCR/transcription vision model",
            NorraVio.Models.VisionTaskKind.DocumentScreenshot => "Document screenshot vision model",
            NorraVio.Models.VisionTaskKind.ImageDescription => "Image description vision model",
            _ => "Vision model"
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when none
    /// qualifies; callers coalesce null to an empty string.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}

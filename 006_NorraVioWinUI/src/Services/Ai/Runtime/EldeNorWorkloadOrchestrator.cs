/*
 * Runs local AI workloads one at a time by handing each caller a lease that holds a single-permit
 * gate until the lease is disposed. Starting a workload may first stop an idle llama.cpp text
 * runtime. It then records the active and last-started kinds, publishes a status snapshot and
 * writes trace events. Disposing the lease publishes an idle status and releases the gate. An
 * async-local kind lets a flow that already holds a lease for a kind ask for that kind again
 * without waiting on its own gate. A lease that is never disposed keeps the permit, so later
 * requests wait until cancelled.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Audio;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class EldeNorWorkloadOrchestrator : IEldeNorWorkloadOrchestrator
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IModelRuntimeService _modelRuntimeService;
    private readonly IEldeNorWorkloadStatusService _statusService;
    /// <summary>
    /// Single permit, taken when a start succeeds and held until the lease's Dispose runs
    /// EndWorkload, or given back at once if starting throws.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Static, so it is shared by every instance. It flows with the async execution context and is
    /// read to spot a nested request for the kind the current flow already holds.
    /// </summary>
    private static readonly AsyncLocal<EldeNorWorkloadKind> AmbientWorkloadKind = new();
    /// <summary>
    /// Reset to None only when the lease of the matching kind ends.
    /// </summary>
    private EldeNorWorkloadKind _activeKind = EldeNorWorkloadKind.None;
    /// <summary>
    /// Last started kind, which EndWorkload never clears. A switch trace is written only when a new
    /// kind differs from it, so Speech, end, Speech again writes no second switch trace.
    /// </summary>
    private EldeNorWorkloadKind _previousKind = EldeNorWorkloadKind.None;

    public EldeNorWorkloadOrchestrator(
        IMachineAiConfigurationService machineConfiguration,
        IModelRuntimeService modelRuntimeService,
        IEldeNorWorkloadStatusService statusService)
    {
        _machineConfiguration = machineConfiguration;
        _modelRuntimeService = modelRuntimeService;
        _statusService = statusService;
    }

    public EldeNorWorkloadKind ActiveWorkloadKind => _activeKind;

    public Task<IDisposable> BeginWorkloadAsync(EldeNorWorkloadKind kind, string reason, CancellationToken cancellationToken)
    {
        // The async method runs synchronously up to its first await, so its nested-kind check sees
        // the caller's ambient value before the next line overwrites it.
        var lease = BeginGatedWorkloadAsync(kind, reason, cancellationToken);
        // The kind is made ambient here, in the caller's flow before it awaits the lease: a value
        // set inside the async method does not flow back to its caller.
        AmbientWorkloadKind.Value = kind;
        return lease;
    }

    /// <summary>
    /// A request for another kind waits on the gate like any other caller, even when it comes from
    /// inside a held lease.
    /// </summary>
    private async Task<IDisposable> BeginGatedWorkloadAsync(EldeNorWorkloadKind kind, string reason, CancellationToken cancellationToken)
    {
        if (kind != EldeNorWorkloadKind.None && AmbientWorkloadKind.Value == kind)
        {
            return NoopWorkloadLease.Instance;
        }

        // Cancellation here throws before the try, so no permit is released that was never taken.
        await _gate.WaitAsync(cancellationToken);
        var unloaded = false;
        try
        {
            // None never counts as a switch.
            if (kind != EldeNorWorkloadKind.None && kind != _previousKind)
            {
                await AudioProcessTraceLogger.TraceAsync(string.Empty, "workload-switch-requested", new Dictionary<string, string>
                {
                    ["previousWorkloadKind"] = _previousKind.ToString(),
                    ["requestedWorkloadKind"] = kind.ToString(),
                    ["workloadSwitchReason"] = reason,
                }, cancellationToken);
            }

            // Only speech, vision, text-to-speech and music release the text runtime, and only
            // when configuration is initialized and its normalized llama.cpp settings ask for it.
            if (RequiresTextRuntimeRelease(kind)
                && _machineConfiguration.IsInitialized
                && _machineConfiguration.Current.LlamaCppSettings.Normalize().UnloadOtherRuntimesForAudio)
            {
                unloaded = await TryUnloadIdleLlamaRuntimeAsync(reason, cancellationToken);
            }

            // Captured before both fields are overwritten, so the status reports the kind that ran
            // before this one.
            var previousBeforeStart = _previousKind;
            _activeKind = kind;
            _previousKind = kind;
            _statusService.Publish(new EldeNorWorkloadStatus
            {
                ActiveKind = kind,
                PreviousKind = previousBeforeStart,
                LastRelevantWorkloadKind = kind,
                StatusSource = StatusSourceKind.RunningWorkload,
                Phase = "Active",
                Message = BuildStartedMessage(kind),
                RuntimeUnloadedBeforeWorkload = unloaded,
                WorkloadSwitchReason = reason,
            });
            // This also covers ImageGeneration, even though image generation does not unload the
            // text runtime.
            if (kind != EldeNorWorkloadKind.None && kind != EldeNorWorkloadKind.TextGeneration)
            {
                await AudioProcessTraceLogger.TraceAsync(string.Empty, "specialized-workload-started", new Dictionary<string, string>
                {
                    ["runtimeUnloadedBeforeWorkload"] = unloaded.ToString(),
                    ["workloadSwitchReason"] = reason,
                }, cancellationToken);
            }

            // The gate stays held here. The lease's Dispose releases it through EndWorkload.
            return new WorkloadLease(this, kind);
        }
        catch
        {
            // A failure after the gate was taken frees the permit before rethrowing, since no
            // lease exists to free it. This includes a cancelled trace or unload.
            _gate.Release();
            throw;
        }
    }

    /// <summary>
    /// Stops the runtime only when it reports a process id and the Ready state. In any other state
    /// it is left alone and false is returned, which ends up as RuntimeUnloadedBeforeWorkload in
    /// the status.
    /// </summary>
    private async Task<bool> TryUnloadIdleLlamaRuntimeAsync(string reason, CancellationToken cancellationToken)
    {
        var status = await _modelRuntimeService.GetCurrentStatusAsync();
        if (!status.ProcessId.HasValue || status.State != LlamaCppRuntimeState.Ready)
        {
            return false;
        }

        await _modelRuntimeService.StopAsync(cancellationToken);
        await AudioProcessTraceLogger.TraceAsync(string.Empty, "workload-switch-unloaded-text-runtime", new Dictionary<string, string>
        {
            ["previousRuntimeState"] = status.State.ToString(),
            ["previousRuntimeModality"] = status.Modality.ToString(),
            ["previousModelFileName"] = Path.GetFileName(status.ModelPath),
            ["workloadSwitchReason"] = reason,
        }, cancellationToken);
        return true;
    }

    /// <summary>
    /// Reached from WorkloadLease.Dispose. Idle status is published only if this kind is still
    /// active, and the gate is released in finally even if publishing throws.
    /// </summary>
    private void EndWorkload(EldeNorWorkloadKind kind)
    {
        try
        {
            if (_activeKind == kind)
            {
                _activeKind = EldeNorWorkloadKind.None;
                _statusService.Publish(new EldeNorWorkloadStatus
                {
                    ActiveKind = EldeNorWorkloadKind.None,
                    PreviousKind = kind,
                    LastRelevantWorkloadKind = kind,
                    LastWorkloadCompletedAtUtc = DateTimeOffset.UtcNow,
                    StatusSource = StatusSourceKind.RecentCompletedWorkload,
                    Phase = "Idle",
                    Message = BuildCompletedMessage(kind),
                });
            }

            if (kind != EldeNorWorkloadKind.None && kind != EldeNorWorkloadKind.TextGeneration)
            {
                // The trace task is discarded and given no token, so Dispose neither waits on it
                // nor sees its failures.
                _ = AudioProcessTraceLogger.TraceAsync(string.Empty, "specialized-workload-completed", new Dictionary<string, string>
                {
                    ["previousWorkloadKind"] = kind.ToString(),
                }, CancellationToken.None);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The default arm covers None and any kind not listed.
    /// </summary>
    private static string BuildStartedMessage(EldeNorWorkloadKind kind)
        => kind switch
        {
            EldeNorWorkloadKind.SpeechTranscription => "Speech workload active.",
            EldeNorWorkloadKind.VisionUnderstanding => "Vision workload active.",
            EldeNorWorkloadKind.TextGeneration => "Text generation active.",
            EldeNorWorkloadKind.ImageGeneration => "Image generation active.",
            EldeNorWorkloadKind.TextToSpeech => "Text-to-speech workload active.",
            EldeNorWorkloadKind.MusicGeneration => "Music generation active.",
            _ => "No eldeNor workload is active.",
        };

    private static string BuildCompletedMessage(EldeNorWorkloadKind kind)
        => kind switch
        {
            EldeNorWorkloadKind.SpeechTranscription => "Speech workload complete.",
            EldeNorWorkloadKind.VisionUnderstanding => "Vision workload complete.",
            EldeNorWorkloadKind.TextGeneration => "Text generation complete.",
            EldeNorWorkloadKind.ImageGeneration => "Image generation complete.",
            EldeNorWorkloadKind.TextToSpeech => "Text-to-speech workload complete.",
            EldeNorWorkloadKind.MusicGeneration => "Music generation complete.",
            _ => "No eldeNor workload is active.",
        };

    /// <summary>
    /// TextGeneration, ImageGeneration and None leave the text runtime loaded.
    /// </summary>
    private static bool RequiresTextRuntimeRelease(EldeNorWorkloadKind kind)
        => kind is EldeNorWorkloadKind.SpeechTranscription
            or EldeNorWorkloadKind.VisionUnderstanding
            or EldeNorWorkloadKind.TextToSpeech
            or EldeNorWorkloadKind.MusicGeneration;

    /// <summary>
    /// Saves the ambient kind seen at creation, sets it to this kind, and restores it on Dispose.
    /// The _disposed flag makes a second Dispose return early, so EndWorkload and the gate release
    /// run once.
    /// </summary>
    private sealed class WorkloadLease : IDisposable
    {
        private readonly EldeNorWorkloadOrchestrator _owner;
        private readonly EldeNorWorkloadKind _kind;
        private readonly EldeNorWorkloadKind _previousAmbientKind;
        private bool _disposed;

        public WorkloadLease(EldeNorWorkloadOrchestrator owner, EldeNorWorkloadKind kind)
        {
            _owner = owner;
            _kind = kind;
            _previousAmbientKind = AmbientWorkloadKind.Value;
            AmbientWorkloadKind.Value = kind;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            AmbientWorkloadKind.Value = _previousAmbientKind;
            _owner.EndWorkload(_kind);
        }
    }

    /// <summary>
    /// Returned for nested same-kind requests. Its Dispose does nothing, so only the outer lease
    /// ends the workload and releases the gate.
    /// </summary>
    private sealed class NoopWorkloadLease : IDisposable
    {
        public static readonly NoopWorkloadLease Instance = new();

        private NoopWorkloadLease()
        {
        }

        public void Dispose()
        {
        }
    }
}

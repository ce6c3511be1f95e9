/*
 * Manages a single llama-server child process. It builds the command line from normalized
 * llama.cpp settings and a model profile, starts the process, and polls its loopback health
 * endpoint until it answers or times out. It stops the process on request, when another model
 * starts, or after a stalled generation. All mutable status lives in one object guarded by a
 * monitor lock, while an async semaphore serializes start, stop and recovery so lifecycles never
 * overlap. Callers receive copies of the status. Generations bind to an instance id that is
 * regenerated each time a start reaches Ready, so a later recovery can tell whether its process
 * was already replaced. Standard output and error are kept as bounded tails for diagnostics.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Starts, watches and stops the one llama-server process this app owns. The server always binds
/// 127.0.0.1 at the configured port and is ready once GET /health answers 200. A server found
/// listening on the port that this service did not start is never touched.
/// </summary>
public sealed partial class LlamaCppRuntimeService : ILlamaCppRuntimeService, IDisposable
{
    /// <summary>
    /// Each output queue keeps at most this many recent lines, dropping the oldest as new ones
    /// arrive.
    /// </summary>
    private const int OutputTailLines = 40;
    /// <summary>
    /// With 250 ms polling, this 180-second deadline allows at most 720 probes per launch (180 /
    /// 0.25), and fewer when probes are slow.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan HealthPollInterval = TimeSpan.FromMilliseconds(250);
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IRuntimeLoggingService _loggingService;
    /// <summary>
    /// Each health probe gives up after 5 seconds, which ProbeHealthAsync reports as "timeout".
    /// </summary>
    private readonly HttpClient _healthClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Async lock for lifecycle transitions; unlike the monitor below it can be held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Monitor lock for _status, _process, the output tails and the generation set; no code here
    /// awaits while holding it.
    /// </summary>
    private readonly object _statusGate = new();
    private readonly Queue<string> _stdoutTail = new();
    private readonly Queue<string> _stderrTail = new();
    /// <summary>
    /// Request ids with a generation in flight; the set is cleared whenever the owned process is
    /// stopped.
    /// </summary>
    private readonly HashSet<string> _activeGenerations = new(StringComparer.Ordinal);
    /// <summary>
    /// Each started process is passed to TryAssign right after launch, and this holder is disposed
    /// with the service.
    /// </summary>
    private readonly LlamaProcessJob _processJob = new();
    private LlamaCppRuntimeStatus _status = new() { State = LlamaCppRuntimeState.Idle, Message = "llama.cpp runtime is not running." };
    private Process? _process;
    private string _activeOcrDiagnosticRequestId = string.Empty;

    public LlamaCppRuntimeService(IMachineAiConfigurationService machineConfiguration, IRuntimeLoggingService loggingService)
    {
        _machineConfiguration = machineConfiguration;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Folds a dead process into the status before copying, so callers see ProcessExited promptly
    /// and hold a snapshot rather than the live object.
    /// </summary>
    public Task<LlamaCppRuntimeStatus> GetStatusAsync()
    {
        lock (_statusGate)
        {
            RefreshExitedProcess();
            return Task.FromResult(CopyStatus(_status));
        }
    }

    /// <summary>
    /// The list always begins with a CPU entry whose id is "none", so it is never empty, even when
    /// the executable is missing.
    /// </summary>
    public async Task<IReadOnlyList<LlamaCppDeviceInfo>> DetectDevicesAsync(LlamaCppSettings settings, CancellationToken ct)
    {
        var devices = new List<LlamaCppDeviceInfo>
        {
            new() { DeviceId = "none", Backend = "CPU", DisplayName = "CPU", IsCpu = true, DetectionSource = "RuntimeProbe" }
        };
        var executable = ResolveExecutablePath(settings);
        if (!File.Exists(executable))
        {
            return devices;
        }

        // Both streams are scanned together because device lines are matched wherever they appear.
        var run = await CliProcess.RunAsync(executable, ["--list-devices"], TimeSpan.FromSeconds(30), ct);
        foreach (var line in (run.Stdout + "\n" + run.Stderr).Split('\n'))
        {
            // A matching line looks like "GPU0: Example Card (8192 MiB, 7000 MiB free)", giving id
            // GPU0, backend GPU after trailing digits are stripped, total 8192 and free 7000.
            var match = DeviceLinePattern().Match(line);
            if (!match.Success)
            {
                continue;
            }

            var deviceId = match.Groups["id"].Value;
            var name = match.Groups["name"].Value.Trim();
            var backend = Regex.Replace(deviceId, @"\d+$", string.Empty);
            // The two name checks mark a device integrated, scoring 10; every other device counts
            // as discrete and scores 100.
            var integrated = name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !name.Contains("Arc", StringComparison.OrdinalIgnoreCase);
            devices.Add(new LlamaCppDeviceInfo
            {
                DeviceId = deviceId,
                Backend = backend,
                DisplayName = name,
                Vendor = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty,
                IsIntegrated = integrated,
                IsDiscrete = !integrated,
                TotalMemoryMiB = long.TryParse(match.Groups["total"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var total) ? total : 0,
                FreeMemoryMiB = long.TryParse(match.Groups["free"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var free) ? free : 0,
                PreferenceScore = integrated ? 10 : 100
            });
        }

        return devices;
    }

    /// <summary>
    /// Checks the runtime, then the default model, then the port, reporting only the first problem
    /// found; nothing is started.
    /// </summary>
    public Task<LlamaCppRuntimeCheckResult> ValidateConfigurationAsync(LlamaCppSettings settings)
    {
        settings = (settings ?? new LlamaCppSettings()).Normalize();
        var executable = ResolveExecutablePath(settings);
        var result = new LlamaCppRuntimeCheckResult { ExecutablePath = executable, ModelPath = settings.DefaultModelPath, Port = settings.Port };
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            result.State = LlamaCppRuntimeState.RuntimeMissing;
            result.Message = "llama-server was not found. Choose the llama-server executable in Settings.";
            return Task.FromResult(result);
        }

        if (string.IsNullOrWhiteSpace(settings.DefaultModelPath) || !File.Exists(settings.DefaultModelPath))
        {
            result.State = LlamaCppRuntimeState.ModelMissing;
            result.Message = "The default GGUF model was not found. Choose a model file in Settings.";
            return Task.FromResult(result);
        }

        bool ownsPort;
        lock (_statusGate)
        {
            // The port is not a conflict when this service's own live process already serves it,
            // so validating while running does not report PortInUse.
            ownsPort = _process is { HasExited: false } && _status.Port == settings.Port;
        }

        if (!ownsPort && RuntimePortOwnership.IsListening(settings.Port))
        {
            result.State = LlamaCppRuntimeState.PortInUse;
            result.Message = $"Port {settings.Port} is already in use by another program.";
            return Task.FromResult(result);
        }

        result.IsValid = true;
        result.State = LlamaCppRuntimeState.Idle;
        result.Message = "llama.cpp runtime and model were found.";
        return Task.FromResult(result);
    }

    /// <summary>
    /// Executable and base arguments come from the current settings; the profile supplies the model
    /// path, context size and vision options.
    /// </summary>
    public Task<LlamaCppRuntimeStartResult> StartAsync(LlamaCppModelProfile profile, CancellationToken ct, string operationId = null)
    {
        var settings = CurrentSettings();
        return StartCoreAsync(ResolveExecutablePath(settings), BuildArguments(settings, profile), profile, settings, ct, operationId);
    }

    /// <summary>
    /// Launches the runtime and model the repository resolved; the plan's own arguments follow the
    /// host, port and context flags this service always sets.
    /// </summary>
    public Task<LlamaCppRuntimeStartResult> StartAsync(ResolvedAiLaunchPlan launchPlan, LlamaCppModelProfile profile, CancellationToken ct, string operationId = null)
    {
        var settings = CurrentSettings();
        // The plan's model path always replaces the profile's, while its projector replaces
        // MmprojPath only when non-blank; both happen before the arguments are built.
        profile.ModelPath = launchPlan.ModelFilePath;
        if (!string.IsNullOrWhiteSpace(launchPlan.OptionalProjectorPath))
        {
            profile.MmprojPath = launchPlan.OptionalProjectorPath;
        }

        var arguments = BuildArguments(settings, profile);
        // Plan arguments are appended after everything BuildArguments emits, including the
        // settings' extra arguments.
        arguments.AddRange(launchPlan.Arguments);
        return StartCoreAsync(launchPlan.RuntimeEntryPointPath, arguments, profile, settings, ct, operationId);
    }

    public void SetActiveOcrDiagnosticRequest(string requestId)
    {
        _activeOcrDiagnosticRequestId = requestId ?? string.Empty;
    }

    /// <summary>
    /// The token only bounds the wait for the lifecycle lock; once stopping begins it runs to
    /// completion.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        await _lifecycleLock.WaitAsync(ct);
        try
        {
            await StopOwnedProcessAsync("stop requested");
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task RestartAsync(LlamaCppModelProfile profile, CancellationToken ct)
    {
        await StopAsync(ct);
        // The start result is not returned; callers read the outcome through GetStatusAsync.
        await StartAsync(profile, ct);
    }

    /// <summary>
    /// The port is read under the lock and the probe runs outside it because it awaits. The probe
    /// text is stored in the status, and only "ok" counts as healthy.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken ct)
    {
        int port;
        lock (_statusGate)
        {
            RefreshExitedProcess();
            if (_process is null || _process.HasExited)
            {
                return false;
            }

            port = _status.Port;
        }

        var health = await ProbeHealthAsync(port, ct);
        lock (_statusGate)
        {
            _status.HealthCheckResult = health;
        }

        return health == "ok";
    }

    public Task ReconcileOwnershipAsync()
    {
        lock (_statusGate)
        {
            RefreshExitedProcess();
            // Only a Ready status with no process object is downgraded to Stopped; every other
            // state is left as it is.
            if (_process is null && _status.State == LlamaCppRuntimeState.Ready)
            {
                _status.State = LlamaCppRuntimeState.Stopped;
                _status.IsOwnedProcess = false;
            }
        }

        return Task.CompletedTask;
    }

    public Task<string> BeginGenerationAsync(string requestId)
        => BeginGenerationAsync(requestId, null, string.Empty);

    /// <summary>
    /// Binds the request to the running owned process; an empty instance id tells the caller the
    /// process is gone or is not the one it expected.
    /// </summary>
    public Task<string> BeginGenerationAsync(string requestId, int? expectedProcessId, string expectedModelPath)
    {
        lock (_statusGate)
        {
            RefreshExitedProcess();
            // Refuses when nothing is running, the state is not Ready, or a supplied process id or
            // model path differs (paths compared ignoring case); a null id or blank path skips
            // that check.
            if (_process is null ||
                _status.State != LlamaCppRuntimeState.Ready ||
                (expectedProcessId.HasValue && expectedProcessId != _status.ProcessId) ||
                (!string.IsNullOrWhiteSpace(expectedModelPath) && !string.Equals(expectedModelPath, _status.ModelPath, StringComparison.OrdinalIgnoreCase)))
            {
                return Task.FromResult(string.Empty);
            }

            // Adding a request id that is already active has no effect, because the set ignores
            // duplicates.
            _activeGenerations.Add(requestId);
            return Task.FromResult(_status.RuntimeInstanceId);
        }
    }

    public Task EndGenerationAsync(string requestId)
    {
        lock (_statusGate)
        {
            _activeGenerations.Remove(requestId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A stalled or user-stopped request leaves llama-server busy with a generation nobody reads,
    /// so the owned process is stopped; the next request starts a fresh one. A process that was
    /// already replaced since the request began is left running.
    /// </summary>
    public async Task<bool> RecoverGenerationAsync(string requestId, string reason, bool intentionalUserStop, string expectedRuntimeInstanceId = "")
    {
        // No token is used, so recovery waits for any running lifecycle call instead of being
        // canceled.
        await _lifecycleLock.WaitAsync();
        try
        {
            lock (_statusGate)
            {
                _activeGenerations.Remove(requestId);
                // A different instance id means the request's process was already stopped or
                // replaced, so true reports that nothing is left to recover. An empty expected id
                // skips this test and stops whatever is running.
                if (!string.IsNullOrEmpty(expectedRuntimeInstanceId) &&
                    !string.Equals(expectedRuntimeInstanceId, _status.RuntimeInstanceId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            await StopOwnedProcessAsync($"recovery: {reason}; userStop={intentionalUserStop}");
            lock (_statusGate)
            {
                // True when no owned process remains after the stop.
                return !_status.IsOwnedProcess;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public void Dispose()
    {
        // Kills the process tree without awaiting exit or logging, then disposes the health client
        // and the process holder.
        lock (_statusGate)
        {
            if (_process is { HasExited: false })
            {
                try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            }

            _process?.Dispose();
            _process = null;
        }

        _healthClient.Dispose();
        _processJob.Dispose();
    }

    private async Task<LlamaCppRuntimeStartResult> StartCoreAsync(
        string executable,
        List<string> arguments,
        LlamaCppModelProfile profile,
        LlamaCppSettings settings,
        CancellationToken ct,
        string? operationId)
    {
        // The result is filled before validation so that even early failures report port, model,
        // context size and modality. MmprojPath is empty unless the profile is a vision profile.
        var result = new LlamaCppRuntimeStartResult
        {
            Port = settings.Port,
            ModelPath = profile.ModelPath,
            ContextSize = ResolveContextSize(settings, profile),
            Modality = profile.Modality,
            MmprojPath = profile.Modality == ModelModality.Vision ? profile.MmprojPath : string.Empty,
            MmprojOffloadDisabled = arguments.Contains("--no-mmproj-offload")
        };
        // A missing runtime or model is recorded without taking the lifecycle lock, so a server
        // that is already running keeps running.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            result.State = LlamaCppRuntimeState.RuntimeMissing;
            result.Message = "llama-server was not found. Choose the llama-server executable in Settings.";
            return Remember(result, executable, profile, settings);
        }

        if (string.IsNullOrWhiteSpace(profile.ModelPath) || !File.Exists(profile.ModelPath))
        {
            result.State = LlamaCppRuntimeState.ModelMissing;
            result.Message = "The GGUF model file was not found: " + Path.GetFileName(profile.ModelPath);
            return Remember(result, executable, profile, settings);
        }

        await _lifecycleLock.WaitAsync(ct);
        try
        {
            // Any owned server is stopped first, so the port check below only detects other
            // programs.
            await StopOwnedProcessAsync("start of another model");
            if (RuntimePortOwnership.IsListening(settings.Port))
            {
                result.State = LlamaCppRuntimeState.PortInUse;
                result.Message = $"Port {settings.Port} is already in use by another program. Choose another port in Settings.";
                return Remember(result, executable, profile, settings);
            }

            var stopwatch = Stopwatch.StartNew();
            var outcome = await LaunchAndWaitAsync(executable, arguments, settings.Port, ct);
            if (outcome.State != LlamaCppRuntimeState.Ready && settings.UseFlashAttention && arguments.Contains("--flash-attn"))
            {
                // Some GPUs and older builds refuse flash attention at load time; one retry
                // without it tells that apart from a model that cannot load at all.
                var index = arguments.IndexOf("--flash-attn");
                // RemoveRange(index, 2) drops "--flash-attn" and its "on" value, which
                // BuildArguments adds as an adjacent pair before any extra arguments.
                arguments.RemoveRange(index, 2);
                result.FlashAttentionDisabledForRetry = true;
                await _loggingService.LogRuntimeEventAsync("llama-server did not become ready with flash attention; retrying without it.", ct);
                outcome = await LaunchAndWaitAsync(executable, arguments, settings.Port, ct);
            }

            result.State = outcome.State;
            result.Started = outcome.State == LlamaCppRuntimeState.Ready;
            result.ProcessId = outcome.ProcessId;
            result.ExitCode = outcome.ExitCode;
            result.HealthCheckResult = outcome.Health;
            // When a retry happened, the duration covers both attempts.
            result.LoadDurationMs = (int)stopwatch.ElapsedMilliseconds;
            result.Message = outcome.State == LlamaCppRuntimeState.Ready
                ? $"llama-server is ready on 127.0.0.1:{settings.Port} with {Path.GetFileName(profile.ModelPath)}."
                : outcome.Message;
            // Device fields reflect the requested setting, not anything the server reported.
            ApplyDevice(result, settings);
            await _loggingService.LogRuntimeEventAsync(
                $"llama-server start; operation={operationId}; state={result.State}; pid={result.ProcessId}; port={settings.Port}; ctx={result.ContextSize}; model={Path.GetFileName(profile.ModelPath)}; durationMs={result.LoadDurationMs}",
                CancellationToken.None);
            // On Ready, Remember also generates the new instance id that generations bind to.
            return Remember(result, executable, profile, settings);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Starts one process, publishes it as the owned process in Loading state, then polls health
    /// until "ok", process exit, the deadline, or cancellation.
    /// </summary>
    private async Task<LaunchOutcome> LaunchAndWaitAsync(string executable, List<string> arguments, int port, CancellationToken ct)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each entry as a separate argument, so paths containing spaces
            // need no manual quoting.
            process.StartInfo.ArgumentList.Add(argument);
        }

        lock (_statusGate)
        {
            // Tails are cleared per launch, so a flash-attention retry reports only its own
            // output.
            _stdoutTail.Clear();
            _stderrTail.Clear();
        }

        process.OutputDataReceived += (_, e) => AppendTail(_stdoutTail, e.Data);
        process.ErrorDataReceived += (_, e) => AppendTail(_stderrTail, e.Data);
        try
        {
            if (!process.Start())
            {
                process.Dispose();
                return new LaunchOutcome(LlamaCppRuntimeState.Failed, null, null, string.Empty, "llama-server could not be started.");
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            return new LaunchOutcome(LlamaCppRuntimeState.Failed, null, null, string.Empty, "llama-server could not be started: " + ex.Message);
        }

        // The handlers were attached before Start and reading begins only now, after the process
        // exists.
        _processJob.TryAssign(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Publishing the process here lets cancellation and timeout paths stop it through
        // StopOwnedProcessAsync.
        lock (_statusGate)
        {
            _process = process;
            _status.ProcessId = process.Id;
            _status.ProcessStartTimeUtcTicks = TryGetStartTicks(process);
            _status.Port = port;
            _status.State = LlamaCppRuntimeState.Loading;
            _status.IsOwnedProcess = true;
        }

        var deadline = DateTime.UtcNow + StartupTimeout;
        var health = string.Empty;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                if (process.HasExited)
                {
                    break;
                }

                health = await ProbeHealthAsync(port, ct);
                if (health == "ok")
                {
                    return new LaunchOutcome(LlamaCppRuntimeState.Ready, process.Id, null, health, string.Empty);
                }

                await Task.Delay(HealthPollInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // The half-started process is stopped before the cancellation reaches StartCoreAsync,
            // which still holds the lifecycle lock.
            await StopOwnedProcessAsync("start canceled");
            throw;
        }

        // Reached when the process exited early or the deadline passed.
        if (process.HasExited)
        {
            // WaitForExit without a timeout also waits for redirected output to drain, so the
            // stderr tail is complete before its last three lines go into the message.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            lock (_statusGate)
            {
                _process = null;
                _status.IsOwnedProcess = false;
                _status.State = LlamaCppRuntimeState.ProcessExited;
                _status.ExitCode = exitCode;
            }

            process.Dispose();
            return new LaunchOutcome(LlamaCppRuntimeState.ProcessExited, null, exitCode, health,
                $"llama-server exited during startup (exit code {exitCode}). {LastLines(_stderrTail, 3)}".Trim());
        }

        // The process is still running but never became healthy, so it is stopped and the launch
        // reported as Failed.
        await StopOwnedProcessAsync("startup timeout");
        return new LaunchOutcome(LlamaCppRuntimeState.Failed, null, null, health,
            $"llama-server did not report healthy within {(int)StartupTimeout.TotalSeconds}s.");
    }

    /// <summary>
    /// Any success status counts as "ok". Other statuses give text like "HTTP 503", connection
    /// errors give "unreachable: ...", and the client timeout gives "timeout". Cancellation through
    /// ct propagates to the caller.
    /// </summary>
    private async Task<string> ProbeHealthAsync(int port, CancellationToken ct)
    {
        try
        {
            using var response = await _healthClient.GetAsync($"http://127.0.0.1:{port}/health", ct);
            return response.IsSuccessStatusCode ? "ok" : $"HTTP {(int)response.StatusCode}";
        }
        catch (HttpRequestException ex)
        {
            return "unreachable: " + ex.Message;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return "timeout";
        }
    }

    private async Task StopOwnedProcessAsync(string reason)
    {
        Process? process;
        lock (_statusGate)
        {
            // The process is taken out of _process under the lock first, so a concurrent caller
            // finds nothing to stop; the kill and wait run outside the lock.
            process = _process;
            _process = null;
            if (process is null)
            {
                return;
            }

            _status.State = LlamaCppRuntimeState.Stopping;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                // Waits up to 10 seconds; a timeout or kill failure is only logged, and the status
                // still becomes Stopped.
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await process.WaitForExitAsync(wait.Token);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            await _loggingService.LogRuntimeEventAsync($"llama-server stop: {ex.GetType().Name}", CancellationToken.None);
        }

        lock (_statusGate)
        {
            // The exit code stays null if the process has not exited by this point.
            _status.ExitCode = process.HasExited ? process.ExitCode : null;
            _status.State = LlamaCppRuntimeState.Stopped;
            _status.IsOwnedProcess = false;
            _status.ProcessId = null;
            _status.ProcessStartTimeUtcTicks = null;
            _status.RuntimeInstanceId = string.Empty;
            _status.HealthCheckResult = string.Empty;
            _status.Message = "llama.cpp runtime stopped.";
            _activeGenerations.Clear();
        }

        process.Dispose();
        await _loggingService.LogRuntimeEventAsync("llama-server stopped; reason=" + reason, CancellationToken.None);
    }

    /// <summary>
    /// Copies a start result into the shared status. IsOwnedProcess, repository authorization and a
    /// new instance id are set only for Ready, so after a failed start BeginGenerationAsync cannot
    /// bind.
    /// </summary>
    private LlamaCppRuntimeStartResult Remember(LlamaCppRuntimeStartResult result, string executable, LlamaCppModelProfile profile, LlamaCppSettings settings)
    {
        lock (_statusGate)
        {
            _status.State = result.State;
            _status.Port = settings.Port;
            _status.ExecutablePath = executable;
            _status.ModelPath = profile.ModelPath;
            _status.ModelTier = profile.Tier;
            _status.ContextSize = result.ContextSize;
            _status.ProcessId = result.ProcessId;
            _status.IsOwnedProcess = result.State == LlamaCppRuntimeState.Ready;
            _status.IsRepositoryPlanAuthorized = result.State == LlamaCppRuntimeState.Ready;
            _status.RequestedDeviceId = settings.SelectedDeviceId;
            // A new 32-hex-digit id per successful start distinguishes one server run from the
            // next.
            _status.RuntimeInstanceId = result.State == LlamaCppRuntimeState.Ready ? Guid.NewGuid().ToString("N") : string.Empty;
            _status.LoadDurationMs = result.LoadDurationMs;
            _status.HealthCheckResult = result.HealthCheckResult;
            _status.Message = result.Message;
            _status.DeviceId = result.DeviceId;
            _status.DeviceBackend = result.DeviceBackend;
            _status.DeviceName = result.DeviceName;
            _status.DeviceWarning = result.DeviceFallbackReason;
            _status.MmprojOffloadDisabled = result.MmprojOffloadDisabled;
            _status.Modality = result.Modality;
            _status.MmprojPath = result.MmprojPath;
            // Non-vision profiles record Standard detail and zero token and batch values, and the
            // same values are written back into the result.
            var vision = profile.Modality == ModelModality.Vision ? (profile.VisionOptions ?? new VisionRuntimeOptions()).Normalize() : null;
            _status.VisionDetailLevel = vision?.DetailLevel ?? VisionDetailLevel.Standard;
            _status.VisionImageMinTokens = vision?.ImageMinTokens ?? 0;
            _status.VisionImageMaxTokens = vision?.ImageMaxTokens ?? 0;
            _status.VisionBatchSize = vision?.BatchSize ?? 0;
            _status.VisionUBatchSize = vision?.UBatchSize ?? 0;
            result.VisionDetailLevel = _status.VisionDetailLevel;
            result.VisionImageMinTokens = _status.VisionImageMinTokens;
            result.VisionImageMaxTokens = _status.VisionImageMaxTokens;
            result.VisionBatchSize = _status.VisionBatchSize;
            result.VisionUBatchSize = _status.VisionUBatchSize;
            _status.ExitCode = result.ExitCode;
            _status.LastStdoutLines = LastLines(_stdoutTail, OutputTailLines);
            _status.LastStderrLines = LastLines(_stderrTail, OutputTailLines);
        }

        return result;
    }

    private static List<string> BuildArguments(LlamaCppSettings settings, LlamaCppModelProfile profile)
    {
        // Model, the fixed loopback host, port, context, batch sizes and parallel slots come
        // first, then optional flags, then vision flags, with the user's extra arguments last.
        var arguments = new List<string>
        {
            "--model", profile.ModelPath,
            "--host", "127.0.0.1",
            "--port", settings.Port.ToString(CultureInfo.InvariantCulture),
            "--ctx-size", ResolveContextSize(settings, profile).ToString(CultureInfo.InvariantCulture),
            "--batch-size", settings.BatchSize.ToString(CultureInfo.InvariantCulture),
            "--ubatch-size", settings.PhysicalBatchSize.ToString(CultureInfo.InvariantCulture),
            "--parallel", settings.MaxConcurrentPredictions.ToString(CultureInfo.InvariantCulture)
        };
        // A negative GpuLayers omits the flag, while zero is passed through.
        if (settings.GpuLayers >= 0)
        {
            arguments.AddRange(["--n-gpu-layers", settings.GpuLayers.ToString(CultureInfo.InvariantCulture)]);
        }

        // Threads of zero or less omits the flag.
        if (settings.Threads > 0)
        {
            arguments.AddRange(["--threads", settings.Threads.ToString(CultureInfo.InvariantCulture)]);
        }

        // Any device other than "auto", including "none", is passed with --device.
        if (!string.Equals(settings.SelectedDeviceId, "auto", StringComparison.OrdinalIgnoreCase))
        {
            arguments.AddRange(["--device", settings.SelectedDeviceId]);
        }

        if (settings.UseFlashAttention)
        {
            arguments.AddRange(["--flash-attn", "on"]);
        }

        if (!settings.UseMmap)
        {
            arguments.Add("--no-mmap");
        }

        if (settings.UseMlock)
        {
            arguments.Add("--mlock");
        }

        if (settings.DisableReasoning)
        {
            arguments.AddRange(["--reasoning-budget", "0"]);
        }

        // Vision flags are added only for a vision profile that names a projector file.
        if (profile.Modality == ModelModality.Vision && !string.IsNullOrWhiteSpace(profile.MmprojPath))
        {
            var vision = (profile.VisionOptions ?? new VisionRuntimeOptions()).Normalize();
            arguments.AddRange(["--mmproj", profile.MmprojPath]);
            arguments.AddRange(["--image-min-tokens", vision.ImageMinTokens.ToString(CultureInfo.InvariantCulture)]);
            arguments.AddRange(["--image-max-tokens", vision.ImageMaxTokens.ToString(CultureInfo.InvariantCulture)]);
            if (settings.NoMmprojOffloadForVision || profile.NoMmprojOffloadForVision)
            {
                arguments.Add("--no-mmproj-offload");
            }
        }

        arguments.AddRange(SplitExtraArguments(settings.ExtraArguments));
        return arguments;
    }

    /// <summary>
    /// A profile context of zero or less falls back to the settings default, e.g. profile 0 with
    /// default 8192 gives --ctx-size 8192.
    /// </summary>
    private static int ResolveContextSize(LlamaCppSettings settings, LlamaCppModelProfile profile)
        => profile.ContextSize > 0 ? profile.ContextSize : settings.DefaultContextSize;

    /// <summary>
    /// A double-quoted group becomes one argument without its quotes, and other text splits on
    /// whitespace. For example, --alias "my model" -c 4 gives --alias, my model, -c, 4.
    /// </summary>
    private static IEnumerable<string> SplitExtraArguments(string extraArguments)
        => Regex.Matches(extraArguments ?? string.Empty, "\"([^\"]*)\"|(\\S+)")
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);

    /// <summary>
    /// "auto" is kept as "auto" and "none" maps to CPU for both backend and name. Any other id is
    /// used as the name, with trailing digits stripped to form the backend, e.g. GPU1 gives backend
    /// GPU.
    /// </summary>
    private void ApplyDevice(LlamaCppRuntimeStartResult result, LlamaCppSettings settings)
    {
        var selected = settings.SelectedDeviceId;
        result.DeviceId = string.Equals(selected, "auto", StringComparison.OrdinalIgnoreCase) ? "auto" : selected;
        result.DeviceBackend = string.Equals(selected, "none", StringComparison.OrdinalIgnoreCase)
            ? "CPU"
            : Regex.Replace(selected, @"\d+$", string.Empty);
        result.DeviceName = string.Equals(selected, "none", StringComparison.OrdinalIgnoreCase) ? "CPU" : selected;
    }

    /// <summary>
    /// Settings are normalized on every call, whether they come from the loaded configuration or
    /// the defaults.
    /// </summary>
    private LlamaCppSettings CurrentSettings()
        => _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.LlamaCppSettings.Normalize()
            : new LlamaCppSettings().Normalize();

    /// <summary>
    /// A configured executable path wins. Otherwise the runtime's effective path is used, or empty
    /// before the configuration loads.
    /// </summary>
    private string ResolveExecutablePath(LlamaCppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.ExecutablePath))
        {
            return settings.ExecutablePath;
        }

        return _machineConfiguration.IsInitialized ? _machineConfiguration.Current.Runtime.EffectiveRuntimePath ?? string.Empty : string.Empty;
    }

    private void RefreshExitedProcess()
    {
        // Every caller already holds _statusGate. A dead process becomes ProcessExited with its
        // exit code and stderr tail, then is dropped so later calls see no process.
        if (_process is not { HasExited: true } exited)
        {
            return;
        }

        _status.ExitCode = exited.ExitCode;
        _status.State = LlamaCppRuntimeState.ProcessExited;
        _status.IsOwnedProcess = false;
        _status.HealthCheckResult = "process exited";
        _status.Message = $"llama-server exited unexpectedly (exit code {exited.ExitCode}).";
        _status.LastStderrLines = LastLines(_stderrTail, OutputTailLines);
        _process = null;
        exited.Dispose();
    }

    private void AppendTail(Queue<string> tail, string? line)
    {
        // Runs on the process's output threads; a null line marks the end of the stream and is
        // ignored.
        if (line is null)
        {
            return;
        }

        lock (_statusGate)
        {
            tail.Enqueue(line);
            while (tail.Count > OutputTailLines)
            {
                tail.Dequeue();
            }
        }
    }

    private string LastLines(Queue<string> tail, int count)
    {
        lock (_statusGate)
        {
            // Skip keeps the newest lines, e.g. 40 queued with count 3 skips 37. The lock is
            // re-entrant, so calls made while already holding it are fine.
            return string.Join(Environment.NewLine, tail.Skip(Math.Max(0, tail.Count - count)));
        }
    }

    /// <summary>
    /// Any of the three listed exceptions yields null instead of failing the start.
    /// </summary>
    private static long? TryGetStartTicks(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Field-by-field copy, so callers never hold a reference to the live status object.
    /// </summary>
    private static LlamaCppRuntimeStatus CopyStatus(LlamaCppRuntimeStatus status) => new()
    {
        State = status.State, Port = status.Port, ExecutablePath = status.ExecutablePath,
        ModelPath = status.ModelPath, ModelTier = status.ModelTier, ContextSize = status.ContextSize,
        ProcessId = status.ProcessId, ProcessStartTimeUtcTicks = status.ProcessStartTimeUtcTicks,
        IsOwnedProcess = status.IsOwnedProcess, IsRepositoryPlanAuthorized = status.IsRepositoryPlanAuthorized,
        RequestedDeviceId = status.RequestedDeviceId, RuntimeInstanceId = status.RuntimeInstanceId,
        LoadDurationMs = status.LoadDurationMs, HealthCheckResult = status.HealthCheckResult,
        Message = status.Message, DeviceId = status.DeviceId, DeviceBackend = status.DeviceBackend,
        DeviceName = status.DeviceName, DeviceWarning = status.DeviceWarning,
        MmprojOffloadDisabled = status.MmprojOffloadDisabled, Modality = status.Modality,
        MmprojPath = status.MmprojPath, VisionDetailLevel = status.VisionDetailLevel,
        VisionImageMinTokens = status.VisionImageMinTokens, VisionImageMaxTokens = status.VisionImageMaxTokens,
        VisionBatchSize = status.VisionBatchSize, VisionUBatchSize = status.VisionUBatchSize,
        ExitCode = status.ExitCode, LastStdoutLines = status.LastStdoutLines,
        LastStderrLines = status.LastStderrLines
    };

    /// <summary>
    /// Anchored at line start with optional leading spaces. The id must be letters followed by
    /// digits, and both memory sizes must be whole MiB numbers.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<id>[A-Za-z]+\d+):\s*(?<name>.+?)\s*\((?<total>\d+)\s*MiB,\s*(?<free>\d+)\s*MiB free\)", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceLinePattern();

    /// <summary>
    /// Result of one launch attempt. ProcessId is set only for Ready, and ExitCode only when the
    /// process exited during startup.
    /// </summary>
    private sealed record LaunchOutcome(LlamaCppRuntimeState State, int? ProcessId, int? ExitCode, string Health, string Message);
}

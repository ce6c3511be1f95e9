/*
 * Sends chat-completion requests to a llama.cpp server on the loopback interface and turns every
 * outcome into an AiTaskResult; the caller's own stop signal and any exception raised during
 * generation become results rather than escaping. GenerateAsync tags the call with a fresh request
 * id and delegates to GenerateCoreAsync. GenerateCoreAsync takes a workload lease, asks the model
 * runtime service for a ready port, and checks the endpoint and attachments. SendCompletionAsync
 * then posts the JSON body and races the HTTP transfer against the caller token and a per-request
 * timer. Timeouts, stops, transport errors and malformed replies go through
 * ResetFailedRuntimeAsync, which reads runtime status before and after asking the runtime service
 * to recover a process it owns. Vision requests that look like a server crash get at most one
 * retry with projector GPU offload forced off.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

public sealed class ControlledLlamaCppProvider : IAiProvider
{
    /// <summary>
    /// The shared client never times out on its own, so the only deadline is options.Timeout,
    /// applied per request by the timer in SendCompletionAsync. A finite client timeout would end
    /// long generations earlier than that.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    private const long MaxAttachmentBytes = 10 * 1024 * 1024;
    /// <summary>
    /// GenerateCoreAsync compares validation results against this text and the next constant by
    /// value to choose ProviderCapabilityUnsupported. Any other validation message becomes
    /// ProviderNotConfigured.
    /// </summary>
    private const string ImageUnderstandingUnavailableMessage = "The selected AI provider does not support image understanding.";
    private const string AudioTranscriptionUnavailableMessage = "The selected eldeNor provider/model does not currently support audio transcription.";
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IModelRuntimeService _modelRuntimeService;
    private readonly ILlamaCppRuntimeService _llamaCppRuntimeService;
    private readonly IRuntimeLoggingService _loggingService;
    private readonly IAiRuntimeStatusService _statusService;
    private readonly IEldeNorWorkloadOrchestrator _workloadOrchestrator;
    /// <summary>
    /// Holds either the injected client or the shared static one. It is only borrowed here and is
    /// never disposed by this class.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// No argument is null-checked. Only httpClient is optional, and it falls back to the shared
    /// infinite-timeout client.
    /// </summary>
    public ControlledLlamaCppProvider(
        IMachineAiConfigurationService machineConfiguration,
        IModelRuntimeService modelRuntimeService,
        ILlamaCppRuntimeService llamaCppRuntimeService,
        IRuntimeLoggingService loggingService,
        IAiRuntimeStatusService statusService,
        IEldeNorWorkloadOrchestrator workloadOrchestrator,
        HttpClient? httpClient = null)
    {
        _machineConfiguration = machineConfiguration;
        _modelRuntimeService = modelRuntimeService;
        _llamaCppRuntimeService = llamaCppRuntimeService;
        _loggingService = loggingService;
        _statusService = statusService;
        _workloadOrchestrator = workloadOrchestrator;
        _httpClient = httpClient ?? SharedHttpClient;
    }

    /// <summary>
    /// This name is stamped on results and log records. Status updates from PublishStatus use the
    /// label "llama.cpp" instead.
    /// </summary>
    public string ProviderName => "ControlledLlamaCppServer";

    /// <summary>
    /// Returns a result instead of throwing when the caller token is signaled and for any other
    /// exception. The only awaits outside the try are the start trace, which swallows its own
    /// failures, and the scope entry.
    /// </summary>
    public async Task<AiTaskResult> GenerateAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        // A new cancellation-evidence scope is created and entered only when none is current, so
        // an enclosing scope keeps its evidence. A null here makes the using dispose nothing.
        using var evidenceScope = RuntimeCancellationEvidence.Current is null
            ? new RuntimeCancellationEvidence { CallerToken = cancellationToken }.Enter()
            : null;
        // The "N" format yields 32 hex digits with no dashes. ResetFailedRuntimeAsync slices the
        // first 8 characters into user-facing messages, so the id must be at least that long.
        options.RuntimeRequestId = Guid.NewGuid().ToString("N");
        // The instance id is cleared so that recovery does not compare against a process seen by
        // an earlier call on the same options object. SendCompletionAsync fills it just before the
        // HTTP send.
        options.RuntimeInstanceId = string.Empty;
        await TraceRequestAsync("request-start", options, cancellationToken);
        try
        {
            var result = await GenerateCoreAsync(promptPackage, options, cancellationToken);
            await TraceRequestAsync("request-end", options, cancellationToken, outcome: result.ErrorKind.ToString());
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller token was signaled and the cancellation escaped
            // SendCompletionAsync's own handlers. This covers a stop during lease acquisition,
            // during runtime ensure, at the explicit check before the send, or while reading image
            // files. No runtime reset happens on this path.
            await TraceRequestAsync("request-end", options, cancellationToken, outcome: "UserStop");
            var canceledSettings = _machineConfiguration.Current.LlamaCppSettings.Normalize();
            // No ensure result exists here, so CreateCanceledResult builds a default one from the
            // Default tier settings.
            return CreateCanceledResult(promptPackage, options, canceledSettings, "UserStop", "Generation was canceled.");
        }
        catch (Exception ex)
        {
            // Exceptions from code outside SendCompletionAsync's try block arrive here. Examples
            // are a failing lease, a failing ensure, a file read error, a start log failure, or an
            // exception thrown inside one of its catch handlers.
            await TraceRequestAsync("request-end-exception", options, cancellationToken, exception: ex);
            var settings = _machineConfiguration.Current.LlamaCppSettings.Normalize();
            var status = await _llamaCppRuntimeService.GetStatusAsync();
            // A synthetic ensure result is built from live status so the recovery and failure
            // diagnostics have a port, process id and state to report.
            var ensure = new ModelRuntimeEnsureResult { Port = status.Port, ProcessId = status.ProcessId, State = status.State };
            // The duration is 0 because no request timing exists. The reason string becomes the
            // classification in the failure diagnostics.
            return await HandleTerminalTransportFailureAsync(promptPackage, options, settings, ensure, 0, "pre-transport-exception");
        }
    }

    /// <summary>
    /// Captures the status and the full body text before the HttpResponseMessage is disposed, so
    /// the caller never touches a disposed response.
    /// </summary>
    private sealed record CompletionHttpResponse(HttpStatusCode StatusCode, bool IsSuccessStatusCode, string ResponseText);

    /// <summary>
    /// Writes one diagnostic snapshot joining the request id, live runtime status and cancellation
    /// evidence. It never throws: any failure, including the status lookup, writes a minimal record
    /// that carries only the exception type name.
    /// </summary>
    private async Task TraceRequestAsync(
        string stage,
        AiProviderOptions options,
        CancellationToken caller,
        CancellationToken transport = default,
        bool timeoutSignaled = false,
        Exception? exception = null,
        string? outcome = null)
    {
        try
        {
            var status = await _llamaCppRuntimeService.GetStatusAsync();
            var evidence = RuntimeCancellationEvidence.Current;
            // processAlive is true only when a process id exists and the state is not
            // ProcessExited. callerProvenance prefers an explicit user stop, then a declared user
            // command, and otherwise reports an unproven caller.
            LlamaRuntimeDiagnostics.Write(stage, new
            {
                requestId = options.RuntimeRequestId,
                processId = status.ProcessId,
                executablePath = status.ExecutablePath,
                port = status.Port,
                runtimeInstanceId = status.RuntimeInstanceId,
                processStartTimeUtcTicks = status.ProcessStartTimeUtcTicks,
                runtimeId = _machineConfiguration.Current.Runtime.RuntimeId,
                backend = _machineConfiguration.Current.Runtime.Backend.ToString(),
                selectedDeviceId = _machineConfiguration.Current.LlamaCppSettings.SelectedDeviceId,
                processAlive = status.ProcessId.HasValue && status.State != LlamaCppRuntimeState.ProcessExited,
                portOwnership = RuntimePortOwnership.Describe(status.Port),
                state = status.State,
                exitCode = status.ExitCode,
                ownedProcess = status.IsOwnedProcess,
                health = status.HealthCheckResult,
                deviceBackend = status.DeviceBackend,
                deviceId = status.DeviceId,
                userSignaled = evidence?.UserSignaled ?? false,
                callerSignaled = caller.IsCancellationRequested,
                callerProvenance = evidence is { ExplicitUserStop: true } ? "explicit-user-stop" : evidence?.CallerIsUserCommand == true ? "declared-user-command" : "unproven-caller",
                linkedSignaled = evidence?.LinkedToken.IsCancellationRequested ?? false,
                transportSignaled = transport.IsCancellationRequested,
                timeoutSignaled,
                outcome,
                exceptionChain = LlamaRuntimeDiagnostics.ExceptionChain(exception),
                requestTimeoutMs = options.Timeout.TotalMilliseconds,
                httpClientTimeoutMs = _httpClient.Timeout.TotalMilliseconds
            });
        }
        catch (Exception traceException)
        {
            LlamaRuntimeDiagnostics.Write("diagnostic-snapshot-failed", new { requestId = options.RuntimeRequestId, exceptionType = traceException.GetType().FullName });
        }
    }

    /// <summary>
    /// The checks run in a fixed order and each returns a failure without contacting the server.
    /// The lease is taken before runtime ensure, so any model load happens under the workload. The
    /// lease is released only after SendCompletionAsync returns, including any vision retry.
    /// </summary>
    private async Task<AiTaskResult> GenerateCoreAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        CancellationToken cancellationToken)
    {
        // Normalized settings feed validation and every diagnostics string built for this request.
        var settings = _machineConfiguration.Current.LlamaCppSettings.Normalize();
        // The lease may be null when a capability broker owns it; a using on null disposes
        // nothing.
        using var workloadLease = await AcquireWorkloadLeaseIfRequiredAsync(options, cancellationToken);
        var ensure = await _modelRuntimeService.EnsureRuntimeReadyAsync(options, cancellationToken);
        // A non-positive port means the runtime did not become ready.
        if (ensure.Port <= 0)
        {
            // The error kind comes from the ensure state. For example, ModelMissing gives
            // ModelNotAvailable, Idle gives Unknown, and ProcessExited falls to
            // ServerNotReachable. The model load time is reported as the duration.
            return CreateFailure(MapEnsureFailure(ensure.State), AiErrorMessageFormatter.Format(MapEnsureFailure(ensure.State)), promptPackage, settings, ensure, ensure.LoadDurationMs);
        }

        var endpoint = BuildEndpoint(ensure.Port);
        if (!IsLocalEndpoint(endpoint) && options.AllowOnlyLocalEndpoints)
        {
            return CreateFailure(AiErrorKind.SafetyBlocked, "Safety blocked: the configured AI endpoint is not local.", promptPackage, settings, ensure, 0);
        }

        // Audio is rejected before any other attachment check. A package mixing audio and images
        // therefore fails as a capability gap, never as a validation error.
        if (promptPackage.Attachments.Any(attachment => attachment.Kind == AiInputAttachmentKind.Audio))
        {
            return CreateFailure(AiErrorKind.ProviderCapabilityUnsupported, AudioTranscriptionUnavailableMessage, promptPackage, settings, ensure, 0);
        }

        var validationError = ValidateAttachments(promptPackage, options, settings);
        if (validationError is not null)
        {
            // Only the two capability messages map to ProviderCapabilityUnsupported. Missing
            // files, bad formats, size limits and student-data blocks all become
            // ProviderNotConfigured.
            return validationError == ImageUnderstandingUnavailableMessage ||
                   validationError == AudioTranscriptionUnavailableMessage
                ? CreateFailure(AiErrorKind.ProviderCapabilityUnsupported, validationError, promptPackage, settings, ensure, 0)
                : CreateFailure(AiErrorKind.ProviderNotConfigured, validationError, promptPackage, settings, ensure, 0);
        }

        // Records the context size the runtime actually loaded, which may differ from the
        // requested one, for later status and log records.
        options.ResolvedContextSize = ensure.ContextSize;
        // This is the last cancellation check before the request body is built and image files are
        // read.
        cancellationToken.ThrowIfCancellationRequested();
        return await SendCompletionAsync(promptPackage, options, settings, ensure, cancellationToken);
    }

    /// <summary>
    /// When the capability broker owns the lease, a completed null task is returned so nothing is
    /// acquired or released here.
    /// </summary>
    private Task<IDisposable?> AcquireWorkloadLeaseIfRequiredAsync(AiProviderOptions options, CancellationToken cancellationToken)
        => options.WorkloadLeaseOwnedByCapabilityBroker ? Task.FromResult<IDisposable?>(null) : AcquireWorkloadLeaseAsync(options, cancellationToken);

    /// <summary>
    /// The workload kind and label follow IsVisionRequest. GenerateCoreAsync's using disposes the
    /// returned object when the request finishes.
    /// </summary>
    private async Task<IDisposable?> AcquireWorkloadLeaseAsync(AiProviderOptions options, CancellationToken cancellationToken)
        => await _workloadOrchestrator.BeginWorkloadAsync(options.IsVisionRequest ? EldeNorWorkloadKind.VisionUnderstanding : EldeNorWorkloadKind.TextGeneration,
             options.IsVisionRequest ? "Controlled llama.cpp vision request" : "Controlled llama.cpp text generation", cancellationToken);

    /// <summary>
    /// Lists model file names (not full paths) in Light, Default, Performance order and skips blank
    /// paths. Before machine configuration is initialized it returns an empty list. A path
    /// configured for two tiers appears twice.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAvailableModelsAsync(
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        if (!_machineConfiguration.IsInitialized)
        {
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }

        var settings = _machineConfiguration.Current.LlamaCppSettings.Normalize();
        var models = new List<string>();
        AddModelIfConfigured(models, settings.LightModelPath);
        AddModelIfConfigured(models, settings.DefaultModelPath);
        AddModelIfConfigured(models, settings.PerformanceModelPath);
        return Task.FromResult<IReadOnlyList<string>>(models);
    }

    /// <summary>
    /// Builds the chat body, sends it and maps every outcome to a result. The vision-crash handler
    /// calls this method once more with cloned options. Those options mark the retry as attempted,
    /// so CanRetryVisionWithoutMmprojOffload is false on the second pass and recursion stops there.
    /// </summary>
    private async Task<AiTaskResult> SendCompletionAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        CancellationToken cancellationToken)
    {
        var endpoint = BuildEndpoint(ensure.Port);
        // The body holds one system message and one user message. User content is either a plain
        // string or a list of text and image parts. The max_tokens placed here is overwritten
        // below.
        var requestBody = new Dictionary<string, object?>
        {
            ["messages"] = new object[]
            {
                new
                {
                    // The system text joins the system and developer prompts through
                    // MergeSystemPrompt.
                    role = "system",
                    content = MergeSystemPrompt(promptPackage)
                },
                new
                {
                    role = "user",
                    content = await BuildUserContentAsync(promptPackage, cancellationToken)
                }
            },
            ["temperature"] = options.Temperature,
            ["max_tokens"] = options.MaxTokens
        };
        // Text requests send the configured limit (at least 1). Vision requests are clamped to
        // what fits in the loaded context; see ResolveMaxTokensActuallySent.
        var maxTokensActuallySent = ResolveMaxTokensActuallySent(promptPackage, options, ensure);
        requestBody["max_tokens"] = maxTokensActuallySent;
        // This OCR start log runs before the try block with the caller token, so a cancellation or
        // logging error here escapes to GenerateAsync.
        await LogVisionRequestStartAsync(options, ensure, promptPackage, settings, maxTokensActuallySent, cancellationToken);
        // The runtime instance serving this request is captured right before sending.
        // ResetFailedRuntimeAsync can then tell whether a different process is running afterward.
        options.RuntimeInstanceId = (await _llamaCppRuntimeService.GetStatusAsync()).RuntimeInstanceId;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // The request is disposed by SendAndReadCompletionResponseAsync's using, even when the
            // transfer is abandoned.
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(requestBody)
            };
            // The timer has its own source so the catch filters can separate a timeout (caller
            // token clear) from a user stop (caller token signaled).
            using var timeoutCts = new CancellationTokenSource();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            // A zero timeout cancels at once. Infinite means no timer. Other negative values throw
            // ArgumentOutOfRangeException, which lands in the general catch below.
            timeoutCts.CancelAfter(options.Timeout);

            // Started without awaiting so it can be raced against the cancellation signal.
            var transportTask = SendAndReadCompletionResponseAsync(request, linkedCts.Token);
            // Asynchronous continuations stop the awaiting code from running inline on whatever
            // thread calls Cancel, such as the timer thread or the stop command.
            var cancellationSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The static callback takes the completion source as state and captures nothing. If
            // the linked token is already canceled, Register runs the callback immediately and the
            // race ends at once.
            using (linkedCts.Token.Register(static state => ((TaskCompletionSource<bool>)state!).TrySetResult(true), cancellationSignal))
            {
                var completedTask = await Task.WhenAny(transportTask, cancellationSignal.Task);
                // Cancellation won the race. The transport task is left running with an
                // already-canceled token.
                if (completedTask != transportTask)
                {
                    // A fire-and-forget observer awaits the abandoned transfer so its exception is
                    // observed and logged. It records the caller, timeout and user signals as they
                    // stood when the transfer was abandoned.
                    _ = ObserveLateCompletionResponseAsync(
                        transportTask,
                        options.RuntimeRequestId,
                        cancellationToken.IsCancellationRequested,
                        timeoutCts.IsCancellationRequested,
                        RuntimeCancellationEvidence.Current?.UserSignaled ?? false);
                    // This exception is routed by the catch filters below according to the caller
                    // token.
                    throw new OperationCanceledException(linkedCts.Token);
                }
            }

            // The transfer has already finished here. Awaiting it rethrows its exception, for
            // example an HttpRequestException, or an OperationCanceledException if the transfer
            // saw the linked token first.
            var response = await transportTask;
            var responseText = response.ResponseText;

            stopwatch.Stop();
            // A caller stop that arrives after the body was read still wins. It throws into the
            // UserStop handler and the received body is discarded.
            cancellationToken.ThrowIfCancellationRequested();
            // A 408 from the server, or a timer that fired just after the body arrived, is treated
            // as a timeout and the body is discarded.
            if (response.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
                timeoutCts.IsCancellationRequested ||
                cancellationToken.IsCancellationRequested)
            {
                return await HandleCompletionCancellationAsync(
                    "Timeout",
                    promptPackage,
                    options,
                    settings,
                    ensure,
                    stopwatch.ElapsedMilliseconds);
            }

            // Example: a 403 with an empty body gives AuthFailed with detail "HTTP 403". A 500
            // with a body gives ProviderRequestFailed with the body text. The message is always
            // formatted with the ProviderRequestFailed kind, whatever kind the result carries.
            if (!response.IsSuccessStatusCode)
            {
                var kind = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => AiErrorKind.AuthFailed,
                    _ => AiErrorKind.ProviderRequestFailed
                };
                var detail = string.IsNullOrWhiteSpace(responseText)
                    ? $"HTTP {(int)response.StatusCode}"
                    : responseText;
                return CreateFailure(
                    kind,
                    AiErrorMessageFormatter.Format(AiErrorKind.ProviderRequestFailed, detail),
                    promptPackage,
                    settings,
                    ensure,
                    (int)stopwatch.ElapsedMilliseconds);
            }

            // Parsing can throw JsonException, which the dedicated handler below classifies.
            var result = ParseCompletionResponse(
                responseText,
                promptPackage,
                options,
                settings,
                ensure,
                (int)stopwatch.ElapsedMilliseconds,
                endpoint.AbsoluteUri,
                out var timing);
            // Completion logs use CancellationToken.None so a stop after a good reply does not
            // lose them. A logging failure still falls into the general catch.
            await LogRequestAsync(options, ensure, stopwatch.ElapsedMilliseconds, result.Success, timing.PromptTokens, timing.CompletionTokens, timing.TotalTokens, timing.PromptTokensPerSecond, timing.GenerationTokensPerSecond, CancellationToken.None);
            await LogVisionRequestCompletionAsync(options, ensure, promptPackage, settings, result, timing, (int)stopwatch.ElapsedMilliseconds,
                result.FinishReason ?? string.Empty, false, false, result.OutputLimitReached, CancellationToken.None);
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Any cancellation without a caller signal ends up here: the request timer, or a
            // cancellation raised inside the transport itself. It is recorded as a Timeout.
            stopwatch.Stop();
            await TraceRequestAsync("terminal-transition", options, cancellationToken, outcome: "Timeout");
            return await HandleCompletionCancellationAsync(
                "Timeout",
                promptPackage,
                options,
                settings,
                ensure,
                stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller token was signaled, so this is recorded as a user stop and recovery is
            // told the stop was intentional.
            stopwatch.Stop();
            await TraceRequestAsync("terminal-transition", options, cancellationToken, outcome: "UserStop");
            return await HandleCompletionCancellationAsync(
                "UserStop",
                promptPackage,
                options,
                settings,
                ensure,
                stopwatch.ElapsedMilliseconds);
        }
        catch (JsonException)
        {
            // JsonException comes from parsing a success body. Unlike the crash path below, this
            // path does not reset the runtime.
            stopwatch.Stop();
            var status = await _llamaCppRuntimeService.GetStatusAsync();
            // Passing a fresh IOException makes the crash test reduce to "vision request with
            // attachments". A malformed reply to such a request is therefore classed as a vision
            // crash even when the process is alive. An exited process gives the same class for any
            // request.
            var kind = status.State == LlamaCppRuntimeState.ProcessExited || IsVisionServerCrashCandidate(promptPackage, options, new IOException())
                ? AiErrorKind.ControlledLlamaCppVisionServerCrash
                : AiErrorKind.ProviderRequestFailed;
            var message = kind == AiErrorKind.ControlledLlamaCppVisionServerCrash
                ? CreateVisionCrashUserMessage(retryAttempted: false)
                : AiErrorMessageFormatter.Format(
                    AiErrorKind.ProviderRequestFailed,
                    "the controlled llama.cpp server returned an incomplete or malformed response.");
            // Crash results carry full vision diagnostics. Other results carry only an attachment
            // status of none or failure.
            return CreateFailure(
                kind,
                message,
                promptPackage,
                settings,
                ensure,
                (int)stopwatch.ElapsedMilliseconds,
                kind == AiErrorKind.ControlledLlamaCppVisionServerCrash
                    ? BuildVisionCrashDiagnostics(options, ensure, promptPackage, settings, status, "malformed/incomplete JSON response")
                    : $"attachmentStatus={(promptPackage.Attachments.Count == 0 ? "none" : "failure")}");
        }
        catch (Exception ex)
        {
            // Any other exception: the runtime state read here helps decide whether the server
            // crashed.
            stopwatch.Stop();
            var status = await _llamaCppRuntimeService.GetStatusAsync();
            // A crash is suspected when a vision request with attachments has an IOException or
            // SocketException anywhere in the chain. An exited process also counts, for any
            // request.
            var visionCrashCandidate = IsVisionServerCrashCandidate(promptPackage, options, ex) ||
                status.State == LlamaCppRuntimeState.ProcessExited;
            if (visionCrashCandidate)
            {
                // A retry requires all of these: the retry is enabled in settings, it has not been
                // tried yet, offload is not already forced off, and the loaded runtime still
                // offloads the projector.
                if (CanRetryVisionWithoutMmprojOffload(settings, ensure, options))
                {
                    // The failed runtime is reset first so that the reload below applies the
                    // no-offload options.
                    await ResetFailedRuntimeAsync(options, ensure, (int)stopwatch.ElapsedMilliseconds, "ControlledLlamaCppVisionServerCrash");
                    var fallbackOptions = CloneForVisionMmprojOffloadRetry(options);
                    await LogRuntimeIssueAsync("vision-server-crash-retry-no-mmproj-offload", fallbackOptions, ensure, (int)stopwatch.ElapsedMilliseconds,
                        "Vision request appears to crash the controlled llama.cpp server. NorraVio will reload the model with additional safe vision retry arguments and retry once.",
                        cancellationToken);
                    // The clone always sets IsVisionRequest, so settings are re-read and
                    // normalized from machine configuration before the retry.
                    settings = fallbackOptions.IsVisionRequest ? _machineConfiguration.Current.LlamaCppSettings.Normalize() : settings;
                    // The retry ensure uses the caller token. A stop during the reload throws out
                    // of this catch and is handled by GenerateAsync's cancellation handler.
                    var retryEnsure = await _modelRuntimeService.EnsureRuntimeReadyAsync(fallbackOptions, cancellationToken);
                    if (retryEnsure.Port > 0)
                    {
                        var retryEndpoint = BuildEndpoint(retryEnsure.Port);
                        if (!IsLocalEndpoint(retryEndpoint) && fallbackOptions.AllowOnlyLocalEndpoints)
                        {
                            return CreateFailure(AiErrorKind.SafetyBlocked, "Safety blocked: the configured AI endpoint is not local.", promptPackage, settings, retryEnsure, 0);
                        }

                        fallbackOptions.ResolvedContextSize = retryEnsure.ContextSize;
                        // The nested call's result is returned as is. Its own failures are handled
                        // inside it and no further retry happens.
                        return await SendCompletionAsync(promptPackage, fallbackOptions, settings, retryEnsure, cancellationToken);
                    }

                    // The reload failed to produce a port. The failure is logged against the retry
                    // ensure result and reported with retryAttempted set.
                    var restartStatus = await _llamaCppRuntimeService.GetStatusAsync();
                    var retryDurationMs = (int)stopwatch.ElapsedMilliseconds;
                    await LogRequestAsync(options, retryEnsure, retryDurationMs, false, promptPackage.EstimatedInputTokens, 0, promptPackage.EstimatedInputTokens, null, null, CancellationToken.None);
                    await LogVisionRequestCompletionAsync(options, retryEnsure, promptPackage, settings, null,
                        LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens), retryDurationMs,
                        "processExited", false, restartStatus.State == LlamaCppRuntimeState.ProcessExited,
                        false, CancellationToken.None);
                    await LogVisionCrashAsync(options, retryEnsure, promptPackage, settings, restartStatus, retryDurationMs, ex.Message, CancellationToken.None);
                    return CreateFailure(
                        AiErrorKind.ControlledLlamaCppVisionServerCrash,
                        CreateVisionCrashUserMessage(retryAttempted: true),
                        promptPackage,
                        settings,
                        retryEnsure,
                        retryDurationMs,
                        BuildVisionCrashDiagnostics(fallbackOptions, retryEnsure, promptPackage, settings, restartStatus, ex.Message));
                }

                // No retry is allowed here, so the crash is logged and reported directly, without
                // a runtime reset.
                await LogRequestAsync(options, ensure, (int)stopwatch.ElapsedMilliseconds, false, promptPackage.EstimatedInputTokens, 0, promptPackage.EstimatedInputTokens, null, null, CancellationToken.None);
                await LogVisionRequestCompletionAsync(options, ensure, promptPackage, settings, null,
                    LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens), (int)stopwatch.ElapsedMilliseconds,
                    status.State == LlamaCppRuntimeState.ProcessExited ? "processExited" : "serverClosedConnection",
                    ex is NotSupportedException or InvalidOperationException,
                    status.State == LlamaCppRuntimeState.ProcessExited,
                    false, CancellationToken.None);
                await LogVisionCrashAsync(options, ensure, promptPackage, settings, status, (int)stopwatch.ElapsedMilliseconds, ex.Message, CancellationToken.None);
                return CreateFailure(
                    AiErrorKind.ControlledLlamaCppVisionServerCrash,
                    CreateVisionCrashUserMessage(retryAttempted: false),
                    promptPackage,
                    settings,
                    ensure,
                    (int)stopwatch.ElapsedMilliseconds,
                    BuildVisionCrashDiagnostics(options, ensure, promptPackage, settings, status, ex.Message));
            }

            // Attachments are present but the request is not flagged as vision, and the connection
            // dropped. This is reported as a request failure without resetting the runtime.
            if (promptPackage.Attachments.Count > 0 &&
                IsConnectionClosed(ex))
            {
                await LogRequestAsync(options, ensure, (int)stopwatch.ElapsedMilliseconds, false, promptPackage.EstimatedInputTokens, 0, promptPackage.EstimatedInputTokens, null, null, CancellationToken.None);
                await LogVisionRequestCompletionAsync(options, ensure, promptPackage, settings, null,
                    LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens), (int)stopwatch.ElapsedMilliseconds,
                    "serverClosedConnection", false, false, false, CancellationToken.None);
                return CreateFailure(
                    AiErrorKind.ProviderRequestFailed,
                    AiErrorMessageFormatter.Format(
                        AiErrorKind.ProviderRequestFailed,
                        "the controlled llama.cpp server closed the connection while processing the image."),
                    promptPackage,
                    settings,
                    ensure,
                    (int)stopwatch.ElapsedMilliseconds,
                    $"providerExceptionType={ex.GetType().FullName ?? ex.GetType().Name}; providerExceptionMessage={TrimForDiagnostics(ex.Message)}; attachmentStatus=serverClosedConnection");
            }

            // These exception types reset the runtime and surface their raw message as
            // ServerNotReachable. FileNotFoundException and DirectoryNotFoundException derive from
            // IOException, so for a vision request with attachments the crash branch above catches
            // them first.
            if (ex is InvalidOperationException or FileNotFoundException or DirectoryNotFoundException or ArgumentException)
            {
                await ResetFailedRuntimeAsync(options, ensure, (int)stopwatch.ElapsedMilliseconds, ex.GetType().Name);
                return CreateFailure(
                    AiErrorKind.ServerNotReachable,
                    ex.Message,
                    promptPackage,
                    settings,
                    ensure,
                    (int)stopwatch.ElapsedMilliseconds);
            }

            // Everything else, for example HttpRequestException, is treated as a terminal
            // transport failure, with the exception type name as the classification.
            return await HandleTerminalTransportFailureAsync(promptPackage, options, settings, ensure, (int)stopwatch.ElapsedMilliseconds, ex.GetType().Name);
        }
    }

    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the body read below also observes the
    /// token. ConfigureAwait(false) avoids resuming on the UI context. The whole body is read into
    /// one string with no size cap.
    /// </summary>
    private async Task<CompletionHttpResponse> SendAndReadCompletionResponseAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using (request)
        using (var response = await _httpClient.SendAsync(
                   request,
                   HttpCompletionOption.ResponseHeadersRead,
                   cancellationToken)
               .ConfigureAwait(false))
        {
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new CompletionHttpResponse(response.StatusCode, response.IsSuccessStatusCode, responseText);
        }
    }

    /// <summary>
    /// Runs unawaited after a cancellation won the race. It always logs whether the transfer later
    /// finished or failed, and never rethrows, so no unobserved task exception is left behind.
    /// </summary>
    private static async Task ObserveLateCompletionResponseAsync(
        Task<CompletionHttpResponse> transportTask,
        string requestId,
        bool callerSignaled,
        bool timeoutSignaled,
        bool userSignaled)
    {
        try
        {
            await transportTask.ConfigureAwait(false);
            LlamaRuntimeDiagnostics.Write("transport-late-completion", new { requestId, callerSignaled, timeoutSignaled, userSignaled, transportObserved = true });
        }
        catch (Exception ex)
        {
            LlamaRuntimeDiagnostics.Write("transport-abort-observed", new { requestId, callerSignaled, timeoutSignaled, userSignaled, transportObserved = true, exceptionChain = LlamaRuntimeDiagnostics.ExceptionChain(ex) });
        }
    }

    /// <summary>
    /// Resets the runtime, publishes a Failed phase, and returns ServerNotReachable. The user
    /// message states either that the runtime was reset or that it could not be restarted,
    /// depending on whether recovery was confirmed.
    /// </summary>
    private async Task<AiTaskResult> HandleTerminalTransportFailureAsync(PromptPackage promptPackage, AiProviderOptions options,
        LlamaCppSettings settings, ModelRuntimeEnsureResult ensure, int durationMs, string reason)
    {
        var reset = await ResetFailedRuntimeAsync(options, ensure, durationMs, reason);
        PublishStatus(AiRuntimePhase.Failed, options, ensure, settings, reset.Message, durationMs);
        return CreateFailure(AiErrorKind.ServerNotReachable, reset.Message, promptPackage, settings, ensure, durationMs,
            $"classification={reason}; reference={options.RuntimeRequestId}; {reset.Diagnostics}");
    }

    /// <summary>
    /// The source is either "Timeout" or "UserStop". Recovery runs first, then logging and status
    /// publication, and finally a canceled result is built. If recovery was not confirmed, the
    /// result becomes a non-canceled ServerNotReachable failure.
    /// </summary>
    private async Task<AiTaskResult> HandleCompletionCancellationAsync(
        string source,
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        long elapsedMilliseconds)
    {
        var recovery = await ResetFailedRuntimeAsync(
            options,
            ensure,
            (int)elapsedMilliseconds,
            source,
            intentionalUserStop: source == "UserStop");
        // LogRequestAsync reads RuntimePhase from options before PublishStatus below updates it,
        // so this log carries the phase set earlier.
        await LogRequestAsync(options, ensure, elapsedMilliseconds, false, promptPackage.EstimatedInputTokens, 0, promptPackage.EstimatedInputTokens, null, null, CancellationToken.None);
        await LogVisionRequestCompletionAsync(options, ensure, promptPackage, settings, null,
            LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens), (int)elapsedMilliseconds,
            source, false, false, false, CancellationToken.None);
        await LogRuntimeIssueAsync(source == "Timeout" ? "timeout" : "canceled", options, ensure, (int)elapsedMilliseconds,
            source == "Timeout" ? "llama.cpp request timed out." : "Generation was canceled.",
            CancellationToken.None);
        // Example: with a 90.2 s timeout the message reads "Timeout after 91s.", because seconds
        // are rounded up.
        PublishStatus(
            source == "Timeout" ? AiRuntimePhase.Timeout : AiRuntimePhase.Stopped,
            options,
            ensure,
            settings,
            source == "Timeout" ? $"Timeout after {(int)Math.Ceiling(options.Timeout.TotalSeconds)}s." : "Generation was canceled.",
            (int)elapsedMilliseconds);
        var result = CreateCanceledResult(
            promptPackage,
            options,
            settings,
            source,
            source == "Timeout" ? "llama.cpp request timed out." : "Generation was canceled.",
            ensure,
            (int)elapsedMilliseconds);
        // Confirmation is read from the diagnostics text. ResetFailedRuntimeAsync writes
        // bool.ToString(), giving "False", and the ordinal match is case-sensitive.
        if (recovery.Diagnostics.Contains("recoveryConfirmed=False", StringComparison.Ordinal))
        {
            result.ErrorMessage = recovery.Message;
            result.ErrorKind = AiErrorKind.ServerNotReachable;
            result.IsCanceled = false;
        }
        return result;
    }

    /// <summary>
    /// Reads status, records a decision, and asks the runtime service to recover only a process it
    /// owns. An unowned process is left alone and counts as recovered. A second status read decides
    /// whether recovery is confirmed. Returns a user message and a diagnostics string.
    /// </summary>
    private async Task<(string Message, string Diagnostics)> ResetFailedRuntimeAsync(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        int durationMs,
        string reason,
        bool intentionalUserStop = false)
    {
        var before = await _llamaCppRuntimeService.GetStatusAsync();
        // Prefers the live port and falls back to the port from the ensure result when the status
        // reports none.
        var port = RuntimePortOwnership.Describe(before.Port > 0 ? before.Port : ensure.Port);
        var diagnostics = $"reference={options.RuntimeRequestId}; reason={reason}; state={before.State}; owned={before.IsOwnedProcess}; pid={before.ProcessId ?? ensure.ProcessId}; exitCode={before.ExitCode}; port={before.Port}; portOwnership={port}; health={before.HealthCheckResult}; device={before.DeviceId}; backend={before.DeviceBackend}; runtime={before.ExecutablePath}";
        LlamaRuntimeDiagnostics.Write("recovery-decision", new
        {
            requestId = options.RuntimeRequestId,
            reason,
            intentionalUserStop,
            runtimeInstanceId = before.RuntimeInstanceId,
            expectedRuntimeInstanceId = options.RuntimeInstanceId,
            processId = before.ProcessId,
            processStartTimeUtcTicks = before.ProcessStartTimeUtcTicks,
            executablePath = before.ExecutablePath,
            exitCode = before.ExitCode,
            state = before.State.ToString(),
            health = before.HealthCheckResult,
            portOwnership = port,
            decision = before.IsOwnedProcess ? "taint-and-recover-owned" : "preserve-unowned"
        });
        await LogRecoverySafelyAsync("generation runtime recovery", options, ensure, durationMs, diagnostics);
        // For an unowned process nothing is touched and recovery starts as true. For an owned
        // process it stays false unless RecoverGenerationAsync returns true.
        var recovered = !before.IsOwnedProcess;
        if (before.IsOwnedProcess)
        {
            try
            {
                recovered = await _llamaCppRuntimeService.RecoverGenerationAsync(
                    options.RuntimeRequestId,
                    reason,
                    intentionalUserStop,
                    options.RuntimeInstanceId);
            }
            catch (Exception cleanupException)
            {
                // A recovery exception leaves recovered false and is recorded by type name only,
                // so this method still returns normally.
                diagnostics += "; cleanupException=" + cleanupException.GetType().Name;
            }
        }

        var after = await _llamaCppRuntimeService.GetStatusAsync();
        // Continuity is broken when a different instance is now Ready or Busy. This check needs a
        // recorded instance id, so on the pre-transport path, where the id is empty, it never
        // applies.
        var continuityBroken = !string.IsNullOrEmpty(options.RuntimeInstanceId) && after.RuntimeInstanceId != options.RuntimeInstanceId && after.State is LlamaCppRuntimeState.Ready or LlamaCppRuntimeState.Busy;
        // Example: a user stop where recovery returned true and the same owned instance is Ready
        // gives a confirmed reset. A timeout with the same owned instance still running does not,
        // because only the user-stop case accepts an unchanged owned process.
        var reset = recovered && (!after.IsOwnedProcess || continuityBroken || (intentionalUserStop && after.State == LlamaCppRuntimeState.Ready));
        diagnostics += $"; recoveryConfirmed={reset}; resultingState={after.State}";
        LlamaRuntimeDiagnostics.Write("recovery-completed", new
        {
            requestId = options.RuntimeRequestId,
            recoveryConfirmed = reset,
            state = after.State.ToString(),
            processId = after.ProcessId,
            portOwnership = RuntimePortOwnership.Describe(before.Port)
        });
        await LogRecoverySafelyAsync("generation runtime recovery completed", options, ensure, durationMs, diagnostics);
        // The reference is the first 8 characters of the request id. The text changes depending on
        // whether the reset was confirmed.
        return (reset
            ? "The eldeNor connection was interrupted. NorraVio reset the AI runtime. Please try the generation again. Reference: " + options.RuntimeRequestId[..8] + "."
            : "NorraVio could not restart the eldeNor runtime. Reference: " + options.RuntimeRequestId[..8] + ".", diagnostics);
    }

    /// <summary>
    /// Swallows every logging failure so recovery never fails because of logging.
    /// </summary>
    private async Task LogRecoverySafelyAsync(string stage, AiProviderOptions options, ModelRuntimeEnsureResult ensure, int durationMs, string diagnostics)
    {
        try
        {
            await LogRuntimeIssueAsync(stage, options, ensure, durationMs, diagnostics, CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Fields prefer the ensure result and fall back to options or settings. For Failed, Timeout
    /// and Stopped phases, LastIssue is the message itself. Otherwise it is the first non-blank
    /// warning. The phase and elapsed time are also written back onto options for later request
    /// logs.
    /// </summary>
    private void PublishStatus(AiRuntimePhase phase, AiProviderOptions options, ModelRuntimeEnsureResult ensure, LlamaCppSettings settings, string message, int durationMs = 0, double? tokensPerSecond = null)
    {
        var performanceWarning = BuildPerformanceTestWarning(options, ensure);
        _statusService.Publish(new AiRuntimeStatusUpdate
        {
            ProviderName = "llama.cpp",
            Phase = phase,
            Message = message,
            TaskKind = options.TaskKind,
            RequestedModelTier = options.RequestedModelTier,
            ModelTier = ensure?.ModelTier ?? options.ResolvedModelTier,
            ModelPath = ensure?.ModelPath ?? ResolveModelPath(settings, options.ResolvedModelTier),
            ModelFileName = Path.GetFileName(ensure?.ModelPath ?? ResolveModelPath(settings, options.ResolvedModelTier)),
            ContextSize = ensure?.ContextSize ?? options.ResolvedContextSize,
            Port = ensure?.Port is > 0 ? ensure.Port : settings.Port,
            ProcessId = ensure?.ProcessId,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            DurationMs = durationMs,
            TokensPerSecond = tokensPerSecond,
            RuntimeState = ensure?.State,
            RoutingReason = options.ModelRoutingReason,
            FallbackUsed = (ensure?.FallbackUsed ?? options.ModelRoutingFallbackUsed) || (ensure?.DeviceFallbackUsed ?? false),
            FallbackReason = FirstNonEmpty(ensure?.DeviceFallbackReason, ensure?.FallbackReason, options.ModelRoutingFallbackReason) ?? string.Empty,
            LastIssue = phase is AiRuntimePhase.Failed or AiRuntimePhase.Timeout or AiRuntimePhase.Stopped
                ? message
                : FirstNonEmpty(ensure?.DeviceFallbackReason, performanceWarning, options.ContextWindowWarning, options.PerformanceRoutingSuppressedReason) ?? string.Empty,
            DeviceId = ensure?.DeviceId ?? settings.SelectedDeviceId,
            DeviceBackend = ensure?.DeviceBackend ?? string.Empty,
            DeviceName = ensure?.DeviceName ?? string.Empty,
            DeviceWarning = ensure?.DeviceFallbackReason ?? string.Empty
        });
        options.RuntimePhase = phase.ToString();
        options.RuntimeOperationElapsedMs = durationMs;
    }

    /// <summary>
    /// Stamps the ensure result's tier, model file, port and device onto a runtime issue record.
    /// Device fallback reasons take precedence over model fallback reasons.
    /// </summary>
    private Task LogRuntimeIssueAsync(string eventType, AiProviderOptions options, ModelRuntimeEnsureResult ensure, int durationMs, string issue, CancellationToken cancellationToken)
        => _loggingService.LogRuntimeIssueAsync(new AiRuntimeIssueLogMetadata
        {
            Provider = ProviderName,
            EventType = eventType,
            RequestedModelTier = options.RequestedModelTier,
            ModelTier = ensure.ModelTier,
            ModelFileName = string.IsNullOrWhiteSpace(ensure.ModelPath) ? string.Empty : Path.GetFileName(ensure.ModelPath),
            ContextSize = ensure.ContextSize,
            Port = ensure.Port,
            ProcessId = ensure.ProcessId,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            DurationMs = durationMs,
            RuntimeStatus = ensure.State.ToString(),
            FallbackReason = FirstNonEmpty(ensure.DeviceFallbackReason, ensure.FallbackReason) ?? string.Empty,
            LastIssueSummary = issue,
            OcrRequestId = options.OcrDiagnosticRequestId,
            DeviceId = ensure.DeviceId,
            DeviceBackend = ensure.DeviceBackend,
            DeviceName = ensure.DeviceName
        }, cancellationToken);

    /// <summary>
    /// Example: an Auto request routed to the Performance tier with a routing reason gives "Ready:
    /// Performance / file.gguf. reason". Any other combination omits the reason.
    /// </summary>
    private static string BuildReadyMessage(AiProviderOptions options, ModelRuntimeEnsureResult ensure)
    {
        var fileName = Path.GetFileName(ensure.ModelPath);
        if (ensure.ModelTier == ModelTier.Performance &&
            options.RequestedModelTier == ModelTier.Auto &&
            !string.IsNullOrWhiteSpace(options.ModelRoutingReason))
        {
            return $"Ready: {ensure.ModelTier} / {fileName}. {options.ModelRoutingReason}";
        }

        return $"Ready: {ensure.ModelTier} / {fileName}";
    }

    /// <summary>
    /// Gives a warning only for reasoning-test tasks on the Performance tier whose file name
    /// carries the 12B marker in one of three spellings. Otherwise it returns an empty string.
    /// </summary>
    private static string BuildPerformanceTestWarning(AiProviderOptions options, ModelRuntimeEnsureResult ensure)
    {
        if (ensure?.ModelTier != ModelTier.Performance || options.TaskKind != AiTaskKind.ReasoningTest)
        {
            return string.Empty;
        }

        var fileName = Path.GetFileName(ensure.ModelPath);
        if (fileName.Contains("12B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("12-B", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("12_B", StringComparison.OrdinalIgnoreCase))
        {
            return "Performance model loaded for this task. If testing E4B speed, set Performance model empty or to the same E4B GGUF.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Auto and any other tier without its own path fall back to the default model path.
    /// </summary>
    private static string ResolveModelPath(LlamaCppSettings settings, ModelTier tier)
        => tier switch
        {
            ModelTier.Light => settings.LightModelPath,
            ModelTier.Performance => settings.PerformanceModelPath,
            _ => settings.DefaultModelPath
        };

    /// <summary>
    /// Expects a non-empty "choices" array whose first entry has a non-blank message.content. Token
    /// counts fall back to estimates when "usage" is missing. Timing is always assigned, with empty
    /// metadata on each failure path.
    /// </summary>
    private AiTaskResult ParseCompletionResponse(
        string responseText,
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        int durationMs,
        string endpoint,
        out LlamaCppTimingMetadata timing)
    {
        using var document = JsonDocument.Parse(responseText);
        var root = document.RootElement;
        if (!root.TryGetProperty("choices", out var choices) ||
            choices.ValueKind != JsonValueKind.Array ||
            choices.GetArrayLength() == 0)
        {
            timing = LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens);
            return CreateFailure(
                AiErrorKind.InvalidResponse,
                AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse),
                promptPackage,
                settings,
                ensure,
                durationMs,
                $"endpoint={endpoint}; choices=missing");
        }

        var firstChoice = choices[0];
        // The finish reason is read before the content check but is only used on the success path.
        var finishReason = TryGetString(firstChoice, "finish_reason") ?? string.Empty;
        if (!firstChoice.TryGetProperty("message", out var message) ||
            string.IsNullOrWhiteSpace(TryGetString(message, "content")))
        {
            timing = LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens);
            return CreateFailure(
                AiErrorKind.InvalidResponse,
                AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse),
                promptPackage,
                settings,
                ensure,
                durationMs,
                $"endpoint={endpoint}; message.content=missing");
        }

        // The check above guarantees non-blank content, so the null-forgiving operator holds here.
        var outputText = TryGetString(message, "content")!.Trim();
        // The student feedback policy keeps only the final answer. If that leaves nothing, the
        // request fails as InvalidResponse.
        if (StudentFeedbackReasoningPolicy.Applies(options))
        {
            outputText = StudentFeedbackReasoningPolicy.FinalOnly(outputText);
            if (string.IsNullOrWhiteSpace(outputText))
            {
                timing = LlamaCppTimingMetadata.Empty(promptPackage.EstimatedInputTokens);
                return CreateFailure(
                    AiErrorKind.InvalidResponse,
                    "The model did not return a separate final feedback response.",
                    promptPackage,
                    settings,
                    ensure,
                    durationMs,
                    "finalContentUnavailable" + StudentFeedbackReasoningPolicy.Diagnostics(options));
            }
        }

        root = document.RootElement;
        // A missing "usage" yields a default element whose kind is Undefined, so each lookup below
        // returns null and its fallback applies.
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
        var promptTokens = TryGetInt(usage, "prompt_tokens") ?? promptPackage.EstimatedInputTokens;
        // Without usage, tokens are estimated at 4 characters each with a minimum of 1. For
        // example, 10 characters give 2 and 3 characters give 1.
        var completionTokens = TryGetInt(usage, "completion_tokens") ?? Math.Max(1, outputText.Length / 4);
        var totalTokens = TryGetInt(usage, "total_tokens") ?? promptTokens + completionTokens;
        // The limit counts as reached when the finish reason mentions length, limit or max, or
        // when completion tokens are within 8 of MaxTokens. For example, MaxTokens 512 gives a
        // threshold of 504, and MaxTokens 5 gives Max(1, -3) = 1. This uses the configured limit,
        // not the value actually sent.
        var outputLimitReached = IsMaxTokenFinishReason(finishReason) ||
                                 (options.MaxTokens > 0 && completionTokens >= Math.Max(1, options.MaxTokens - 8));
        var promptTokensPerSecond = TryGetDouble(root, "prompt_per_second") ??
                                    TryGetDouble(root, "timings", "prompt_per_second") ??
                                    TryGetDouble(root, "timings", "prompt_per_second");
        // Generation speed is read from the first of three fields present, top-level ones before
        // the nested timings object.
        var tokensPerSecond = TryGetDouble(root, "tokens_per_second") ??
                              TryGetDouble(root, "predicted_per_second") ??
                              TryGetDouble(root, "timings", "predicted_per_second");
        timing = new LlamaCppTimingMetadata(promptTokens, completionTokens, totalTokens, promptTokensPerSecond, tokensPerSecond);

        // On success, TimeoutSeconds is 0 and the debug text records the finish reason and the
        // truncation flags.
        return new AiTaskResult
        {
            Success = true,
            OutputText = outputText,
            ErrorKind = AiErrorKind.None,
            PromptTokenEstimate = promptTokens,
            OutputTokenEstimate = completionTokens,
            ProviderName = ProviderName,
            ModelName = Path.GetFileName(ensure.ModelPath),
            ProviderDebugDetails = BuildProviderDebugDetails(settings, ensure, durationMs, endpoint, promptTokens, completionTokens, totalTokens, promptTokensPerSecond, tokensPerSecond, "success") +
                                   BuildVisionContextDebugDetails(options, ensure) +
                                   $"; finishReason={finishReason}; LlamaCppMaxOutputTokens={options.MaxTokens}; OutputLimitReached={outputLimitReached}; OutputTruncatedByMaxTokens={outputLimitReached}; OcrOutputTruncated={outputLimitReached}; OcrDiagnosticRequestId={options.OcrDiagnosticRequestId}; OcrDiagnosticLogFile=ai-ocr-diagnostics.log; OcrDiagnosticLogPath={options.OcrDiagnosticLogPath}" +
                                   BuildAttachmentDebugDetails(promptPackage, "attachmentStatus=sent") +
                                   StudentFeedbackReasoningPolicy.Diagnostics(options),
            RequestDurationMs = durationMs,
            TimeoutSeconds = 0,
            RetryAttempted = false,
            FinishReason = finishReason,
            OutputLimitReached = outputLimitReached,
            OutputTruncatedByMaxTokens = outputLimitReached,
            CancellationTokenCanceled = false
        };
    }

    /// <summary>
    /// Failure results carry the estimated prompt tokens and zero output. SafetyBlocked failures
    /// mark attachments as blocked; every other failure marks them as failure.
    /// </summary>
    private AiTaskResult CreateFailure(
        AiErrorKind errorKind,
        string message,
        PromptPackage promptPackage,
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        int durationMs,
        string? requestDiagnostics = null)
        => new()
        {
            Success = false,
            ErrorKind = errorKind,
            ErrorMessage = message,
            PromptTokenEstimate = promptPackage.EstimatedInputTokens,
            ProviderName = ProviderName,
            ModelName = string.IsNullOrWhiteSpace(ensure.ModelPath) ? string.Empty : Path.GetFileName(ensure.ModelPath),
            ProviderDebugDetails = BuildProviderDebugDetails(settings, ensure, durationMs, requestDiagnostics, 0, 0, 0, null, null, "failure") +
                                   BuildAttachmentDebugDetails(promptPackage, errorKind == AiErrorKind.SafetyBlocked ? "attachmentStatus=blocked" : "attachmentStatus=failure"),
            RequestDurationMs = durationMs
        };

    /// <summary>
    /// Any source other than "UserStop" (compared case-insensitively) is reported as a Timeout.
    /// Only user stops set IsCanceled and CancellationTokenCanceled.
    /// </summary>
    private AiTaskResult CreateCanceledResult(
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        string source,
        string message,
        ModelRuntimeEnsureResult? ensure = null,
        int durationMs = 0)
    {
        // Without an ensure result, diagnostics fall back to the Default tier path, default
        // context size and configured port.
        ensure ??= new ModelRuntimeEnsureResult
        {
            ModelTier = ModelTier.Default,
            ModelPath = settings.DefaultModelPath,
            ContextSize = settings.DefaultContextSize,
            Port = settings.Port
        };
        var userStopped = string.Equals(source, "UserStop", StringComparison.OrdinalIgnoreCase);
        return new AiTaskResult
        {
            Success = false,
            ErrorKind = userStopped ? AiErrorKind.UserStopped : AiErrorKind.Timeout,
            ErrorMessage = userStopped
                ? "Generation was canceled."
                : $"The controlled llama.cpp request timed out after {(int)Math.Ceiling(options.Timeout.TotalSeconds)} seconds.",
            PromptTokenEstimate = promptPackage.EstimatedInputTokens,
            ProviderName = ProviderName,
            ModelName = string.IsNullOrWhiteSpace(ensure.ModelPath) ? string.Empty : Path.GetFileName(ensure.ModelPath),
            ProviderDebugDetails = BuildProviderDebugDetails(settings, ensure, durationMs, message, 0, 0, 0, null, null, "canceled:" + source) +
                                   $"; AiRequestCanceled=true; AiCancellationSource={source}; AiProviderCancellationHandledAt=ControlledLlamaCppProvider; OcrDiagnosticRequestId={options.OcrDiagnosticRequestId}; OcrDiagnosticLogFile=ai-ocr-diagnostics.log; OcrDiagnosticLogPath={options.OcrDiagnosticLogPath}" +
                                   BuildAttachmentDebugDetails(promptPackage, "attachmentStatus=canceled"),
            RequestDurationMs = durationMs,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            CancellationTokenCanceled = userStopped,
            IsCanceled = userStopped,
            AiRequestCanceled = true,
            AiCancellationExceptionType = source,
            AiCancellationSource = source
        };
    }

    /// <summary>
    /// Produces semicolon-separated key=value text. ProjectorMatchVerified is fixed to false here.
    /// A null requestDiagnostics leaves an empty slot between separators.
    /// </summary>
    private static string BuildProviderDebugDetails(
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        int durationMs,
        string? requestDiagnostics,
        int promptTokens,
        int completionTokens,
        int totalTokens,
        double? promptTokensPerSecond,
        double? tokensPerSecond,
        string status)
    {
        var details = new StringBuilder();
        details.Append(
            $"Provider=ControlledLlamaCppServer; " +
            $"RequestedModelTier={ensure.RequestedModelTier}; " +
            $"ResolvedModelTier={ensure.ModelTier}; " +
            $"ModelRoutingFallbackUsed={ensure.FallbackUsed}; " +
            $"ModelRoutingFallbackReason={ensure.FallbackReason}; " +
            $"RuntimeModelSwitchOccurred={ensure.ModelSwitchOccurred}; " +
            $"RuntimeModelAlreadyReady={ensure.ModelAlreadyReady}; " +
            $"ContextReloadOccurred={ensure.ContextReloadOccurred}; " +
            $"PreviousContextSize={ensure.PreviousContextSize}; " +
            $"NewContextSize={ensure.NewContextSize}; " +
            $"ModelPathUnchanged={ensure.ModelPathUnchanged}; " +
            $"CurrentModelFilename={Path.GetFileName(ensure.ModelPath)}; " +
            $"CurrentModelPath={ensure.ModelPath}; " +
            $"CurrentContextSize={ensure.ContextSize}; " +
            $"ProjectorConfigured={HasValidMmproj(settings)}; " +
            $"ProjectorFileName={Path.GetFileName(settings.MmprojPath)}; " +
            $"ProjectorMatchVerified=false; " +
            $"LlamaCppMmprojActive={!string.IsNullOrWhiteSpace(ensure.MmprojPath)}; " +
            $"LlamaCppNoMmprojOffload={ensure.MmprojOffloadDisabled}; " +
            $"LlamaCppExecutablePath={settings.ExecutablePath}; " +
            $"LlamaCppModelPath={ensure.ModelPath}; " +
            $"LlamaCppModelTier={ensure.ModelTier}; " +
            $"LlamaCppContextSize={ensure.ContextSize}; " +
            $"LlamaCppPort={ensure.Port}; " +
            $"LlamaCppProcessId={ensure.ProcessId?.ToString() ?? string.Empty}; " +
            $"LlamaCppRuntimeStatus={ensure.State}; " +
            $"LlamaCppDeviceBackend={ensure.DeviceBackend}; " +
            $"LlamaCppDeviceId={ensure.DeviceId}; " +
            $"LlamaCppDeviceName={ensure.DeviceName}; " +
            $"LlamaCppDeviceFallbackUsed={ensure.DeviceFallbackUsed}; " +
            $"LlamaCppDeviceFallbackReason={ensure.DeviceFallbackReason}; " +
            $"LlamaCppFlashAttentionDisabledForRetry={ensure.FlashAttentionDisabledForRetry}; " +
            $"LlamaCppModelLoadDurationMs={ensure.LoadDurationMs}; " +
            $"LlamaCppHealthCheckResult={ensure.HealthCheckResult}; " +
            $"LlamaCppRequestDurationMs={durationMs}; " +
            $"LlamaCppPromptTokens={promptTokens}; " +
            $"LlamaCppCompletionTokens={completionTokens}; " +
            $"LlamaCppTotalTokens={totalTokens}; " +
            $"status={status}; " +
            $"{requestDiagnostics}; " +
            "promptsLogged=false; studentTextLogged=false; compareRuntimeRequiresCompletionTokenCount=true");
        // Rates are appended only when known, with up to two decimals in the current culture, so
        // the decimal separator follows the system locale.
        if (promptTokensPerSecond.HasValue)
        {
            details.Append($"; LlamaCppPromptTokensPerSecond={promptTokensPerSecond.Value:0.##}");
        }

        if (tokensPerSecond.HasValue)
        {
            details.Append($"; LlamaCppTokensPerSecond={tokensPerSecond.Value:0.##}");
        }

        return details.ToString();
    }
    /// <summary>
    /// Writes an OCR diagnostic line for vision requests only. It logs the max_tokens actually
    /// sent, under three names, along with the projector pairing check. Image dimensions are
    /// written as fixed unknown or not-read placeholders.
    /// </summary>
    private async Task LogVisionRequestStartAsync(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        PromptPackage promptPackage,
        LlamaCppSettings settings,
        int maxTokensActuallySent,
        CancellationToken cancellationToken)
    {
        if (!options.IsVisionRequest)
        {
            return;
        }

        var projectorVerification = VerifyVisionProjectorPairing(settings);
        var details = new StringBuilder();
        details.Append("ocr-request-start");
        details.Append($"; requestId={options.OcrDiagnosticRequestId}");
        details.Append("; logFile=ai-ocr-diagnostics.log");
        details.Append($"; logPath={options.OcrDiagnosticLogPath}");
        details.Append($"; requestStartUtc={DateTimeOffset.UtcNow:O}");
        details.Append($"; taskKind={options.TaskKind}");
        details.Append($"; visionKind={options.VisionKind}");
        details.Append($"; visionDetailMode={options.VisionDetailLevel}");
        details.Append($"; modelFileName={Path.GetFileName(ensure.ModelPath)}");
        details.Append($"; modelPath={ensure.ModelPath}");
        details.Append($"; mmprojFileName={Path.GetFileName(settings.MmprojPath)}");
        details.Append($"; mmprojPath={settings.MmprojPath}");
        details.Append($"; ProjectorConfigured={HasValidMmproj(settings)}");
        details.Append($"; ProjectorMatchVerified={projectorVerification.Verified}");
        details.Append($"; ProjectorVerificationReason={projectorVerification.Reason}");
        details.Append($"; LlamaCppMmprojActive={!string.IsNullOrWhiteSpace(ensure.MmprojPath)}");
        details.Append($"; LlamaCppNoMmprojOffload={ensure.MmprojOffloadDisabled}");
        // The original vision request's context is reported when it is positive; otherwise the
        // general requested context is used.
        details.Append($"; requestedContext={(options.VisionOriginalRequestedContextSize > 0 ? options.VisionOriginalRequestedContextSize : options.RequestedContextSize)}");
        details.Append($"; resolvedContext={ensure.ContextSize}");
        details.Append($"; n_ctx={ensure.ContextSize}");
        details.Append($"; maxOutputTokens={maxTokensActuallySent}");
        details.Append($"; max_tokens={maxTokensActuallySent}");
        details.Append($"; n_predict={maxTokensActuallySent}");
        details.Append($"; temperature={options.Temperature:0.###}");
        details.Append("; top_p=default; top_k=default; repeatPenalty=default; stopSequences=default");
        details.Append($"; deviceBackend={ensure.DeviceBackend}");
        details.Append($"; deviceId={ensure.DeviceId}");
        details.Append($"; deviceName={ensure.DeviceName}");
        details.Append($"; gpuOffloadMode={ResolveGpuOffloadMode(settings, ensure)}");
        // A negative layer count is reported as auto.
        details.Append($"; n_gpu_layers={(settings.GpuLayers >= 0 ? settings.GpuLayers.ToString(CultureInfo.InvariantCulture) : "auto")}");
        // Only exact whitespace-separated tokens count, so a value such as "--fit=on" is not
        // detected.
        details.Append($"; fitActive={ArgumentEnabled(settings.ExtraArguments, "--fit")}");
        details.Append($"; noWarmupActive={ArgumentEnabled(settings.ExtraArguments, "--no-warmup")}");
        details.Append(
            $"; imageMinTokens={ensure.VisionImageMinTokens}" +
            $"; imageMaxTokens={ensure.VisionImageMaxTokens}" +
            $"; imageTokenArgs=--image-min-tokens {ensure.VisionImageMinTokens} --image-max-tokens {ensure.VisionImageMaxTokens}" +
            $"; batchSize={ensure.VisionBatchSize}" +
            $"; ubatchSize={ensure.VisionUBatchSize}" +
            $"; imageAttachmentCount={promptPackage.Attachments.Count}");
        AppendAttachmentDiagnostics(details, promptPackage);
        details.Append(
            "; originalImageWidth=unknown" +
            "; originalImageHeight=unknown" +
            "; processedImageWidth=unknown" +
            "; processedImageHeight=unknown" +
            "; imageResized=unknown" +
            "; imageScaleFactor=unknown" +
            "; compressionFormat=source" +
            "; exifOrientation=not-read" +
            "; dpi=not-read" +
            "; promptsLogged=false; rawTranscriptLogged=false; base64Logged=false; studentDataLogged=false");
        // Uses the caller token, unlike the completion log.
        await _loggingService.LogOcrDiagnosticAsync(details.ToString(), cancellationToken);
    }

    /// <summary>
    /// Writes the matching OCR completion line for vision requests, then clears the active OCR
    /// request on the runtime service. Text requests return early and leave that marker untouched.
    /// </summary>
    private async Task LogVisionRequestCompletionAsync(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        PromptPackage promptPackage,
        LlamaCppSettings settings,
        AiTaskResult? result,
        LlamaCppTimingMetadata timing,
        int durationMs,
        string finishReason,
        bool serverClosedConnection,
        bool processExited,
        bool outputLimitReached,
        CancellationToken cancellationToken)
    {
        if (!options.IsVisionRequest)
        {
            return;
        }

        var status = await _llamaCppRuntimeService.GetStatusAsync();
        var generatedTextCharCount = result?.OutputText?.Length ?? 0;
        var projectorVerification = VerifyVisionProjectorPairing(settings);
        var details = new StringBuilder();
        details.Append("ocr-request-complete");
        details.Append($"; requestId={options.OcrDiagnosticRequestId}");
        details.Append("; logFile=ai-ocr-diagnostics.log");
        details.Append($"; logPath={options.OcrDiagnosticLogPath}");
        details.Append($"; requestCompletedUtc={DateTimeOffset.UtcNow:O}");
        details.Append($"; success={result?.Success ?? false}");
        details.Append($"; finishReason={finishReason}");
        details.Append($"; visionDetailMode={options.VisionDetailLevel}");
        details.Append($"; resolvedContext={ensure.ContextSize}");
        details.Append($"; maxOutputTokens={options.MaxTokens}");
        details.Append($"; imageMinTokens={ensure.VisionImageMinTokens}");
        details.Append($"; imageMaxTokens={ensure.VisionImageMaxTokens}");
        details.Append($"; deviceBackend={ensure.DeviceBackend}");
        details.Append($"; deviceId={ensure.DeviceId}");
        details.Append($"; deviceName={ensure.DeviceName}");
        details.Append($"; ProjectorMatchVerified={projectorVerification.Verified}");
        details.Append($"; ProjectorVerificationReason={projectorVerification.Reason}");
        details.Append($"; generatedTextCharCount={generatedTextCharCount}");
        // The token estimate is characters divided by 4, rounded down; for example, 10 characters
        // give 2.
        details.Append($"; estimatedGeneratedTextTokenCount={Math.Max(0, generatedTextCharCount / 4)}");
        details.Append($"; actualCompletionTokenCount={timing.CompletionTokens}");
        details.Append($"; promptTokenCount={timing.PromptTokens}");
        details.Append($"; totalTokenCount={timing.TotalTokens}");
        details.Append($"; durationMs={durationMs}");
        details.Append($"; serverClosedConnectionWhileGenerating={serverClosedConnection}");
        // An exited process is reported when either the caller's flag or the current status says
        // so.
        details.Append($"; processExited={processExited || status.State == LlamaCppRuntimeState.ProcessExited}");
        details.Append($"; exitCode={status.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
        details.Append($"; fallbackHappened={ensure.FallbackUsed || ensure.DeviceFallbackUsed}");
        details.Append("; fallbackSourceDevice=unknown");
        details.Append($"; fallbackTargetDevice={ensure.DeviceId}");
        details.Append($"; lastStdoutLines={TrimForDiagnostics(status.LastStdoutLines)}");
        details.Append($"; lastStderrLines={TrimForDiagnostics(status.LastStderrLines)}");
        details.Append($"; outputLimitReached={outputLimitReached}");
        details.Append($"; truncated={outputLimitReached}");
        details.Append("; promptsLogged=false; rawTranscriptLogged=false; base64Logged=false; studentDataLogged=false");
        await _loggingService.LogOcrDiagnosticAsync(details.ToString(), cancellationToken);
        _llamaCppRuntimeService.SetActiveOcrDiagnosticRequest(string.Empty);
    }

    private static int ResolveMaxTokensActuallySent(
        PromptPackage promptPackage,
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure)
    {
        // Keep the normal user configuration intact for text/chat. Vision requests use separate
        // image-capable settings so Auto/default/blank output limits cannot starve the image answer.
        var requestedOutputLimit = Math.Max(1, options.MaxTokens);
        // Text requests send Max(1, MaxTokens), so a zero or negative setting still sends 1.
        if (!options.IsVisionRequest)
        {
            return requestedOutputLimit;
        }

        // Example: 1000 estimated input tokens and an image max of 1024 reserve 1000 + 1024 + 256
        // = 2280 tokens. A 4096 context then leaves 1816, so a request for 2048 sends 1816. A
        // request for 100 is raised to the 256 floor. A 2048 context also ends at the floor of
        // 256.
        var reservedInputTokens = Math.Max(0, promptPackage.EstimatedInputTokens) + Math.Max(0, ensure.VisionImageMaxTokens) + 256;
        var contextLimitedOutput = Math.Max(256, ensure.ContextSize - reservedInputTokens);
        return Math.Max(256, Math.Min(requestedOutputLimit, contextLimitedOutput));
    }

    /// <summary>
    /// Judges from file names alone whether the configured vision model and its projector belong
    /// together. A mismatch is reported only when both sides expose a family or size and those
    /// differ. Otherwise verification needs at least two shared name signals.
    /// </summary>
    private static VisionProjectorVerificationResult VerifyVisionProjectorPairing(LlamaCppSettings settings)
    {
        if (!HasValidMmproj(settings))
        {
            return new VisionProjectorVerificationResult(
                false,
                false,
                "vision model or mmproj path is missing");
        }

        // Uses the configured vision model path, not the model the runtime actually loaded.
        var modelName = NormalizeModelFamilyName(Path.GetFileNameWithoutExtension(settings.VisionModelPath));
        var projectorName = NormalizeModelFamilyName(Path.GetFileNameWithoutExtension(settings.MmprojPath));
        var modelFamily = DetectModelFamily(modelName);
        var projectorFamily = DetectModelFamily(projectorName);
        var modelSize = DetectModelSize(modelName);
        var projectorSize = DetectModelSize(projectorName);
        // Both families are known and differ, so this is reported as a likely mismatch.
        if (!string.IsNullOrWhiteSpace(modelFamily) &&
            !string.IsNullOrWhiteSpace(projectorFamily) &&
            !string.Equals(modelFamily, projectorFamily, StringComparison.OrdinalIgnoreCase))
        {
            return new VisionProjectorVerificationResult(
                false,
                true,
                "family mismatch: model=" + modelFamily + "; mmproj=" + projectorFamily);
        }

        // Both sizes are known and differ, so this is also a likely mismatch.
        if (!string.IsNullOrWhiteSpace(modelSize) &&
            !string.IsNullOrWhiteSpace(projectorSize) &&
            !string.Equals(modelSize, projectorSize, StringComparison.OrdinalIgnoreCase))
        {
            return new VisionProjectorVerificationResult(
                false,
                true,
                "size mismatch: model=" + modelSize + "; mmproj=" + projectorSize);
        }

        // Counts which of family, size, "it" and "qat" appear in both normalized names. For
        // example, a pair sharing both family and size scores 2 and passes, while a pair sharing
        // only "it" scores 1 and is left unverified.
        var sharedSignals = new[] { modelFamily, modelSize, "it", "qat" }
            .Where(signal => !string.IsNullOrWhiteSpace(signal))
            .Count(signal => projectorName.Contains(signal, StringComparison.OrdinalIgnoreCase) &&
                             modelName.Contains(signal, StringComparison.OrdinalIgnoreCase));
        if (sharedSignals < 2)
        {
            return new VisionProjectorVerificationResult(
                false,
                false,
                "not enough model/projector name signals to verify pairing");
        }

        return new VisionProjectorVerificationResult(
            true,
            false,
            "model and mmproj share family/size/instruction-tuning signals; quantization suffix ignored");
    }

    /// <summary>
    /// Removes "mmproj", turns underscores into hyphens and lower-cases the result. For example,
    /// "Model_7B-mmproj" becomes "model-7b-".
    /// </summary>
    private static string NormalizeModelFamilyName(string value)
        => (value ?? string.Empty)
            .Replace("mmproj", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", "-", StringComparison.Ordinal)
            .ToLowerInvariant();

    /// <summary>
    /// The specific families are tested before the generic "llama" match. An empty result switches
    /// off the family mismatch test.
    /// </summary>
    private static string DetectModelFamily(string value)
    {
        if (value.Contains("gemma-4", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("gemma4", StringComparison.OrdinalIgnoreCase))
        {
            return "gemma-4";
        }

        if (value.Contains("gemma-3", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("gemma3", StringComparison.OrdinalIgnoreCase))
        {
            return "gemma-3";
        }

        if (value.Contains("llama", StringComparison.OrdinalIgnoreCase))
        {
            return "llama";
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes the first number followed by an optional space and "b". For example, "x-7b-q4" gives
    /// "7b" and "x 1.5 B" gives "1.5b". No match gives an empty string, which switches off the size
    /// test.
    /// </summary>
    private static string DetectModelSize(string value)
    {
        var parameterMatch = System.Text.RegularExpressions.Regex.Match(
            value ?? string.Empty,
            @"(?<size>\d+(?:\.\d+)?\s*b)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return parameterMatch.Success
            ? parameterMatch.Groups["size"].Value.Replace(" ", string.Empty).ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Matches substrings case-insensitively, so "length" and "max_tokens" both count.
    /// </summary>
    private static bool IsMaxTokenFinishReason(string finishReason)
        => finishReason.Contains("length", StringComparison.OrdinalIgnoreCase) ||
           finishReason.Contains("limit", StringComparison.OrdinalIgnoreCase) ||
           finishReason.Contains("max", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CPU is reported when the backend is CPU or the device id is "none". Otherwise a negative
    /// layer count means Auto and any other count means Manual.
    /// </summary>
    private static string ResolveGpuOffloadMode(LlamaCppSettings settings, ModelRuntimeEnsureResult ensure)
        => string.Equals(ensure.DeviceBackend, "CPU", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(ensure.DeviceId, "none", StringComparison.OrdinalIgnoreCase)
            ? "CPU"
            : settings.GpuLayers < 0
                ? "Auto"
                : "Manual";

    private static bool ArgumentEnabled(string? extraArguments, string argument)
        => SplitDiagnosticArguments(extraArguments).Any(value => string.Equals(value, argument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Passing null separators splits on any whitespace. Blank input gives an empty array.
    /// </summary>
    private static string[] SplitDiagnosticArguments(string? extraArguments)
        => string.IsNullOrWhiteSpace(extraArguments)
            ? Array.Empty<string>()
            : extraArguments.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Appends MIME type and size per attachment index. An unreadable size is written as unknown.
    /// </summary>
    private static void AppendAttachmentDiagnostics(StringBuilder details, PromptPackage promptPackage)
    {
        for (var index = 0; index < promptPackage.Attachments.Count; index++)
        {
            var attachment = promptPackage.Attachments[index];
            details.Append($"; image[{index}].mimeType={NormalizeMimeType(attachment)}");
            details.Append($"; image[{index}].fileSizeBytes={attachment.TryGetFileSizeBytes()?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
        }
    }

    /// <summary>
    /// Returns the text after the first case-insensitive "key=" up to the next ';', trimmed. For
    /// example, key "B" in "A=1; B=2" gives "2". A key that ends another key's name matches inside
    /// it.
    /// </summary>
    private static string ExtractDebugValue(string? debugDetails, string key)
    {
        if (string.IsNullOrWhiteSpace(debugDetails))
        {
            return string.Empty;
        }

        var prefix = key + "=";
        var start = debugDetails.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return string.Empty;
        }

        start += prefix.Length;
        var end = debugDetails.IndexOf(';', start);
        return (end >= 0 ? debugDetails[start..end] : debugDetails[start..]).Trim();
    }

    /// <summary>
    /// Writes a request metadata record. The duration is clamped to int.MaxValue before conversion.
    /// </summary>
    private Task LogRequestAsync(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        long durationMs,
        bool success,
        int promptTokens,
        int outputTokens,
        int totalTokens,
        double? promptTokensPerSecond,
        double? generationTokensPerSecond,
        CancellationToken cancellationToken)
        => _loggingService.LogRequestMetadataAsync(new AiRequestLogMetadata
        {
            TaskKind = options.TaskKind.ToString(),
            Provider = ProviderName,
            RequestedModelTier = options.RequestedModelTier,
            ModelTier = ensure.ModelTier,
            FallbackUsed = ensure.FallbackUsed,
            FallbackReason = ensure.FallbackReason,
            AutomaticPerformanceRoutingAllowed = options.AutomaticPerformanceRoutingAllowed,
            PerformanceRoutingSuppressed = options.PerformanceRoutingSuppressed,
            PerformanceRoutingSuppressedReason = options.PerformanceRoutingSuppressedReason,
            ContextEscalationUsed = options.ContextEscalationUsed,
            OriginalRequestedContextSize = options.OriginalRequestedContextSize,
            ContextReloadOccurred = ensure.ContextReloadOccurred,
            PreviousContextSize = ensure.PreviousContextSize,
            NewContextSize = ensure.NewContextSize,
            RuntimePhase = options.RuntimePhase,
            RuntimeOperationElapsedMs = options.RuntimeOperationElapsedMs,
            RequestedMaxTokens = options.MaxTokens,
            ModelSwitchDurationMs = ensure.LoadDurationMs,
            ModelFileName = string.IsNullOrWhiteSpace(ensure.ModelPath) ? string.Empty : Path.GetFileName(ensure.ModelPath),
            ContextSize = ensure.ContextSize,
            DurationMs = (int)Math.Min(int.MaxValue, durationMs),
            Success = success,
            PromptTokenEstimate = promptTokens,
            OutputTokenEstimate = outputTokens,
            TotalTokenEstimate = totalTokens,
            PromptTokensPerSecond = promptTokensPerSecond,
            GenerationTokensPerSecond = generationTokensPerSecond,
            DeviceId = ensure.DeviceId,
            DeviceBackend = ensure.DeviceBackend,
            DeviceName = ensure.DeviceName
        }, cancellationToken);

    /// <summary>
    /// States meaning the runtime is still idle, validating or stopping map to Unknown. Any state
    /// not listed maps to ServerNotReachable.
    /// </summary>
    private static AiErrorKind MapEnsureFailure(LlamaCppRuntimeState state)
        => state switch
        {
            LlamaCppRuntimeState.ModelMissing => AiErrorKind.ModelNotAvailable,
            LlamaCppRuntimeState.NotConfigured or LlamaCppRuntimeState.RuntimeMissing => AiErrorKind.ProviderNotConfigured,
            LlamaCppRuntimeState.Idle or LlamaCppRuntimeState.Validating => AiErrorKind.Unknown,
            LlamaCppRuntimeState.Stopping or LlamaCppRuntimeState.Stopped => AiErrorKind.Unknown,
            _ => AiErrorKind.ServerNotReachable
        };

    /// <summary>
    /// Example: system "S" and developer "D" give "S", two newlines, then "D". A blank developer
    /// prompt leaves the system prompt alone.
    /// </summary>
    internal static string MergeSystemPrompt(PromptPackage promptPackage)
        => string.IsNullOrWhiteSpace(promptPackage.DeveloperPrompt)
            ? promptPackage.SystemPrompt
            : promptPackage.SystemPrompt + Environment.NewLine + Environment.NewLine + promptPackage.DeveloperPrompt;

    /// <summary>
    /// The host is always loopback on the chat-completions path; only the port varies.
    /// </summary>
    private static Uri BuildEndpoint(int port)
        => new($"http://127.0.0.1:{port}/v1/chat/completions");

    private static bool IsLocalEndpoint(Uri uri)
        => string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value such as a
    /// JSON null.
    /// </summary>
    internal static string? TryGetString(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(propertyName, out var property) &&
           property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Returns null when the number is fractional or outside the Int32 range.
    /// </summary>
    internal static int? TryGetInt(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(propertyName, out var property) &&
           property.ValueKind == JsonValueKind.Number &&
           property.TryGetInt32(out var value)
            ? value
            : null;

    private static double? TryGetDouble(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(propertyName, out var property) &&
           property.ValueKind == JsonValueKind.Number &&
           property.TryGetDouble(out var value)
            ? value
            : null;

    /// <summary>
    /// Looks inside the named child object. A missing child gives null.
    /// </summary>
    private static double? TryGetDouble(JsonElement element, string objectName, string propertyName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(objectName, out var objectElement)
            ? TryGetDouble(objectElement, propertyName)
            : null;

    private static void AddModelIfConfigured(List<string> models, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            models.Add(Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Trims the text and caps it at 220 characters, appending "..." only when something was cut.
    /// </summary>
    private static string TrimForDiagnostics(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length <= 220
            ? normalized
            : normalized[..220] + "...";
    }

    /// <summary>
    /// All three conditions must hold: a vision flag, at least one attachment, and an IOException
    /// or SocketException somewhere in the exception chain.
    /// </summary>
    private static bool IsVisionServerCrashCandidate(PromptPackage promptPackage, AiProviderOptions options, Exception exception)
        => options.IsVisionRequest &&
           promptPackage.Attachments.Count > 0 &&
           IsConnectionClosed(exception);

    private static bool CanRetryVisionWithoutMmprojOffload(
        LlamaCppSettings settings,
        ModelRuntimeEnsureResult ensure,
        AiProviderOptions options)
        => options.IsVisionRequest &&
           settings.RetryVisionWithoutMmprojOffload &&
           !options.VisionRetryWithoutMmprojOffloadAttempted &&
           !options.ForceNoMmprojOffloadForVision &&
           !ensure.MmprojOffloadDisabled;

    /// <summary>
    /// Copies the request settings and forces the retry markers: model switch allowed, fallback
    /// used with a reason, vision flag set, projector offload forced off, and the retry recorded as
    /// attempted.
    /// </summary>
    private static AiProviderOptions CloneForVisionMmprojOffloadRetry(AiProviderOptions options)
        => new()
        {
            BaseUrl = options.BaseUrl,
            ModelName = options.ModelName,
            Temperature = options.Temperature,
            MaxTokens = options.MaxTokens,
            Timeout = options.Timeout,
            AllowOnlyLocalEndpoints = options.AllowOnlyLocalEndpoints,
            AiProcessingMode = options.AiProcessingMode,
            TaskKind = options.TaskKind,
            RequestedModelTier = options.RequestedModelTier,
            ResolvedModelTier = options.ResolvedModelTier,
            RequestedContextSize = options.RequestedContextSize,
            ResolvedContextSize = options.ResolvedContextSize,
            ModelRoutingReason = options.ModelRoutingReason,
            AllowModelSwitch = true,
            PreferredModelTier = options.PreferredModelTier,
            AutomaticPerformanceRoutingAllowed = options.AutomaticPerformanceRoutingAllowed,
            PerformanceRoutingSuppressed = options.PerformanceRoutingSuppressed,
            PerformanceRoutingSuppressedReason = options.PerformanceRoutingSuppressedReason,
            ContextEscalationUsed = options.ContextEscalationUsed,
            ContextEscalationReason = options.ContextEscalationReason,
            OriginalRequestedContextSize = options.OriginalRequestedContextSize,
            ContextWindowWarning = options.ContextWindowWarning,
            ModelRoutingFallbackUsed = true,
            ModelRoutingFallbackReason = FirstNonEmpty(
                options.ModelRoutingFallbackReason,
                "Retrying vision request with multimodal projector GPU offload disabled.") ?? string.Empty,
            SupportsImageUnderstanding = options.SupportsImageUnderstanding,
            ImageUnderstandingCapabilitySource = options.ImageUnderstandingCapabilitySource,
            IsVisionRequest = true,
            VisionKind = options.VisionKind,
            RequestedVisionProfileId = options.RequestedVisionProfileId,
            RequestedVisionDetailLevel = options.RequestedVisionDetailLevel,
            VisionDetailLevel = options.VisionDetailLevel,
            VisionImageMinTokens = options.VisionImageMinTokens,
            VisionImageMaxTokens = options.VisionImageMaxTokens,
            VisionBatchSize = options.VisionBatchSize,
            VisionUBatchSize = options.VisionUBatchSize,
            VisionContextOverride = options.VisionContextOverride,
            VisionOriginalRequestedContextSize = options.VisionOriginalRequestedContextSize,
            ForceNoMmprojOffloadForVision = true,
            VisionRetryWithoutMmprojOffloadAttempted = true,
            OcrDiagnosticRequestId = options.OcrDiagnosticRequestId,
            OcrDiagnosticLogPath = options.OcrDiagnosticLogPath,
            RequirePrivacyPassForApiStudentAi = options.RequirePrivacyPassForApiStudentAi,
            RequirePrivacyPassForControlledLocalRunnerStudentAi = options.RequirePrivacyPassForControlledLocalRunnerStudentAi
        };

    /// <summary>
    /// The full crash diagnostics go into FallbackReason, and the trimmed failure message becomes
    /// the summary.
    /// </summary>
    private Task LogVisionCrashAsync(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        PromptPackage promptPackage,
        LlamaCppSettings settings,
        LlamaCppRuntimeStatus status,
        int durationMs,
        string failureMessage,
        CancellationToken cancellationToken)
        => _loggingService.LogRuntimeIssueAsync(new AiRuntimeIssueLogMetadata
        {
            Provider = ProviderName,
            EventType = "ControlledLlamaCppVisionServerCrash",
            RequestedModelTier = options.RequestedModelTier,
            ModelTier = ensure.ModelTier,
            ModelFileName = string.IsNullOrWhiteSpace(ensure.ModelPath) ? string.Empty : Path.GetFileName(ensure.ModelPath),
            ContextSize = ensure.ContextSize,
            Port = ensure.Port,
            ProcessId = ensure.ProcessId,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            DurationMs = durationMs,
            RuntimeStatus = status.State.ToString(),
            FallbackReason = BuildVisionCrashDiagnostics(options, ensure, promptPackage, settings, status, failureMessage),
            LastIssueSummary = TrimForDiagnostics(failureMessage),
            OcrRequestId = options.OcrDiagnosticRequestId,
            DeviceId = ensure.DeviceId,
            DeviceBackend = ensure.DeviceBackend,
            DeviceName = ensure.DeviceName
        }, cancellationToken);

    /// <summary>
    /// Builds the crash classification text with projector, context, device, exit code and
    /// per-image metadata. A suggestion is added only when a non-CPU device was in use.
    /// </summary>
    private static string BuildVisionCrashDiagnostics(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure,
        PromptPackage promptPackage,
        LlamaCppSettings settings,
        LlamaCppRuntimeStatus status,
        string failureMessage)
    {
        var details = new StringBuilder();
        details.Append("classification=ControlledLlamaCppVisionServerCrash");
        details.Append($"; OcrDiagnosticRequestId={options.OcrDiagnosticRequestId}");
        details.Append("; OcrDiagnosticLogFile=ai-ocr-diagnostics.log");
        details.Append($"; OcrDiagnosticLogPath={options.OcrDiagnosticLogPath}");
        details.Append($"; ProjectorConfigured={HasValidMmproj(settings)}");
        details.Append($"; ProjectorFileName={Path.GetFileName(settings.MmprojPath)}");
        details.Append("; ProjectorMatchVerified=false");
        details.Append($"; LlamaCppMmprojActive={!string.IsNullOrWhiteSpace(ensure.MmprojPath)}");
        details.Append($"; LlamaCppNoMmprojOffload={ensure.MmprojOffloadDisabled}");
        details.Append($"; VisionContextOverride={options.VisionContextOverride}");
        details.Append($"; RequestedContext={(options.VisionOriginalRequestedContextSize > 0 ? options.VisionOriginalRequestedContextSize : options.RequestedContextSize)}");
        details.Append($"; ResolvedContext={ensure.ContextSize}");
        details.Append($"; LlamaCppDeviceBackend={ensure.DeviceBackend}");
        details.Append($"; LlamaCppDeviceId={ensure.DeviceId}");
        details.Append($"; LlamaCppDeviceName={ensure.DeviceName}");
        details.Append($"; LlamaCppExitCode={(status.ExitCode.HasValue ? status.ExitCode.Value.ToString(CultureInfo.InvariantCulture) : "unknown")}");
        details.Append($"; imageAttachmentCount={promptPackage.Attachments.Count}");
        for (var index = 0; index < promptPackage.Attachments.Count; index++)
        {
            var attachment = promptPackage.Attachments[index];
            details.Append($"; image[{index}].mimeType={NormalizeMimeType(attachment)}");
            details.Append($"; image[{index}].fileSizeBytes={attachment.TryGetFileSizeBytes()?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
        }

        details.Append($"; failure={TrimForDiagnostics(failureMessage)}");
        details.Append("; attachmentBinaryLogged=false; attachmentBase64Logged=false");
        if (!string.IsNullOrWhiteSpace(ensure.DeviceBackend) &&
            !string.Equals(ensure.DeviceBackend, "CPU", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(ensure.DeviceId, "none", StringComparison.OrdinalIgnoreCase))
        {
            details.Append("; suggestion=Try CPU-only or disable multimodal projector GPU offload for vision requests.");
        }

        return details.ToString();
    }

    /// <summary>
    /// After a retry the fixed retry text is used; otherwise the formatter's standard crash
    /// message.
    /// </summary>
    private static string CreateVisionCrashUserMessage(bool retryAttempted)
        => retryAttempted
            ? "The local vision model crashed while processing this image. Retrying without multimodal projector GPU offload did not solve the problem."
            : AiErrorMessageFormatter.Format(AiErrorKind.ControlledLlamaCppVisionServerCrash);

    private static string BuildVisionContextDebugDetails(
        AiProviderOptions options,
        ModelRuntimeEnsureResult ensure)
        => options.IsVisionRequest
            ? $"; VisionContextOverride={options.VisionContextOverride}; RequestedContext={(options.VisionOriginalRequestedContextSize > 0 ? options.VisionOriginalRequestedContextSize : options.RequestedContextSize)}; ResolvedContext={ensure.ContextSize}"
            : string.Empty;

    /// <summary>
    /// Returns the first failing rule's message, or null. Rules run in order: capability in
    /// options, projector files present, no student data, image kinds, file exists, MIME type,
    /// readable size, size limit.
    /// </summary>
    private static string? ValidateAttachments(PromptPackage promptPackage, AiProviderOptions options, LlamaCppSettings settings)
    {
        if (promptPackage.Attachments.Count == 0)
        {
            return null;
        }

        if (!options.SupportsImageUnderstanding)
        {
            return ImageUnderstandingUnavailableMessage;
        }

        if (!settings.SupportsImageUnderstanding || !HasValidMmproj(settings))
        {
            return "Controlled llama.cpp image understanding requires a configured vision GGUF and matching mmproj file. Open Settings > Image / Vision Models.";
        }

        // Blocks the request if either the package or any single attachment is flagged as
        // containing student data.
        if (promptPackage.ContainsStudentData || promptPackage.Attachments.Any(attachment => attachment.ContainsStudentData))
        {
            return "Image attachments containing student data are blocked in this teacher-context workflow.";
        }

        foreach (var attachment in promptPackage.Attachments)
        {
            if (attachment.Kind is not (AiInputAttachmentKind.Image or AiInputAttachmentKind.PdfPageImage))
            {
                return "Only image attachments are supported in this pass.";
            }

            if (string.IsNullOrWhiteSpace(attachment.FilePath) || !File.Exists(attachment.FilePath))
            {
                return "Image attachment file could not be found.";
            }

            var mimeType = NormalizeMimeType(attachment);
            // Only PNG, JPEG and WebP pass. A declared MIME type wins over the file extension.
            if (mimeType is not ("image/png" or "image/jpeg" or "image/webp"))
            {
                return "Image attachment format is not supported. Use PNG, JPEG, or WebP.";
            }

            var fileSize = attachment.TryGetFileSizeBytes();
            if (!fileSize.HasValue)
            {
                return "Image attachment file could not be read.";
            }

            // Max(1, …) means a zero or negative limit rejects every non-empty file instead of
            // switching the check off.
            var maxBytes = Math.Max(1, settings.VisionMaxImageBytes);
            if (fileSize.Value > maxBytes)
            {
                return "Image attachment is too large for local image understanding.";
            }
        }

        return null;
    }

    /// <summary>
    /// Without attachments the user prompt goes as a plain string. Otherwise a text part comes
    /// first, followed by one base64 data-URI image part per attachment in order. Each file is read
    /// whole into memory, and base64 adds about a third; for example, 3 MB becomes about 4 MB of
    /// text.
    /// </summary>
    internal static async Task<object> BuildUserContentAsync(PromptPackage promptPackage, CancellationToken cancellationToken)
    {
        if (promptPackage.Attachments.Count == 0)
        {
            return promptPackage.UserPrompt;
        }

        var content = new List<object>
        {
            new
            {
                type = "text",
                text = promptPackage.UserPrompt
            }
        };

        foreach (var attachment in promptPackage.Attachments)
        {
            var imageBytes = await File.ReadAllBytesAsync(attachment.FilePath, cancellationToken);
            var mimeType = NormalizeMimeType(attachment);
            var dataUri = "data:" + mimeType + ";base64," + Convert.ToBase64String(imageBytes);
            content.Add(new
            {
                type = "image_url",
                image_url = new
                {
                    url = dataUri
                }
            });
        }

        return content;
    }

    /// <summary>
    /// A declared MIME type is trimmed and lower-cased. Otherwise the extension decides. An unknown
    /// extension gives an empty string, which validation rejects.
    /// </summary>
    private static string NormalizeMimeType(AiInputAttachment attachment)
    {
        if (!string.IsNullOrWhiteSpace(attachment.MimeType))
        {
            return attachment.MimeType.Trim().ToLowerInvariant();
        }

        return Path.GetExtension(attachment.FilePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Both the vision model path and the projector path must be non-blank and point to existing
    /// files.
    /// </summary>
    private static bool HasValidMmproj(LlamaCppSettings settings)
        => !string.IsNullOrWhiteSpace(settings.VisionModelPath) &&
           File.Exists(settings.VisionModelPath) &&
           !string.IsNullOrWhiteSpace(settings.MmprojPath) &&
           File.Exists(settings.MmprojPath);

    /// <summary>
    /// The text starts with "; " so it can be appended directly after other debug text.
    /// </summary>
    private static string BuildAttachmentDebugDetails(PromptPackage promptPackage, string status)
    {
        var details = new StringBuilder();
        details.Append($"; {status}");
        details.Append($"; attachmentCount={promptPackage.Attachments.Count}");
        for (var i = 0; i < promptPackage.Attachments.Count; i++)
        {
            details.Append($"; attachment[{i}].{promptPackage.Attachments[i].ToMetadataDebugString()}");
        }

        details.Append("; attachmentBinaryLogged=false; attachmentBase64Logged=false");
        return details.ToString();
    }

    /// <summary>
    /// Walks the inner-exception chain. Any IOException, including its subclasses, or any
    /// SocketException counts as a closed connection.
    /// </summary>
    private static bool IsConnectionClosed(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is IOException || current is SocketException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Follows InnerException until none remains and returns the last exception.
    /// </summary>
    private static Exception ResolveInnermostException(Exception exception)
    {
        Exception current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        return current;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when every value is blank.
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

    /// <summary>
    /// Token counts and rates gathered from one completion response.
    /// </summary>
    private sealed record LlamaCppTimingMetadata(
        int PromptTokens,
        int CompletionTokens,
        int TotalTokens,
        double? PromptTokensPerSecond,
        double? GenerationTokensPerSecond)
    {
        /// <summary>
        /// Failure timing: the prompt estimate is also the total, completion is 0, and both rates
        /// are unknown.
        /// </summary>
        public static LlamaCppTimingMetadata Empty(int promptTokens)
            => new(promptTokens, 0, promptTokens, null, null);
    }

    /// <summary>
    /// IsLikelyMismatch is set only for an explicit family or size conflict. An unverified pair
    /// without a conflict leaves it false.
    /// </summary>
    private sealed record VisionProjectorVerificationResult(
        bool Verified,
        bool IsLikelyMismatch,
        string Reason);
}

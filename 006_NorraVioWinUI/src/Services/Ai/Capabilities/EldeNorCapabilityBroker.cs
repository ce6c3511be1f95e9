/*
 * Runs local-only AI workloads in a fixed sequence. PrepareAsync and ExecuteAsync both start with
 * CanRun, which applies policy rules and then asks the readiness service. ExecuteAsync holds a
 * lease from the orchestrator while the caller's delegate runs. Running workloads are tracked by
 * ID with a linked cancellation source so Cancel can stop them. Each phase change overwrites the
 * per-capability status that GetStatus returns. Failures come back as result objects with a kind,
 * code and message, except a null request context, which throws.
 */
using System.Collections.Concurrent;
using NorraVio.Application.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Capabilities;

/// <summary>
/// Gatekeeper for eldeNor work: every entry point runs the policy checks in CanRun first and
/// records the latest phase per capability so the UI can show status.
/// </summary>
public sealed class EldeNorCapabilityBroker : IEldeNorCapabilityBroker
{
    private readonly IEldeNorCapabilityReadinessService _readinessService;
    private readonly IEldeNorWorkloadOrchestrator _workloadOrchestrator;
    /// <summary>
    /// Keyed by workload ID with ordinal comparison; an entry exists only while ExecuteAsync is
    /// running that workload.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Source, RuntimeCancellationEvidence Evidence)> _activeCancellations =
        new ConcurrentDictionary<string, (CancellationTokenSource, RuntimeCancellationEvidence)>(StringComparer.Ordinal);
    /// <summary>
    /// Keeps only the latest status per capability, so two workloads of the same capability
    /// overwrite each other's entry.
    /// </summary>
    private readonly ConcurrentDictionary<EldeNorCapability, EldeNorCapabilityStatus> _statuses = new();

    public EldeNorCapabilityBroker(
        IEldeNorCapabilityReadinessService readinessService,
        IEldeNorWorkloadOrchestrator workloadOrchestrator)
    {
        _readinessService = readinessService;
        _workloadOrchestrator = workloadOrchestrator;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure wins and publishes Blocked. Checking is
    /// published before any validation, so even a rejected request leaves a status. The readiness
    /// service is consulted only after every policy rule passes.
    /// </summary>
    public EldeNorCapabilityAssessment CanRun(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext)
    {
        ArgumentNullException.ThrowIfNull(requestContext);
        Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Checking);

        // Rejecting blank IDs here is what lets ExecuteAsync use the ID as a dictionary key
        // afterwards.
        if (string.IsNullOrWhiteSpace(requestContext.WorkloadId) || string.IsNullOrWhiteSpace(requestContext.Purpose))
        {
            return Block(capability, requestContext.WorkloadId, EldeNorCapabilityFailureKind.InputInvalid, "RequestMetadataMissing", "A workload ID and metadata-safe purpose are required.");
        }
        // Both local flags must be true and both allow flags false; any one deviation blocks.
        if (!requestContext.LocalOnly || !requestContext.ConfiguredProviderIsLocal || requestContext.AllowExternalProvider || requestContext.AllowCloudRouting)
        {
            return Block(capability, requestContext.WorkloadId, EldeNorCapabilityFailureKind.PolicyBlocked, "LocalOnlyPolicyViolation", "The common capability broker permits local execution only.");
        }
        if (requestContext.AllowProviderFallback || requestContext.AllowSilentModelDownload || requestContext.AllowSilentDeviceChange)
        {
            return Block(capability, requestContext.WorkloadId, EldeNorCapabilityFailureKind.PolicyBlocked, "SilentChangePolicyViolation", "Provider fallback, model download, and device changes require separate explicit teacher actions.");
        }
        if (requestContext.ContainsSensitiveStudentSupportData)
        {
            return Block(capability, requestContext.WorkloadId, EldeNorCapabilityFailureKind.PolicyBlocked, "SensitiveStudentDataBlocked", "Sensitive student support or medical information cannot enter a eldeNor workload.");
        }
        // Sensitive support data was already refused above whatever the pass state; ordinary
        // student data passes only with a completed Privacy Pass.
        if (requestContext.ContainsStudentData && !requestContext.PrivacyPassCompleted)
        {
            return Block(capability, requestContext.WorkloadId, EldeNorCapabilityFailureKind.PolicyBlocked, "PrivacyPassRequired", "Student data requires a completed Privacy Pass.");
        }

        var assessment = _readinessService.Assess(capability, requestContext);
        if (!assessment.CanRun)
        {
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Blocked, assessment.FailureKind, assessment.Code, assessment.Message);
            return assessment;
        }

        Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Ready, message: assessment.Message);
        return assessment;
    }

    /// <summary>
    /// Pure calculation with no policy check and no status publishing. Explicit bytes win;
    /// otherwise it uses four bytes per token, so 0 bytes and 1,000 tokens give 4,000. Negative
    /// token counts clamp to 0, and the last argument names the basis used.
    /// </summary>
    public EldeNorCapabilityEstimate Estimate(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext)
    {
        ArgumentNullException.ThrowIfNull(requestContext);
        var inputBytes = requestContext.EstimatedInputBytes > 0 ? requestContext.EstimatedInputBytes : Math.Max(0, requestContext.EstimatedInputTokens) * 4L;
        // Capabilities not listed, such as DraftGeneration, get class 1.
        var memoryClass = capability switch
        {
            EldeNorCapability.TextGeneration => 2,
            EldeNorCapability.VisionUnderstanding => 4,
            EldeNorCapability.DocumentExtraction => 5,
            EldeNorCapability.VideoUnderstanding => 6,
            EldeNorCapability.SpeechTranscription => 3,
            _ => 1
        };
        return new EldeNorCapabilityEstimate(
            capability,
            inputBytes,
            Math.Max(0, requestContext.EstimatedInputTokens),
            memoryClass,
            requestContext.EstimatedInputBytes > 0 ? "ExplicitInputBytes" : "EstimatedTokensTimesFour");
    }

    /// <summary>
    /// Calls CanRun again, so a blocked request never reaches preparation. A missing preparation
    /// delegate counts as success without running anything.
    /// </summary>
    public async Task<EldeNorCapabilityPreparationResult> PrepareAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default)
    {
        var assessment = CanRun(capability, requestContext);
        if (!assessment.CanRun)
        {
            return new EldeNorCapabilityPreparationResult(false, assessment.FailureKind, assessment.Code, assessment.Message);
        }

        Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Preparing);
        if (requestContext.PrepareOperationAsync == null)
        {
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Ready);
            return new EldeNorCapabilityPreparationResult(true, EldeNorCapabilityFailureKind.None, "Ready", "No separate preparation is required.");
        }

        try
        {
            await requestContext.PrepareOperationAsync(cancellationToken);
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Ready);
            return new EldeNorCapabilityPreparationResult(true, EldeNorCapabilityFailureKind.None, "Prepared", "The selected local capability is prepared.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The cancel branch applies only when the caller's token was triggered; any other
            // OperationCanceledException falls to the general failure branch below.
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Canceled, EldeNorCapabilityFailureKind.Canceled, "PreparationCanceled", "Capability preparation was canceled.");
            return new EldeNorCapabilityPreparationResult(false, EldeNorCapabilityFailureKind.Canceled, "PreparationCanceled", "Capability preparation was canceled.");
        }
        catch (Exception ex)
        {
            var message = "Capability preparation failed (" + ex.GetType().Name + ").";
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Failed, EldeNorCapabilityFailureKind.Failed, "PreparationFailed", message);
            return new EldeNorCapabilityPreparationResult(false, EldeNorCapabilityFailureKind.Failed, "PreparationFailed", message);
        }
    }

    /// <summary>
    /// Steps run in order: policy check, adapter presence, registration under the workload ID,
    /// orchestrator lease, then the delegate. The finally removes the map entry on every path after
    /// a successful TryAdd, so the ID can be used again once the call ends.
    /// </summary>
    public async Task<EldeNorCapabilityExecutionResult> ExecuteAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default)
    {
        var assessment = CanRun(capability, requestContext);
        if (!assessment.CanRun)
        {
            return Failure(assessment.FailureKind, assessment.Code, assessment.Message);
        }

        var execute = requestContext.ExecuteOperationAsync;
        if (execute == null)
        {
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Failed, EldeNorCapabilityFailureKind.InputInvalid, "ExecutionAdapterMissing", "No execution adapter was supplied.");
            return Failure(EldeNorCapabilityFailureKind.InputInvalid, "ExecutionAdapterMissing", "No execution adapter was supplied.");
        }

        // The linked source lets Cancel stop this workload while still honouring the caller's
        // token. It is disposed at method exit, after the finally has removed the map entry.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var activeEvidence = new RuntimeCancellationEvidence
        {
            CallerToken = cancellationToken,
            LinkedToken = linkedCancellation.Token,
            CallerIsUserCommand = RuntimeCancellationEvidence.Current?.CallerIsUserCommand == true
        };
        using var evidenceScope = activeEvidence.Enter();
        // This rejection sits outside the try, so the finally does not remove the entry owned by
        // the workload already running under this ID.
        if (!_activeCancellations.TryAdd(requestContext.WorkloadId, (linkedCancellation, activeEvidence)))
        {
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Blocked, EldeNorCapabilityFailureKind.Conflict, "WorkloadIdAlreadyActive", "A workload with this ID is already active.");
            return Failure(EldeNorCapabilityFailureKind.Conflict, "WorkloadIdAlreadyActive", "A workload with this ID is already active.");
        }

        try
        {
            IDisposable lease;
            try
            {
                // Only InvalidOperationException here becomes a Conflict; other exceptions,
                // including cancellation while waiting for the lease, reach the outer handlers.
                lease = await _workloadOrchestrator.BeginWorkloadAsync(MapWorkloadKind(capability), requestContext.Purpose, linkedCancellation.Token);
            }
            catch (InvalidOperationException ex)
            {
                var conflictMessage = "EldeNor workload could not start (" + ex.GetType().Name + ").";
                Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Failed, EldeNorCapabilityFailureKind.Conflict, "WorkloadConflict", conflictMessage);
                return Failure(EldeNorCapabilityFailureKind.Conflict, "WorkloadConflict", conflictMessage);
            }

            using (lease)
            {
                // Running is published only once the lease is held. ReleasingMemory follows the
                // delegate's return, before the lease is disposed, and stays as the final recorded
                // phase on success.
                Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Running);
                var payload = await execute(linkedCancellation.Token);
                Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.ReleasingMemory);
                return new EldeNorCapabilityExecutionResult { Success = true, Code = "Completed", Message = "EldeNor workload completed.", Payload = payload };
            }
        }
        catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested)
        {
            // Reached when the linked token is set, whether by the caller's token or by Cancel.
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Canceled, EldeNorCapabilityFailureKind.Canceled, "Canceled", "EldeNor workload was canceled.");
            return new EldeNorCapabilityExecutionResult { Canceled = true, FailureKind = EldeNorCapabilityFailureKind.Canceled, Code = "Canceled", Message = "EldeNor workload was canceled." };
        }
        catch (Exception ex)
        {
            var message = "EldeNor workload failed (" + ex.GetType().Name + ").";
            Publish(capability, requestContext.WorkloadId, EldeNorCapabilityPhase.Failed, EldeNorCapabilityFailureKind.ExecutionFailed, "ExecutionFailed", message);
            return Failure(EldeNorCapabilityFailureKind.ExecutionFailed, "ExecutionFailed", message);
        }
        finally
        {
            _activeCancellations.TryRemove(requestContext.WorkloadId, out _);
        }
    }

    /// <summary>
    /// Returns false for a blank or unknown ID, and also when the workload ends between the lookup
    /// and the cancel, which disposes the source. ExplicitUserStop is set before Cancel, so it is
    /// already true when the linked token fires.
    /// </summary>
    public bool Cancel(string workloadId)
    {
        if (string.IsNullOrWhiteSpace(workloadId) || !_activeCancellations.TryGetValue(workloadId, out var active))
        {
            return false;
        }

        active.Evidence.ExplicitUserStop = true;
        try
        {
            active.Source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// When nothing has been recorded, it builds a fresh Idle status with an empty workload ID and
    /// the current time; this status is not stored.
    /// </summary>
    public EldeNorCapabilityStatus GetStatus(EldeNorCapability capability)
    {
        return _statuses.TryGetValue(capability, out var status)
            ? status
            : new EldeNorCapabilityStatus(capability, string.Empty, EldeNorCapabilityPhase.Idle, EldeNorCapabilityFailureKind.None, "Idle", "No workload has been recorded for this capability.", DateTimeOffset.UtcNow);
    }

    private EldeNorCapabilityAssessment Block(
        EldeNorCapability capability,
        string workloadId,
        EldeNorCapabilityFailureKind failureKind,
        string code,
        string message)
    {
        Publish(capability, workloadId, EldeNorCapabilityPhase.Blocked, failureKind, code, message);
        return EldeNorCapabilityAssessment.Rejected(failureKind, code, message);
    }

    /// <summary>
    /// A blank code or message falls back to the phase name, so publishing Running alone stores
    /// "Running" for both. A null workload ID is stored as empty.
    /// </summary>
    private void Publish(
        EldeNorCapability capability,
        string workloadId,
        EldeNorCapabilityPhase phase,
        EldeNorCapabilityFailureKind failureKind = EldeNorCapabilityFailureKind.None,
        string code = "",
        string message = "")
    {
        _statuses[capability] = new EldeNorCapabilityStatus(
            capability,
            workloadId ?? string.Empty,
            phase,
            failureKind,
            string.IsNullOrWhiteSpace(code) ? phase.ToString() : code,
            string.IsNullOrWhiteSpace(message) ? phase.ToString() : message,
            DateTimeOffset.UtcNow);
    }

    private static EldeNorCapabilityExecutionResult Failure(EldeNorCapabilityFailureKind kind, string code, string message)
    {
        return new EldeNorCapabilityExecutionResult { FailureKind = kind, Code = code, Message = message };
    }

    /// <summary>
    /// The five text-style capabilities map to TextGeneration, and speech maps to
    /// SpeechTranscription. Every other capability, including DocumentExtraction and
    /// VideoUnderstanding, runs as VisionUnderstanding.
    /// </summary>
    private static EldeNorWorkloadKind MapWorkloadKind(EldeNorCapability capability)
    {
        return capability switch
        {
            EldeNorCapability.TextGeneration or
            EldeNorCapability.DraftGeneration or
            EldeNorCapability.HelpBot or
            EldeNorCapability.Generation or
            EldeNorCapability.TextRewriting => EldeNorWorkloadKind.TextGeneration,
            EldeNorCapability.SpeechTranscription => EldeNorWorkloadKind.SpeechTranscription,
            _ => EldeNorWorkloadKind.VisionUnderstanding
        };
    }
}

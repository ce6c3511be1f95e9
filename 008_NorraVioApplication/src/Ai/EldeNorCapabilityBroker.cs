/*
 * Sets out the names, outcome shapes and broker contract for running AI capabilities. Each broker
 * method takes a capability and a request context, except Cancel, which takes a workload id string
 * like the one carried in a status snapshot. Preparation results, execution results and statuses
 * share a FailureKind, Code and Message trio.
 */
namespace NorraVio.Application.Ai;

public enum EldeNorCapability
{
    TextGeneration,
    ImageDescription,
    ImageTranscription,
    ScannedPageTranscription,
    AudioTranscription,
    SpeechTranscription,
    DraftGeneration,
    HelpBot,
    Generation,
    TextRewriting,
    ImageUnderstanding,
    ImageTextExtraction,
    ImageOcrTranscription,
    PdfPageVisionTranscription,
    VisionUnderstanding,
    DocumentExtraction,
    VideoUnderstanding
}

/// <summary>
/// None comes first, so it is value 0 and what an unset FailureKind holds.
/// </summary>
public enum EldeNorCapabilityFailureKind
{
    None,
    InvalidRequest,
    SafetyBlocked,
    NotConfigured,
    NotVerified,
    Unsupported,
    Busy,
    Canceled,
    RuntimeUnavailable,
    ExecutionFailed,
    InputInvalid,
    PolicyBlocked,
    Conflict,
    Failed,
    UnsupportedCapability,
    RuntimeProbeRequired,
    RuntimeMissing,
    RuntimeSelectionMissing,
    ModelMissing
}

public enum EldeNorCapabilityPhase
{
    /// <summary>
    /// Unknown is value 0, the default for an unset phase.
    /// </summary>
    Unknown,
    Idle,
    Assessing,
    Preparing,
    Ready,
    Running,
    Completed,
    Canceled,
    Failed,
    Blocked,
    Checking,
    ReleasingMemory
}

public sealed record EldeNorCapabilityPreparationResult(
    bool Success,
    EldeNorCapabilityFailureKind FailureKind,
    string Code,
    string Message);

/// <summary>
/// Init-only properties let callers set just the fields they need; Code and Message start as empty
/// strings rather than null.
/// </summary>
public sealed class EldeNorCapabilityExecutionResult
{
    public bool Success { get; init; }
    public bool Canceled { get; init; }
    public EldeNorCapabilityFailureKind FailureKind { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Typed as object, so consumers must cast it to the capability's output type.
    /// </summary>
    public object? Payload { get; init; }
}

public sealed record EldeNorCapabilityStatus(
    EldeNorCapability Capability,
    string WorkloadId,
    EldeNorCapabilityPhase Phase,
    EldeNorCapabilityFailureKind FailureKind,
    string Code,
    string Message,
    DateTimeOffset UpdatedAtUtc);

public interface IEldeNorCapabilityBroker
{
    EldeNorCapabilityAssessment CanRun(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext);
    EldeNorCapabilityEstimate Estimate(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext);
    /// <summary>
    /// The cancellation token is optional and defaults to none.
    /// </summary>
    Task<EldeNorCapabilityPreparationResult> PrepareAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default);
    Task<EldeNorCapabilityExecutionResult> ExecuteAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default);
    bool Cancel(string workloadId);
    EldeNorCapabilityStatus GetStatus(EldeNorCapability capability);
}

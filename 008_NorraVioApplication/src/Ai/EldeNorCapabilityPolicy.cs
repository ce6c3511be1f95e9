/*
 * Records that say whether an EldeNor capability may run and estimate its input size and relative
 * memory. Ready and Rejected build assessments whose CanRun, FailureKind and Code fit together.
 */
namespace NorraVio.Application.Ai;

public sealed record EldeNorCapabilityAssessment(
    bool CanRun,
    EldeNorCapabilityFailureKind FailureKind,
    string Code,
    string Message)
{
    public static EldeNorCapabilityAssessment Ready(string message = "Capability is ready.") =>
        new(true, EldeNorCapabilityFailureKind.None, "Ready", message);

    /// <summary>
    /// Always sets CanRun to false. The caller supplies the kind and code, so any FailureKind can
    /// be passed, None included.
    /// </summary>
    public static EldeNorCapabilityAssessment Rejected(
        EldeNorCapabilityFailureKind failureKind,
        string code,
        string message) =>
        new(false, failureKind, code, message);
}

public sealed record EldeNorCapabilityEstimate(
    EldeNorCapability Capability,
    long EstimatedInputUnits,
    int EstimatedInputTokens,
    int RelativeMemoryUnits,
    string Basis);

namespace LocalInference.RuntimeSelection;

using System.Text.Json.Serialization;

/// <summary>
/// Enumerates supported policy document kinds.
/// </summary>
public static class PolicyDocumentKinds
{
    /// <summary>
    /// These strings are the documentKind values given to schema validation and to Semantic.Result.
    /// </summary>
    public const string HardwareCapabilities="hardware-capabilities";
    public const string RuntimeResolver="runtime-resolver";
    public const string RuntimeOverrides="runtime-overrides";
    public const string PolicyBundle="runtime-selection-policy-bundle";
    public const string HardwareSnapshot="hardware-snapshot";
    public const string WorkloadProfile="workload-profile";
    public const string SelectionResult="selection-result";
}

/// <summary>
/// Enumerates runtime benchmark status.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RuntimeBenchmarkStatus>))]
public enum RuntimeBenchmarkStatus
{
    /// <summary>
    /// Stale results are a separate value from Completed, so consumers can tell old data from fresh
    /// data.
    /// </summary>
    Completed,Passed,Failed,NotRun,Stale
}

/// <summary>
/// Enumerates runtime verification status.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RuntimeVerificationStatus>))]
public enum RuntimeVerificationStatus
{
    Passed,Failed,NotRun,Stale
}

/// <summary>
/// Enumerates deterministic gate evaluation state.
/// </summary>
public enum GateEvaluationState
{
    /// <summary>
    /// Warning is a separate outcome from Passed and Failed, so callers must decide how to treat
    /// it.
    /// </summary>
    Passed,
    Failed,
    NotEvaluated,
    Warning
}

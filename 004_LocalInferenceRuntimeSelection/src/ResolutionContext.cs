namespace LocalInference.RuntimeSelection;

/// <summary>
/// What conditions may read while a rule or candidate is evaluated: the host, the current device
/// and its matched capability, the workload, and the runtime/package/health/policy dictionaries.
/// </summary>
public sealed record ResolutionContext(
    HostSnapshot Host,
    ComputeDeviceSnapshot? CurrentDevice,
    HardwareFacts? MatchedCapability,
    WorkloadProfile? Workload,
    IReadOnlyDictionary<string, object?>? Runtime,
    IReadOnlyDictionary<string, object?>? Package,
    IReadOnlyDictionary<string, object?>? Health,
    IReadOnlyDictionary<string, object?>? Policy);
